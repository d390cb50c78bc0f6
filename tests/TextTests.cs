/*
 * Runs the example with text-decal car definitions and font commands, then checks each show's
 * render lines for text, font and colour. Host.Shows splits the output at each first car, so
 * shows[i] holds the i-th show plus whatever later commands print before the next show.
 */
using Xunit;

public class TextTests
{
    [Fact]
    public void CustomTextIsSeededAndFollowsItsTextBoxAndFont()
    {
        // plate and plate2 share the ID plate; the picks edit its text box and font dropdown
        // between the three shows.
        var shows = Host.Shows(Host.Run("{components: [{kind: 'CustomTextDecalComponent', Name: 'plate', ID: 'plate', DefaultText: 'HELLO', ForceColor: '#00FF00'}, {kind: 'CustomTextDecalComponent', Name: 'plate2', ID: 'plate', ForceColor: 'green'}]}",
            "show", "window", "pick", "plate input", "BYE", "pick", "plate dropdown", "Serif.ttf", "show", "pick", "plate input", "", "show"));
        // DefaultText HELLO seeds plate.lettering before any edit.
        Assert.Contains("key plate.lettering = HELLO", shows[0]);
        Assert.Contains("Custom.Default \"HELLO\" in Game Font, colour RGBA(0, 1, 0, 1)", Host.Line(shows[0], "plate:"));
        // The hex #00FF00 gives RGBA(0, 1, 0, 1), but the name 'green' gives colour default.
        Assert.Contains("colour default", Host.Line(shows[0], "plate2:"));
        // Two components with one ID still list a single input box.
        Assert.Single(shows[1].Split('\n'), l => l.Contains("input \"plate input\""));
        Assert.Contains("Custom.Serif.ttf \"BYE\" in Serif.ttf", Host.Line(shows[1], "plate:"));
        // Emptying the box drops the key, but the decal keeps the picked font and renders empty
        // text.
        Assert.DoesNotContain("key plate.lettering", Host.FirstCar(shows[2]));
        Assert.Contains("Custom.Serif.ttf \"\" in Serif.ttf", Host.Line(shows[2], "plate:"));
    }

    [Fact]
    public void SetTextKeepsItsTextInThePickedFont()
    {
        var shows = Host.Shows(Host.Run("{components: [{kind: 'SetTextDecalComponent', Name: 'motto', ID: 'motto', Text: 'FIXED'}]}", "show", "window", "pick", "motto", "Serif.ttf", "show"));
        Assert.Contains("Custom.Default \"FIXED\" in Game Font", Host.Line(shows[0], "motto:"));
        // The pick changes only the font; the text stays FIXED.
        Assert.Contains("Custom.Serif.ttf \"FIXED\" in Serif.ttf", Host.Line(shows[1], "motto:"));
    }

    [Fact]
    public void BasicsFontDropdownsRerenderLetteringAndNumbers()
    {
        var show = Host.Run("{components: []}", "window", "pick", "Lettering Font", "Serif.ttf", "pick", "Numbering Font", "Serif.ttf", "show");
        Assert.Contains("window: section \"Tinker's Logos and Deco General\"", show);
        Assert.Contains("Tender.Serif.ttf \"\" in Serif.ttf", Host.Line(show, "Tender:"));
        Assert.Contains("Number.Serif.ttf \"car1\" in Serif.ttf", Host.Line(show, "Number:"));
        // The Basics dropdowns change the first car only, and car2 keeps the default font.
        Assert.Contains("Number.Default \"car2\" in Game Font", Host.Line(Host.SecondCar(show), "Number:"));
    }

    [Fact]
    public void LetteringAndNumbersRenderFromTheGroupOfTheCarsFont()
    {
        // The set commands reach the same fonts as the dropdowns, without opening the window.
        var shows = Host.Shows(Host.Run("{components: []}", "show", "set", "letteringfont", "Serif.ttf", "set", "numberingfont", "Serif.ttf", "show"));
        Assert.Contains("Tender.Default \"\" in Game Font", Host.Line(shows[0], "Tender:"));
        Assert.Contains("Number.Default \"car1\" in Game Font", Host.Line(shows[0], "Number:"));
        Assert.Contains("Tender.Serif.ttf \"\" in Serif.ttf", Host.Line(shows[1], "Tender:"));
        Assert.Contains("Number.Serif.ttf \"car1\" in Serif.ttf", Host.Line(shows[1], "Number:"));
    }
}
