// The example start: the host's part only. It loads the mods as Unity Mod Manager does, loads the map,
// spawns two coupled player-owned cars of a car definition, carries out the player's actions in order
// on the first car and prints what they show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Game.Messages;
using Game.State;
using Effects.Decals;
using Model;
using Model.Definition;
using RollingStock;
using UI.Builder;
using UI.CarCustomizeWindow;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityModManagerNet;

static class Program
{
    /// <summary>
    /// Holds both spawned cars in spawn order. Show prints every one of them, but all the other
    /// commands act only on car, the first.
    /// </summary>
    static Car[] cars;
    static Car car;
    static UnityModManager.ModEntry mod;
    /// <summary>
    /// Controls of the most recently opened customize window. The list is empty until "window"
    /// runs, so "pick" and "press" fail before that with Find's ArgumentException.
    /// </summary>
    static List<UIControl> window = new();

    /// <summary>
    /// Maps each command word to the number of arguments it takes and the action that receives
    /// exactly those arguments, in order.
    /// </summary>
    static readonly Dictionary<string, (int count, Action<string[]> run)> commands = new()
    {
        ["show"] = (0, _ => Show()),
        ["window"] = (0, _ => OpenWindow()),
        ["pick"] = (2, a => Find(a[0]).Pick(a[1])),
        ["press"] = (1, a => Find(a[0]).Pick(null)),
        ["paint"] = (2, a => Set("_colorScheme", new CarColorScheme(a[0], a[1]).ToValue().StringValue)),
        ["set"] = (2, a => Set(a[0], a[1])),
        ["crew"] = (0, _ => StateManager.IsHost = false),
        ["condition"] = (1, a => car.Condition = float.Parse(a[0])),
        ["time"] = (1, a => Frames(float.Parse(a[0]))),
        ["camera"] = (3, a =>
        {
            Camera.main.transform.position = new Vector3(float.Parse(a[0]), float.Parse(a[1]), float.Parse(a[2]));
            // Advances time by one 0.1 s step, so any per-frame checks see the new camera
            // position.
            Frames(0.1f);
        }),
        ["visible"] = (1, a => car.IsVisible = bool.Parse(a[0])),
        ["gui"] = (0, _ => Gui()),
        ["flip"] = (1, a =>
        {
            // The label is added to GUILayout.Clicks before the mod's GUI is drawn again, so that
            // drawing pass can see it.
            GUILayout.Clicks.Add(a[0]);
            Gui();
        }),
        ["save"] = (0, _ => mod.OnSaveGUI(mod)),
        ["enable"] = (1, a => Console.WriteLine($"{mod.Info.Id} active: {mod.Toggle(bool.Parse(a[0]))}")),
    };

    /// <summary>
    /// Returns 2 when the two required arguments are missing and 0 otherwise, even if commands
    /// fail, because each failure is only printed.
    /// </summary>
    static int Main(string[] args)
    {
        // With the invariant culture, float.Parse and float.ToString use '.' on every machine, so
        // "0.5" always reads as one half.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Example.exe <mods-folder> <car-definition.json> [command ...]");
            return 2;
        }
        // The mod's own folder comes from the assembly's "ModFolder" metadata; if that entry is
        // missing, First throws.
        var modFolder = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;
        // The mod's own folder goes first, followed by the subfolders of args[0] in ordinal order,
        // which makes the load order the same on every machine. The next line relies on this by
        // taking the first entry.
        UnityModManager.LoadMods(new[] { modFolder }.Concat(Directory.GetDirectories(args[0]).OrderBy(d => d, StringComparer.Ordinal)));
        mod = UnityModManager.modEntries[0];
        // The map loads before any car is spawned, so anything set up on map load is ready when
        // the components are built.
        StateManager.LoadMap();
        var definition = CarDefinition.Read(File.ReadAllText(args[1]));
        // Both cars share one definition object; the second car stands 15 units along x.
        cars = new[] { Car.Spawn("car1", definition, Vector3.zero), Car.Spawn("car2", definition, new Vector3(15f, 0f, 0f)) };
        // Gives both cars the same consist, so a copy to coupled cars made from car1 reaches car2.
        Car.Couple(cars);
        car = cars[0];
        for (int i = 2; i < args.Length;)
        {
            var name = args[i++];
            // Handles an unknown word, or a command with too few arguments left: with 5 arguments,
            // "pick" at index 3 needs 4+2 but only 5 exist. Only the word is skipped, and the next
            // argument is read as a command.
            if (!commands.TryGetValue(name, out var command) || i + command.count > args.Length)
            {
                Console.WriteLine($"Error: unknown command or missing arguments: {name}");
                continue;
            }
            try
            {
                command.run(args.Skip(i).Take(command.count).ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error: {name}: {e.Message}");
            }
            i += command.count;
        }
        return 0;
    }

