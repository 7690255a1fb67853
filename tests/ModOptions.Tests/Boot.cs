using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Xunit;

// The tests share static state (registered mods, tracked files, Harmony patches), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModOptions.Tests;

/// <summary>
/// Loads plugins the way BepInEx does, each time in a new folder, after clearing what earlier tests left behind.
/// </summary>
internal static class Boot
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    /// <summary>
    /// A new root with its config folder, the ModOptions .cfg holding <paramref name="modOptionsCfg"/> when given,
    /// then the chainloader loads the assemblies (ModOptions' own when none are given) and fires Finished.
    /// </summary>
    internal static string Start(string modOptionsCfg = null, params Assembly[] plugins)
    {
        Reset();
        var root = Path.Combine(Path.GetTempPath(), "modoptions-tests", Guid.NewGuid().ToString("N"));
        Paths.SetRoot(root);
        if (modOptionsCfg != null)
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "Cyladex.ModOptions.cfg"), modOptionsCfg);
        IL2CPPChainloader.Instance.Load(plugins.Length > 0 ? plugins : [typeof(ModOptionsApi).Assembly]);
        IL2CPPChainloader.Instance.Finish();
        return root;
    }

    /// <summary>Clears the registered mods, tracked files, patches and live objects of earlier tests.</summary>
    internal static void Reset()
    {
        new Harmony("ModOptions.Tests.Reset").UnpatchAll();
        UnityEngine.Frames.Reset();
        IL2CPPChainloader.Reset();
        Clear(typeof(ModOptionsApi), "Registered");
        Clear(typeof(Registry), "WarnedLate");
        Set(typeof(Registry), "_started", false);
        Registry.ArchiveGenerated = false;
        foreach (var file in ((System.Collections.IDictionary)Field(typeof(ConfigSync), "Managed").GetValue(null)!).Keys.Cast<BepInEx.Configuration.ConfigFile>().ToList())
            ConfigSync.Release(file);
        Clear(typeof(ConfigSync), "Observed");
        Set(typeof(ConfigSync), "Changed", null);
        while (MainThreadQueue.TryDequeue(out _)) { }
    }

    /// <summary>Runs frames until the condition holds or the time is up; false when it never held.</summary>
    internal static bool RunUntil(Func<bool> condition, int milliseconds = 3000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                return false;
            UnityEngine.Frames.Run();
            Thread.Sleep(15);
        }
        return true;
    }

    /// <summary>What the plugins log while <paramref name="action"/> runs.</summary>
    internal static string Log(Action action)
    {
        var before = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); }
        finally { Console.SetOut(before); }
        return writer.ToString();
    }

    private static System.Collections.Concurrent.ConcurrentQueue<Action> MainThreadQueue =>
        (System.Collections.Concurrent.ConcurrentQueue<Action>)Field(typeof(MainThread), "Queue").GetValue(null)!;

    private static FieldInfo Field(Type type, string name) => type.GetField(name, Hidden)!;

    private static void Set(Type type, string name, object value) => Field(type, name).SetValue(null, value);

    private static void Clear(Type type, string name) =>
        Field(type, name).FieldType.GetMethod("Clear")!.Invoke(Field(type, name).GetValue(null), null);
}
