/*
 * Boots the plugin with different ModOptions .cfg texts and checks which settings it binds, which
 * rows its own page lists, and whether its Harmony patches are in place. Patched looks up a method
 * by type name and tells whether Plugin.GUID is among the owners of its patches.
 */
using BepInEx.Unity.IL2CPP;
using CellMenu;
using HarmonyLib;
using Xunit;

namespace ModOptions.Tests;

/// <summary>BepInEx loads the plugin, which binds its settings, lists its page and patches for its mode.</summary>
public class StartTests
{
    private static bool Patched(string type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(AccessTools.TypeByName(type), method))?.Owners.Contains(Plugin.GUID) == true;

    [Fact]
    public void Load_BindsThreeSettings_ListsItsOwnPage_AndPatchesTheTab()
    {
        var root = Boot.Start();

        var cfg = File.ReadAllText(Path.Combine(root, "config", "Cyladex.ModOptions.cfg"));
        // (?s) lets .* cross lines; the three sections must come in this order, with their
        // defaults.
        Assert.Matches(@"(?s)\[Menu\].*Enabled = true.*\[Integration\].*TheArchive = false.*\[Display\].*Uppercase = true", cfg);
        var page = Assert.Single(ModOptionsApi.Mods);
        Assert.Equal(Plugin.GUID, page.Guid);
        Assert.Equal(3, page.Rows.OfType<ToggleRow>().Count());
        // The second row is the TheArchive toggle, whose label notes that TheArchive is not
        // installed.
        Assert.Contains("(not installed)", page.Rows[1].Label);
        Assert.True(Patched("CellMenu.CM_PageSettings", nameof(CM_PageSettings.Setup)));
        Assert.True(Patched("CellMenu.CM_SettingsInputField", nameof(CM_SettingsInputField.SetReadingActive)));
    }

    [Fact]
    public void MenuOff_PatchesNothing_AndStillListsItsPage()
    {
        var log = Boot.Log(() => Boot.Start("[Menu]\nEnabled = false\n"));

        Assert.Contains("Settings menu turned off", log);
        Assert.False(Patched("CellMenu.CM_PageSettings", nameof(CM_PageSettings.Setup)));
        Assert.False(Patched("CellMenu.CM_SettingsInputField", nameof(CM_SettingsInputField.SetReadingActive)));
        // The page is listed even though the menu is off.
        Assert.Single(ModOptionsApi.Mods);
    }

    [Fact]
    public void ArchiveOnWithoutTheArchive_FallsBackToTheTab()
    {
        var log = Boot.Log(() => Boot.Start("[Integration]\nTheArchive = true\n"));

        Assert.Contains("TheArchive_Core is not installed", log);
        Assert.False(Plugin.ArchiveMode);
        Assert.True(Patched("CellMenu.CM_PageSettings", nameof(CM_PageSettings.Setup)));
    }

    [Fact]
    public void Unload_SavesPendingValues_AndRemovesItsPatches()
    {
        var root = Boot.Start();
        Plugin.UppercaseLabels.Value = false;
        // The change is made and a frame is run, so a save is pending when Unload is called.
        UnityEngine.Frames.Run();
        var plugin = (Plugin)IL2CPPChainloader.Instance.Plugins[Plugin.GUID].Instance;

        plugin.Unload();

        Assert.Contains("Uppercase = false", File.ReadAllText(Path.Combine(root, "config", "Cyladex.ModOptions.cfg")));
        Assert.False(Patched("CellMenu.CM_PageSettings", nameof(CM_PageSettings.Setup)));
    }
}
