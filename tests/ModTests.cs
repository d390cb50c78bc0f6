/*
 * Two tests run the example executable through Host.Run and check its printed output; the other
 * loads the mod in-process without its bundle to check the failure path. The culling test chains
 * two runs, and the second keeps the Settings.xml that the first saved.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Model.Definition;
using UnityModManagerNet;
using Xunit;

public class ModTests
{
    /// <summary>
    /// A car with a single painter component, so the culling test has one decal line, p, to check.
    /// </summary>
    const string Painter = "{components: [{kind: 'ColorPainterComponent', Name: 'p', ColorID: 'stripe'}]}";

    [Fact]
    public void LoadIndexesImagesAndFontsLoadsMaterialsAndPatches()
    {
        var show = Host.Run("{components: [{kind: 'CustomImage', Name: 'logo', TextureName: 'UserMod.logo.png'}, {kind: 'CustomTextDecalComponent', Name: 'plate', Font: 'Serif.ttf', DefaultText: 'HI'}]}", "show");
        Assert.Contains("ID is UserMod.logo.png", show);
        // UserMod and ZMod both ship Fonts/Serif.ttf, so the second copy must be skipped as a
        // duplicate id.
        Assert.Contains("Font with id: Serif.ttf already loaded, skipping", show);
        Assert.Contains("decal drawn decal.mat [Shader Graphs/Weathered Decal Shader]", Host.Line(show, "logo:"));
        // 64x32 is the size of the PNG that Host writes into UserMod.
        Assert.Contains("texture=64x32", Host.Line(show, "logo:"));
        Assert.Contains("Custom.Serif.ttf \"HI\" in Serif.ttf", Host.Line(show, "plate:"));
        Assert.Contains("Tender.Default", Host.Line(show, "Tender:"));
    }

    [Fact]
    public void LoadWithoutTheBundleRegistersKindsButLogsUnpatchesAndFails()
    {
        var folder = Host.NewFolder();
        foreach (var file in new[] { "Info.json", "BrateTia.dll" }) File.Copy(Path.Combine(Host.ModFolder, file), Path.Combine(folder, file));
        var console = Console.Out;
        var log = new StringWriter();
        // The load runs in this process, so its log is caught here; the finally restores
        // Console.Out even if LoadMods throws.
        Console.SetOut(log);
        try
        {
            UnityModManager.LoadMods(new[] { folder });
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.False(UnityModManager.modEntries.Single().Loaded);
        Assert.Contains("Failed to load BrateTia:", log.ToString());
        // After the failed load, no Harmony patch may remain with any owner.
        Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        Assert.Equal(8, CarDefinition.Kinds.Count);
    }

    [Fact]
    public void SavedCullingSettingIsReadAtTheNextLoad()
    {
        try
        {
            var first = Host.Run(Painter, "gui", "flip", "Enable Culling", "save", "enable", "false");
            Assert.Contains("gui: Hello World!", first);
            Assert.Contains("gui: [x] Enable Culling", first);
            Assert.Contains("gui: [ ] Enable Culling", first);
            Assert.Contains("BrateTia active: False", first);
            // Keeps the saved settings and moves the camera to 0,0,5000 before show; p must still
            // be drawn, with culling read back as unchecked.
            var next = Host.Run(true, Painter, "gui", "camera", "0", "0", "5000", "show");
            Assert.Contains("gui: [ ] Enable Culling", next);
            Assert.StartsWith("p: decal drawn", Host.Line(next, "p:"));
        }
        finally
        {
            File.Delete(Host.SettingsFile);
        }
    }
}