    /// <summary>
    /// Writes through ApplyLocal, the same path the window uses, so after "crew" any key other than
    /// the colour scheme is refused.
    /// </summary>
    static void Set(string key, string value) => StateManager.ApplyLocal(new PropertyChange(car.id, key, new StringPropertyValue(value)));

    static void Frames(float seconds)
    {
        // Runs whole 0.1 s steps and rounds up: 0.25 runs three steps. The 0.001 margin stops
        // float rounding from adding an extra step, so 0.3 still runs three.
        for (float t = 0f; t < seconds - 0.001f; t += 0.1f) Time.Advance(0.1f);
    }

    static void Gui()
    {
        // The list is cleared first, so only what this pass draws gets printed.
        GUILayout.Drawn.Clear();
        mod.OnGUI(mod);
        foreach (var drawn in GUILayout.Drawn) Console.WriteLine($"gui: {drawn}");
    }

    static void OpenWindow()
    {
        // Each "window" command replaces the list with a newly built window for the first car.
        window = new CarCustomizeWindow().Show(car);
        PrintWindow();
    }

    /// <summary>
    /// Searches depth first and returns the first control whose label matches, so when labels
    /// repeat, the earliest one wins.
    /// </summary>
    static UIControl Find(string label) =>
        Flatten(window).FirstOrDefault(c => c.Label == label) ?? throw new ArgumentException($"no control \"{label}\" in the open window");

    /// <summary>
    /// Lists each control before its descendants, and treats null Children as no children.
    /// </summary>
    static IEnumerable<UIControl> Flatten(IEnumerable<UIControl> controls) =>
        controls.SelectMany(c => new[] { c }.Concat(Flatten(c.Children ?? new List<UIControl>())));

    static void PrintWindow()
    {
        foreach (var control in Flatten(window)) Console.WriteLine($"window: {control}");
    }

    static void Show()
    {
        foreach (var shown in cars)
        {
            Console.WriteLine($"car {shown.id}: condition {shown.Condition}, visible {shown.IsVisible}");
            // Keys are sorted ordinally so the output keeps the same order from run to run.
            foreach (var key in shown.KeyValueObject.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                Console.WriteLine($"  key {key} = {shown.KeyValueObject[key]}");
            }
            // Skips the first entry, which is the car's own transform.
            foreach (var t in shown.GetComponentsInChildren<Transform>().Skip(1))
            {
                var parts = new List<string>();
                var projector = t.GetComponent<DecalProjector>();
                if (projector != null) parts.Add($"decal {(projector.enabled ? "drawn" : "hidden")} {projector.material}");
                var helper = t.GetComponent<DecalProjectorHelper>();
                if (helper != null) parts.Add($"text {helper.rendered}");
                var renderer = t.GetComponent<Renderer>();
                if (renderer != null) parts.Add("materials " + string.Join("; ", renderer.sharedMaterials.Select(m => m.ToString())));
                Console.WriteLine($"  {PathOf(t, shown.transform)}: {string.Join(", ", parts)}");
            }
        }
        PrintWindow();
    }

    /// <summary>
    /// Builds a path relative to the car, such as "Detail Model/Model". t must lie below root.
    /// </summary>
    static string PathOf(Transform t, Transform root) => t.parent == root ? t.name : $"{PathOf(t.parent, root)}/{t.name}";
}
