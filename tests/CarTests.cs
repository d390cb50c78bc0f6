/*
 * Feeds car definitions written as JSON-like text, plus a script of commands, to Host.Run and
 * checks the printed keys, materials and text decals. Host.Shows splits the output at each show,
 * Host.Line picks one part's line and Host.SecondCar the coupled car's part, so each assertion
 * reads one car at one step.
 */
using System.Text.RegularExpressions;
using Xunit;

public class CarTests
{
    [Fact]
    public void LiveryIsAppliedOnceAtSpawnAndOnApplyButNotForNone()
    {
        // Red's stripe is #0000FF; the script shows at spawn, sets the stripe to #000000, presses
        // Apply with no livery picked, then picks Red and applies it.
        var shows = Host.Shows(Host.Run("{components: [{kind: 'ColorPainterComponent', Name: 'p', ColorID: 'stripe'}, {kind: 'DefaultLivelryComponent', Name: 'Red', "
            + "IDColors: [{ID: 'base', Value: '#FF0000'}, {ID: 'stripe', Value: '#0000FF'}], IDFonts: [{ID: 'lettering', Value: 'Serif.ttf'}], IDLettering: [{ID: 'base', Value: 'TLD'}]}]}",
            "show", "set", "legoscolors.stripe", "#000000", "window", "press", "Apply", "show", "pick", "dropdown", "Red", "press", "Apply", "show"));
        Assert.Contains("key _colorScheme = #FF0000,", shows[0]);
        Assert.Contains("key randomdefault = True", shows[0]);
        // The painter p takes Red's stripe #0000FF, so its base colour reads RGBA(0, 0, 1, 1).
        Assert.Contains("_baseColor=RGBA(0, 0, 1, 1)", Host.Line(shows[0], "p:"));
        Assert.Contains("key letteringfont = Serif.ttf", shows[0]);
        // Red names no numbering font, so that key is never written.
        Assert.DoesNotContain("numberingfont", shows[0]);
        Assert.Contains("Tender.Serif.ttf \"TLD\" in Serif.ttf", Host.Line(shows[0], "Tender:"));
        // Apply with no livery picked keeps the hand-set #000000.
        Assert.Contains("key legoscolors.stripe = #000000", shows[1]);
        Assert.Contains("key legoscolors.stripe = #0000FF", shows[2]);
    }

    [Fact]
    public void ColourizedMaterialsFollowTheirColourPerCar()
    {
        var shows = Host.Shows(Host.Run("{bodyMaterials: ['Body Paint', 'Frame'], detailMaterials: ['Body Detail', 'Trim'], components: [{kind: 'MaterialColorizerComponent', Name: 'tint', ColorID: 'stripe', MaterialName: 'Body'}, "
            + "{kind: 'MaterialColorizerComponent', Name: 'trim', ColorID: 'stripe', MaterialName: 'Trim', MatchNameExact: true}, {kind: 'ColorPainterComponent', Name: 'p', ColorID: 'stripe'}]}", "show", "window", "pick", "stripe", "#0000FF", "show"));
        // 'Body' matches Body Paint by part of its name; the stripe starts at white.
        Assert.Contains("Body Paint [Railroader/Standard Car Shader (Builtin)] _BaseColor=RGBA(1, 1, 1, 1); Frame [Railroader/Standard Car Shader (Builtin)]", Host.Line(shows[0], "Body:"));
        // Each car gets its own detail material, named with the car's id, unworn at _Wear=0.
        Assert.Contains("Body Detail (car1) [Railroader/Standard Car Shader (Builtin)] _BaseColor=RGBA(1, 1, 1, 1) _Wear=0", Host.Line(shows[0], "Detail Model/Model:"));
        Assert.Contains("Body Paint [Railroader/Standard Car Shader (Builtin)] _BaseColor=RGBA(0, 0, 1, 1); Frame [Railroader/Standard Car Shader (Builtin)]", Host.Line(shows[1], "Body:"));
        Assert.Contains("Body Detail (car1) [Railroader/Standard Car Shader (Builtin)] _BaseColor=RGBA(0, 0, 1, 1)", Host.Line(shows[1], "Detail Model/Model:"));
        // The pick changes only the first car; the second car's copy stays white.
        Assert.Contains("Body Detail (car2) [Railroader/Standard Car Shader (Builtin)] _BaseColor=RGBA(1, 1, 1, 1)", Host.Line(Host.SecondCar(shows[1]), "Detail Model/Model:"));
        Assert.Contains("Trim (car1) [Railroader/Standard Car Shader (Builtin)] _BaseColor=RGBA(0, 0, 1, 1)", Host.Line(shows[1], "Detail Model/Model:"));
    }

    [Fact]
    public void CopyToCoupledSendsFontsMarkedTextsAndColours()
    {
        var show = Host.Run("{components: [{kind: 'ColorPainterComponent', Name: 'p', ColorID: 'stripe'}, {kind: 'MaterialColorizerComponent', Name: 'c', ColorID: 'trim', MaterialName: 'Frame'}, "
            + "{kind: 'CustomTextDecalComponent', Name: 'plate', ID: 'plate', CopyToCoupled: true}, {kind: 'CustomTextDecalComponent', Name: 'note', ID: 'note'}]}",
            "set", "legoscolors.stripe", "#0000FF", "set", "legoscolors.trim", "#00FF00", "set", "letteringfont", "Serif.ttf", "set", "plate.lettering", "COPIED", "set", "note.lettering", "MINE",
            "window", "press", "Copy to Coupled", "show");
        var second = Host.SecondCar(show);
        Assert.Contains("key legoscolors.stripe = #0000FF", second);
        Assert.Contains("key legoscolors.trim = #00FF00", second);
        Assert.Contains("key plate.lettering = COPIED", second);
        Assert.DoesNotContain("MINE", second);
        // The lettering font reaches the second car's tender, whose text is empty since no
        // lettering text was set.
        Assert.Contains("Tender.Serif.ttf \"\" in Serif.ttf", Host.Line(second, "Tender:"));
    }

    [Fact]
    public void ConditionWeathersDecalsAndWearsTheDetailModel()
    {
        var show = Host.Run("{detailMaterials: ['Detail'], components: [{kind: 'CustomImage', Name: 'logo', TextureName: 'UserMod.logo.png'}]}", "condition", "0.3", "show");
        // Condition 0.3 leaves 1 − 0.3 = 0.7; the trailing space stops a longer number such as
        // 0.75 from matching.
        Assert.Contains("_condition=0.7 ", Host.Line(show, "logo:"));
        Assert.Contains("_Wear=0.933", Host.Line(show, "Detail Model/Model:"));
        // The condition command changes the first car only; the second stays at 0.
        Assert.Contains("_condition=0 ", Host.Line(Host.SecondCar(show), "logo:"));
    }

    [Fact]
    public void CrewMayWriteTheModsKeysOnly()
    {
        var output = Host.Run("{components: []}", "crew", "set", "plate.font", "Serif.ttf", "set", "plate.lettering", "X", "set", "letteringfont", "Serif.ttf",
            "set", "numberingfont", "Serif.ttf", "set", "legoscolors.stripe", "#0000FF", "set", "owner", "me", "show");
        // Of the six writes only owner is refused, so the plate, font and colour keys are open to
        // crew.
        Assert.Single(Regex.Matches(output, "Refused"));
        Assert.Contains("Refused: owner needs HostOnly", output);
        Assert.Contains("key legoscolors.stripe = #0000FF", output);
        Assert.Contains("key plate.lettering = X", output);
    }
}
