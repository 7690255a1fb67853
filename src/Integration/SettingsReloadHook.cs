using HarmonyLib;
using TheArchive.Core.FeaturesAPI;

namespace ModOptions.Integration;

/// <summary>
///     TheArchive replaces every feature's settings object when it reloads them (a language switch does), filled
///     from its own saves. This puts the .cfg values back into the generated features afterwards.
/// </summary>
internal static class SettingsReloadHook
{
    internal static void Apply(Harmony harmony)
    {
        if (AccessTools.TypeByName("TheArchive.Core.FeaturesAPI.FeatureInternal") is not { } type ||
            AccessTools.Method(type, "ReloadAllFeatureSettings") is not { } original)
        {
            Plugin.Log.LogWarning("TheArchive has no FeatureInternal.ReloadAllFeatureSettings; its menu may show its own saved values after it reloads settings.");
            return;
        }
        harmony.Patch(original, postfix: new HarmonyMethod(AccessTools.Method(typeof(SettingsReloadHook), nameof(Postfix))));
    }

    private static void Postfix()
    {
        foreach (ArchiveFeatureBase feature in FeatureManager.Instance.RegisteredFeatures.OfType<ArchiveFeatureBase>())
        {
            feature.ReloadFromConfig();
        }
    }
}
