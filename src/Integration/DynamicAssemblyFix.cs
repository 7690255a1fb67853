/*
 * Patches named TheArchive methods so their reads of Assembly.Location go through LocationOf,
 * which gives dynamic assemblies a path under BepInEx's cache folder. Apply resolves each target
 * by name, logs a warning and skips any that cannot be found, and attaches the same transpiler to
 * the rest.
 */
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;

namespace ModOptions.Integration;

/// <summary>
///     Dynamic assemblies have no usable <c>Location</c>, so the places in TheArchive that read an
///     assembly's path are redirected to <see cref="LocationOf" />.
/// </summary>
internal static class DynamicAssemblyFix
{
    /// <summary>
    /// Targets are matched by name, so a renamed type or method produces only a warning, not a
    /// failure.
    /// </summary>
    private static readonly (string Type, string Method)[] Targets =
    [
        ("TheArchive.Core.Localization.ModuleLocalizationService", "Setup"),
        ("TheArchive.Utilities.LocalFiles", "LoadFeatureLocalizationText"),
    ];

    /// <summary>
    /// The transpiler compares call operands against this exact getter.
    /// </summary>
    private static readonly MethodInfo LocationGetter =
        AccessTools.PropertyGetter(typeof(Assembly), nameof(Assembly.Location));

    internal static void Apply(Harmony harmony)
    {
        HarmonyMethod transpiler = new(AccessTools.Method(typeof(DynamicAssemblyFix), nameof(Transpiler)));
        foreach ((string typeName, string methodName) in Targets)
        {
            if (AccessTools.TypeByName(typeName) is not { } type ||
                AccessTools.Method(type, methodName) is not { } original)
            {
                Plugin.Log.LogWarning($"TheArchive has no {typeName}.{methodName}; its localization may fail for generated settings.");
                continue;
            }
            harmony.Patch(original, transpiler: transpiler);
        }
    }

    /// <summary>
    /// For example, a dynamic assembly named Foo maps to CachePath/ModOptions/Foo.dll, while a
    /// normal assembly keeps its real Location.
    /// </summary>
    public static string LocationOf(Assembly assembly) =>
        assembly.IsDynamic
            ? Path.Combine(Paths.CachePath, "ModOptions", $"{assembly.GetName().Name}.dll")
            : assembly.Location;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo replacement = AccessTools.Method(typeof(DynamicAssemblyFix), nameof(LocationOf));
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
            {
                if (instruction.operand is MethodInfo method && method == LocationGetter)
                {
                    // The callvirt becomes a call because LocationOf is static. The Assembly
                    // instance already on the stack becomes its argument, so the stack stays
                    // balanced.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
            }
            yield return instruction;
        }
    }
}
