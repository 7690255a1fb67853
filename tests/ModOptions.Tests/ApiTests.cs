/*
 * Tests ModOptionsApi with xUnit. Each test first calls Boot.Start, binds entries in its own
 * config file under the BepInEx config folder, registers pages, and checks what the builders
 * stored. One test covers every row kind and how inputs are normalized. One checks that bad
 * arguments throw. The last checks how restart marks follow a page's hot-reload flag and how the
 * registered mods are ordered.
 */
using BepInEx;
using BepInEx.Configuration;
using Xunit;

namespace ModOptions.Tests;

/// <summary>Other mods register their pages and rows through the public API.</summary>
public class ApiTests
{
    private enum Mode { Off, On }

    /// <summary>
    /// The second argument makes the ConfigFile save itself as soon as it is created, so the .cfg
    /// file exists on disk before any Bind.
    /// </summary>
    private static ConfigFile NewFile(string name) => new(Path.Combine(Paths.ConfigPath, name + ".cfg"), true);

    [Fact]
    public void Register_TakesEveryRowKind_InOrder()
    {
        Boot.Start();
        var file = NewFile("api");
        // The padded author name is trimmed when stored, and the assert below expects plain "Me".
        var page = ModOptionsApi.Register("Test.Api", "Api Mod", "About it.").Author("  Me ");

        page.AddHeader("Head");
        page.AddToggle(file.Bind("A", "Toggle", true, "t"), "Toggle");
        page.AddDropdown(file.Bind("A", "Mode", Mode.On, "m"), "Mode");
        var percent = page.AddSlider(file.Bind("A", "Share", 0.5f, new ConfigDescription("s", new AcceptableValueRange<float>(0f, 1f))), "Share");
        var whole = page.AddSlider(file.Bind("A", "Count", 3, new ConfigDescription("c", new AcceptableValueRange<int>(1, 9))), "Count");
        page.AddText(file.Bind("A", "Name", "x", "n"), "Name");
        page.AddFilePicker(file.Bind("A", "Path", "", "p"), "Path", "  ").Filter("Text", "*.txt; *.json");
        page.AddButton("", "Run", () => { });
        page.AddLabel("Note");
        var link = page.AddLink("Site", "Open", "HTTPS://Example.com");
        page.AddSubPage("More").AddLabel("Inside");
        page.Info.AddLabel("Info line");

        // Rows holds eleven entries. The sub page's label and the Info label are not counted here,
        // and both the button and the link come back as ButtonRow.
        Assert.Equal(
            [typeof(HeaderRow), typeof(ToggleRow), typeof(DropdownRow), typeof(SliderRow), typeof(SliderRow), typeof(TextRow),
             typeof(FilePickerRow), typeof(ButtonRow), typeof(LabelRow), typeof(ButtonRow), typeof(SubPageRow)],
            page.Rows.Select(row => row.GetType()));
        Assert.Equal("Me", page.AuthorName);
        // The float slider over 0 to 1 shows as Percent with step 0 and is not an integer. The int
        // slider over 1 to 9 shows as Integer with step 1.
        Assert.Equal((SliderDisplay.Percent, 0f, false), (percent.Display, percent.StepSize, percent.IsInteger));
        Assert.Equal((SliderDisplay.Integer, 1f, true), (whole.Display, whole.StepSize, whole.IsInteger));
        var picker = (FilePickerRow)page.Rows[6];
        // A base folder of only spaces is stored as null rather than as blank text.
        Assert.Null(picker.BaseFolder);
        // The two patterns are kept as one filter, with the space after the semicolon dropped:
        // "*.txt; *.json" becomes "*.txt;*.json".
        Assert.Equal(("Text", "*.txt;*.json"), picker.Filters.Single());
        // The link's tooltip holds the address in canonical form, with the scheme and host in
        // lower case and a trailing slash added.
        Assert.Equal("https://example.com/", link.Tooltip);
        Assert.Equal("Inside", ((SubPageRow)page.Rows[10]).Target.Rows.Single().Label);
        Assert.Equal("Info line", page.Info.Rows.Single().Label);
    }

    [Fact]
    public void Register_AndAdd_RefuseBadInput()
    {
        Boot.Start();
        var file = NewFile("bad");
        var page = ModOptionsApi.Register("Test.Bad", "Bad");
        var toggle = file.Bind("A", "T", true, "");
        var slider = page.AddSlider(file.Bind("A", "F", 1f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 2f))), "F");
        var whole = page.AddSlider(file.Bind("A", "I", 1, new ConfigDescription("", new AcceptableValueRange<int>(0, 5))), "I");

        // The refusals cover a blank GUID and an empty title. They also cover a GUID that differs
        // from an existing one only in letter case.
        Assert.Throws<ArgumentException>(() => ModOptionsApi.Register(" ", "Title"));
        Assert.Throws<ArgumentException>(() => ModOptionsApi.Register("Test.Other", ""));
        Assert.Throws<ArgumentException>(() => ModOptionsApi.Register("test.BAD", "Again"));
        Assert.Throws<ArgumentException>(() => page.AddToggle(toggle, " "));
        // A float slider needs an AcceptableValueRange on its entry, so this entry without one is
        // refused.
        Assert.Throws<ArgumentException>(() => page.AddSlider(file.Bind("A", "NoRange", 1f, ""), "No range"));
        Assert.Throws<ArgumentException>(() => slider.Step(0f));
        Assert.Throws<ArgumentException>(() => slider.Step(float.NaN));
        // Steps must be positive numbers, so 0 and NaN throw. A step of 1.5 is refused only
        // because this slider is bound to an int entry.
        Assert.Throws<ArgumentException>(() => whole.Step(1.5f));
        // A link with a file: address is refused, while the https link in the first test is
        // accepted.
        Assert.Throws<ArgumentException>(() => page.AddLink("Local", "Open", "file:///etc/passwd"));
        // Null arguments throw ArgumentNullException rather than ArgumentException.
        Assert.Throws<ArgumentNullException>(() => page.AddToggle(null, "Null"));
        Assert.Throws<ArgumentNullException>(() => page.AddButton("Null", "Run", null));
        Assert.Throws<ArgumentException>(() => page.Author(" "));
    }

    [Fact]
    public void RestartMarks_FollowTheModsHotReload_UnlessARowOverrides()
    {
        Boot.Start();
        var file = NewFile("restart");
        var cold = ModOptionsApi.Register("Test.Cold", "Cold");
        var hot = ModOptionsApi.Register("Test.Hot", "Hot").HotReloadSupported(true);

        var coldRow = cold.AddToggle(file.Bind("A", "C", true, "From the entry."), "C");
        var coldOverride = cold.AddToggle(file.Bind("A", "D", true, ""), "D").RestartNotRequired();
        var hotOverride = hot.AddToggle(file.Bind("A", "H", true, ""), "H").RestartRequired();

        // A page without HotReloadSupported marks its rows as needing a restart, and
        // RestartNotRequired clears the mark. RestartRequired sets it even on a hot-reload page,
        // and a header never carries it.
        Assert.Equal((true, false, true, false), (coldRow.NeedsRestart, coldOverride.NeedsRestart, hotOverride.NeedsRestart, cold.AddHeader("X").NeedsRestart));
        // With no tooltip given, the row takes the config entry's description as its tooltip.
        Assert.Equal("From the entry.", coldRow.Tooltip);
        // ModOptions first, then by title.
        Assert.Equal([Plugin.GUID, "Test.Cold", "Test.Hot"], ModOptionsApi.Mods.Select(mod => mod.Guid));
    }
}
