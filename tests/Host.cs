using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// The settings test writes the mod folder's Settings.xml, which every run reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the example start, as a user does, on a mods folder with a user's PNG and TTF.</summary>
static class Host
{
    public static readonly string ModFolder = Assembly.Load("Example").GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;
    public static readonly string SettingsFile = Path.Combine(ModFolder, "Settings.xml");
    static readonly string Mods = MakeMods();

    static string MakeMods()
    {
        var mods = NewFolder();
        foreach (var mod in new[] { "UserMod", "ZMod" })
        {
            Directory.CreateDirectory(Path.Combine(mods, mod, "LegosLogosFolder"));
            Directory.CreateDirectory(Path.Combine(mods, mod, "Fonts"));
            File.WriteAllText(Path.Combine(mods, mod, "Fonts", "Serif.ttf"), "");
        }
        using (var image = new Bitmap(64, 32)) image.Save(Path.Combine(mods, "UserMod", "LegosLogosFolder", "logo.png"), ImageFormat.Png);
        return mods;
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bratetia-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The example's output for a car definition (JSON) and the player's commands.</summary>
    public static string Run(string definition, params string[] commands) => Run(false, definition, commands);

    public static string Run(bool keepSettings, string definition, params string[] commands)
    {
        if (!keepSettings) File.Delete(SettingsFile);
        var file = Path.Combine(NewFolder(), "car.json");
        File.WriteAllText(file, definition);
        var arguments = string.Join(" ", new[] { "Example.exe", Mods, file }.Concat(commands).Select(a => $"\"{a}\""));
        var start = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>What each show printed, in order; each starts with the first car.</summary>
    public static string[] Shows(string output) => output.Split(new[] { "car car1:" }, StringSplitOptions.None).Skip(1).ToArray();

    public static string FirstCar(string show) => show.Substring(0, show.IndexOf("car car2:", StringComparison.Ordinal));

    public static string SecondCar(string show) => show.Substring(show.IndexOf("car car2:", StringComparison.Ordinal)).Split(new[] { "window:" }, StringSplitOptions.None)[0];

    /// <summary>The first line that starts with the prefix.</summary>
    public static string Line(string text, string prefix) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal)) ?? throw new Exception($"no line {prefix} in\n{text}");
}
