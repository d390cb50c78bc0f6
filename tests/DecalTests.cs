/*
 * Runs decal definitions through Host.Run and checks each decal's printed line: image decals with
 * their own material, painted and tinted decals following stored colours, the window's colour
 * section, drawing by distance and visibility, and prefab models. White is what a painted decal
 * prints at the default #FFFFFF or for an unparsable colour.
 */
using System.Linq;
using Xunit;

public class DecalTests
{
    const string White = "_baseColor=RGBA(1, 1, 1, 1)";

    [Fact]
    public void ImageDecalsHaveTheirOwnMaterialAndUnknownOrDebugImagesGiveTheCube()
    {
        var show = Host.Run("{components: [{kind: 'CustomImage', Name: 'a', TextureName: 'UserMod.logo.png', Priority: 3, Smoothness: 0.5, OverrideSmoothness: false}, {kind: 'CustomImage', Name: 'b', TextureName: 'UserMod.logo.png'}, "
            + "{kind: 'CustomImage', Name: 'unknown', TextureName: 'UserMod.none.png'}, {kind: 'CustomImage', Name: 'debug', TextureName: 'UserMod.logo.png', Debug: true}]}", "show");
        // Properties print in ordinal key order, and texture=64x32 is the size read from the PNG's
        // header.
        Assert.Contains("_DrawOrder=3 _OverrideSmoothness=0 _Smoothness=0.5 _condition=0 texture=64x32", Host.Line(show, "a:"));
        Assert.Contains("_DrawOrder=0 _OverrideSmoothness=1 _Smoothness=0.8 _condition=0 texture=64x32", Host.Line(show, "b:"));
        // An image name with no file and a Debug decal both get a Cube child carrying debug.mat.
        Assert.Contains("debug.mat", Host.Line(show, "unknown/Cube:"));
        Assert.Contains("debug.mat", Host.Line(show, "debug/Cube:"));
    }

    [Fact]
    public void PaintedDecalsFollowTheirColourAndJebCycles()
    {
        var shows = Host.Shows(Host.Run("{components: [{kind: 'ColorPainterComponent', Name: 'stripe', ColorID: 'stripe'}, {kind: 'ColorPainterComponent', Name: 'base', ColorID: 'base', Smoothness: 0.2}, "
            + "{kind: 'ColorPainterComponent', Name: 'letters', ColorID: 'lettering', Smoothness: 0.2}, {kind: 'ColorPainterComponent', Name: 'jeb', ColorID: '_jeb'}]}",
            "show", "paint", "#FF0000", "#00FF00", "set", "legoscolors.stripe", "#0000FF", "time", "1", "show"));
        // Before any colour is set the stripe key reads #FFFFFF, and stripe and _jeb both print
        // white.
        Assert.Contains("key legoscolors.stripe = #FFFFFF", shows[0]);
        Assert.Contains(White, Host.Line(shows[0], "stripe:"));
        Assert.Contains(White, Host.Line(shows[0], "jeb:"));
        Assert.Contains("_baseColor=RGBA(0, 0, 1, 1)", Host.Line(shows[1], "stripe:"));
        // paint sets base to #FF0000 and lettering to #00FF00; the base decal ignores its
        // Smoothness 0.2 and keeps 0.8 with override off, while the lettering decal uses 0.2.
        Assert.Contains("_OverrideSmoothness=0 _Smoothness=0.8 _baseColor=RGBA(1, 0, 0, 1)", Host.Line(shows[1], "base:"));
        Assert.Contains("_OverrideSmoothness=1 _Smoothness=0.2 _baseColor=RGBA(0, 1, 0, 1)", Host.Line(shows[1], "letters:"));
        // After one second the _jeb decal has moved off white.
        Assert.DoesNotContain(White, Host.Line(shows[1], "jeb:"));
        Assert.Contains(White, Host.Line(Host.SecondCar(shows[1]), "stripe:"));
    }

