// Stand-in for HarmonyX's additions to Harmony (namespace HarmonyLib), over the real Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>Applies the patches of one [HarmonyPatch] class.</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    /// <summary>Removes this instance's patches only, not other mods'.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}

/// <summary>
/// HarmonyX catches and logs what a patch marked so throws. Lib.Harmony doesn't know it, so here
/// it is only a marker and the exception reaches the patched method's caller.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class HarmonyWrapSafe : Attribute
{
}
