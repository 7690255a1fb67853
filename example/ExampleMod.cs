/*
 * Binds seven BepInEx config entries in three sections and shows them on one ModOptions page that
 * holds every kind of row. The BepInDependency makes BepInEx load ModOptions first, so
 * ModOptionsApi is ready when Load runs. Rows appear in the order the Add calls run. Step, Unit,
 * Filter and RestartRequired change only the row they are chained on. Rows added to page.Info are
 * kept apart from the page's own row list.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ModOptions;

namespace Example;

/// <summary>
/// A mod that lists its settings through ModOptions' public API: one page with every kind of row.
/// </summary>
[BepInPlugin(GUID, "Example Mod", "1.2.0")]
[BepInDependency(ModOptionsApi.Guid)]
public sealed class ExampleMod : BasePlugin
{
    public const string GUID = "Example.ExampleMod";

    public enum Difficulty
    {
        Easy,
        Normal,
        Hard,
    }

    public override void Load()
    {
        var enabled = Config.Bind("General", "Enabled", true, "Turns the mod on.");
        var difficulty = Config.Bind("General", "Difficulty", Difficulty.Normal, "How hard the expedition is.");
        var callSign = Config.Bind("General", "CallSign", string.Empty, "The name shown to your team.");
        var volume = Config.Bind("Audio", "Volume", 0.8f,
            new ConfigDescription("Music volume.", new AcceptableValueRange<float>(0f, 1f)));
        var delay = Config.Bind("Audio", "Delay", 10,
            new ConfigDescription("Seconds before the music starts.", new AcceptableValueRange<int>(0, 60)));
        var subtitles = Config.Bind("Audio", "Subtitles", false, "Show subtitles.");
        var loadout = Config.Bind("Files", "Loadout", string.Empty, "The loadout file to use.");

        // Register returns the page builder for this GUID, and Author and HotReloadSupported chain
        // on it. With hot reload on, rows need no restart unless a row says so, as the tests show.
        var page = ModOptionsApi.Register(GUID, "Example Mod", "Shows every kind of row.")
                                .Author("Example Author")
                                .HotReloadSupported(true);
        page.AddHeader("General");
        page.AddToggle(enabled, "Enabled");
        // This overrides the page's hot-reload default for this one row, so changing the
        // difficulty is marked as needing a restart.
        page.AddDropdown(difficulty, "Difficulty").RestartRequired();
        page.AddText(callSign, "Call sign", "(none)");
        page.AddHeader("Audio");
        // The tests show that a float range of 0 to 1 gives a percent slider with no fixed step.
        page.AddSlider(volume, "Volume");
        // A step on an integer slider must be whole or it throws. A step of 2 moves the 0 to 60
        // delay in even seconds: 0, 2, 4 and so on up to 60.
        page.AddSlider(delay, "Music delay").Step(2).Unit(" s");
        page.AddFilePicker(loadout, "Loadout file", Paths.ConfigPath).Filter("Loadout", "*.json");
        // The button writes the entry straight back to its bound default of 0.8.
        page.AddButton("Volume", "Reset", () => volume.Value = 0.8f);
        page.AddLabel("Changes apply at once, unless marked.");
        page.AddLink("Project page", "Visit", "https://example.com/example-mod");
        // AddSubPage returns a second page that is reached through this row, and the subtitle
        // toggle lives only on that page.
        page.AddSubPage("More audio").AddToggle(subtitles, "Subtitles");
        page.Info.AddLabel("Thanks for trying the example.");
    }
}
