using CellMenu;
using HarmonyLib;
using ModOptions.UI;
using TheArchive.Core.FeaturesAPI.Settings;
using TheArchive.Features.Dev;

namespace ModOptions.Integration;

/// <summary>
///     TheArchive's text fields save on Enter only. A generated field is tracked like the Mod Options tab's, so an
///     edit also saves on a click elsewhere and when the window closes.
/// </summary>
internal static class TextCommitHook
{
    internal static void Apply(Harmony harmony)
    {
        if (AccessTools.TypeByName("TheArchive.Features.Dev.ModSettings+SettingsCreationHelper") is not { } helper ||
            AccessTools.Method(helper, "CreateStringSetting") is not { } original)
        {
            Plugin.Log.LogWarning("TheArchive has no SettingsCreationHelper.CreateStringSetting; text fields in its menu save on Enter only.");
            return;
        }
        harmony.Patch(original, postfix: new HarmonyMethod(AccessTools.Method(typeof(TextCommitHook), nameof(Postfix))));
    }

    // Other mods' fields keep TheArchive's own handling.
    private static void Postfix(StringSetting setting)
    {
        if (setting.Helper?.Feature is not ArchiveFeatureBase ||
            setting.CM_SettingsItem is not { } item || item == null ||
            item.GetComponentInChildren<CM_SettingsInputField>(true) is not { } field || field == null)
        {
            return;
        }
        // The resync shows the setting's value, which TheArchive keeps in step with the .cfg.
        TextCommit.Track(field, ModSettings.PageSettingsData.SettingsPageInstance,
            () => TextCommit.Show(field, setting.GetValue()?.ToString() ?? string.Empty, string.Empty));
    }
}
