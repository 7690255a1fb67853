using CellMenu;
using HarmonyLib;
using ModOptions.UI;
using TheArchive.Core.FeaturesAPI.Settings;

namespace ModOptions.Integration;

/// <summary>
///     TheArchive's sliders show the handle's number. A generated slider gets the same control as the Mod Options
///     tab's instead, so its label reads the row's own text: "54%", "12 s".
/// </summary>
internal static class SliderShowHook
{
    /// <summary>
    /// The control of each generated slider, by its settings item's pointer, so Reset finds it again.
    /// </summary>
    private static readonly Dictionary<IntPtr, SliderControl> Controls = new();

    internal static void Apply(Harmony harmony)
    {
        if (AccessTools.TypeByName("TheArchive.Features.Dev.ModSettings+SettingsCreationHelper") is not { } helper ||
            AccessTools.Method(helper, "CreateNumberSetting") is not { } original)
        {
            Plugin.Log.LogWarning("TheArchive has no SettingsCreationHelper.CreateNumberSetting; sliders in its menu show the handle position.");
            return;
        }
        harmony.Patch(original, postfix: new HarmonyMethod(AccessTools.Method(typeof(SliderShowHook), nameof(Postfix))));
    }

    /// <summary>
    /// Resets a generated slider, label included. False for any other item, which the caller resets itself.
    /// </summary>
    internal static bool Reset(CM_SettingsItem item)
    {
        if (!Controls.TryGetValue(item.Pointer, out SliderControl? control))
        {
            return false;
        }
        control.Reset();
        return true;
    }

    // Other mods' sliders keep TheArchive's own number.
    private static void Postfix(NumberSetting setting)
    {
        if (setting.Helper?.Feature is not ArchiveFeatureBase ||
            ArchiveModel.RowOf(setting.Prop) is not SliderRow row ||
            setting.CM_SettingsItem is not { } item || item == null ||
            item.GetComponentInChildren<CM_SettingScrollReceiver>(true) is not { } slider || slider == null)
        {
            return;
        }
        // Read and written rounded, as the .cfg holds it; written through the setting, so TheArchive and the .cfg
        // both see it.
        SliderControl control = new(slider, row, () => row.Round(Convert.ToSingle(setting.GetValue())),
            value => setting.SetValue(row.Round(value)), () => true);
        Controls[item.Pointer] = control;
        control.Reset();
    }
}