    [Fact]
    public void AnUnparsableStoredColourPaintsWhite()
    {
        var show = Host.Run("{components: [{kind: 'ColorPainterComponent', Name: 'p', ColorID: 'stripe'}]}", "set", "legoscolors.stripe", "#0000FF", "set", "legoscolors.stripe", "blue", "show");
        // The later value blue can't be parsed, so the decal paints white instead of keeping the
        // earlier blue.
        Assert.Contains(White, Host.Line(show, "p:"));
    }

    [Fact]
    public void TintedImageFollowsTheCarsLetteringColour()
    {
        var show = Host.Run("{components: [{kind: 'ColorableImageComponent', Name: 'tinted', TextureName: 'UserMod.logo.png', ColorID: 'lettering', Smoothness: 0.3}]}", "paint", "#FF0000", "#00FF00", "show");
        // It takes the lettering colour #00FF00 set by paint, with its own smoothness 0.3.
        Assert.Contains("_OverrideSmoothness=1 _Smoothness=0.3 _baseColor=RGBA(0, 1, 0, 1) _condition=0 texture=64x32", Host.Line(show, "tinted:"));
    }

    [Fact]
    public void ColourSectionOffersEachIdOnceAndAPickRecoloursEveryDecalOfIt()
    {
        var output = Host.Run("{components: [{kind: 'ColorPainterComponent', Name: 'p1', ColorID: 'stripe'}, {kind: 'ColorableImageComponent', Name: 'p2', TextureName: 'UserMod.logo.png', ColorID: 'stripe'}, "
            + "{kind: 'ColorPainterComponent', Name: 'b', ColorID: 'base'}]}", "window", "pick", "stripe", "#00FF00", "show");
        var window = output.Substring(0, output.IndexOf("car car1:"));
        Assert.Contains("window: section \"Color\"", window);
        Assert.Contains("window: section \"Tinker's Logos and Deco Colors\"", window);
        // Two decals use stripe, yet it is offered on one line, at its default #FFFFFF.
        Assert.Single(window.Split('\n'), l => l.Contains("colour \"stripe\" = #FFFFFF"));
        Assert.DoesNotContain("colour \"base\"", window);
        var show = Host.Shows(output)[0];
        Assert.Contains("key legoscolors.stripe = #00FF00", show);
        Assert.Contains("_baseColor=RGBA(0, 1, 0, 1)", Host.Line(show, "p1:"));
        Assert.Contains("_baseColor=RGBA(0, 1, 0, 1)", Host.Line(show, "p2:"));
        Assert.DoesNotContain("section \"Color\"", Host.Run("{components: []}", "window"));
    }

    [Fact]
    public void DecalsAreDrawnOnlyWhileNearAndTheirCarIsVisible()
    {
        var shows = Host.Shows(Host.Run("{components: [{kind: 'ColorPainterComponent', Name: 'p', ColorID: 'stripe'}]}",
            "show", "camera", "0", "0", "5000", "show", "camera", "0", "0", "10", "show", "visible", "false", "show"));
        // The third word of p's line is its state: drawn at spawn, hidden with the camera at z
        // 5000, drawn at z 10, hidden once the car is not visible.
        Assert.Equal(new[] { "drawn", "hidden", "drawn", "hidden" }, shows.Select(s => Host.Line(s, "p:").Split(' ')[2]));
        // Hiding the first car leaves the second car's decal drawn.
        Assert.StartsWith("p: decal drawn", Host.Line(Host.SecondCar(shows[3]), "p:"));
    }

    [Fact]
    public void PrefabIsBuiltUnderItsComponentAndAnUnknownOneIsLogged()
    {
        var show = Host.Run("{components: [{kind: 'PrefabModelComponent', Name: 'horn', PrefabName: 'blank.prefab'}, {kind: 'PrefabModelComponent', Name: 'bell', PrefabName: 'none.prefab'}]}", "show");
        Assert.Contains("horn/blank.prefab", show);
        // An unknown prefab builds nothing under bell and logs the error under the BrateTia id.
        Assert.DoesNotContain("bell/", show);
        Assert.Contains("[BrateTia] Prefab Broke: no prefab none.prefab in stuff", show);
    }
}
