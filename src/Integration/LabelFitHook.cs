using HarmonyLib;
using ModOptions.UI;
using TheArchive.Core.FeaturesAPI.Components;
using TheArchive.Core.FeaturesAPI.Settings;

namespace ModOptions.Integration;

/// <summary>
///     Keeps multi-line setting labels readable at the engine's fixed one-line label size.
/// </summary>
internal static class LabelFitHook
{
    /// <summary>
    /// Only the first failure is logged. Later failures are silent.
    /// </summary>
    private static bool _warned;

    internal static void Apply(Harmony harmony)
    {
        // Nested types are named with '+' in reflection lookups.
        if (AccessTools.TypeByName("TheArchive.Features.Dev.ModSettings+SettingsCreationHelper") is not { } helper ||
            AccessTools.Method(helper, "CreateLabel") is not { } original)
        {
            Plugin.Log.LogWarning("TheArchive has no SettingsCreationHelper.CreateLabel; long labels in its menu stay on one line.");
            return;
        }
        harmony.Patch(original, postfix: new HarmonyMethod(AccessTools.Method(typeof(LabelFitHook), nameof(Postfix))));
    }

    // Other mods' Features are labelled by their own menus, sized by the engine exactly as
    // before.
    private static void Postfix(LabelSetting ls)
    {
        // No exception leaves the postfix, so a failed fit does not break TheArchive's menu
        // building.
        try
        {
            // A destroyed label compares equal to null and is skipped.
            if (ls.Helper?.Feature is not ArchiveFeatureBase ||
                ls.FComponent?.PrimaryText is not { } label || label == null)
            {
                return;
            }
            // The nearest CM_SettingsItem up the hierarchy owns the label.
            for (UnityEngine.Transform? node = label.transform; node != null; node = node.parent)
            {
                // When no ancestor has a CM_SettingsItem, the label is left unchanged.
                if (node.GetComponent<CellMenu.CM_SettingsItem>() is { } item && item != null)
                {
                    new LabelFit(item, label).Apply(label.text);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning($"Could not fit label '{ls.DisplayName}' in TheArchive's menu (reported once): {ex.Message}");
            }
        }
    }
}
