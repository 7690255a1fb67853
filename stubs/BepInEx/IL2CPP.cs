// Stand-in for BepInEx's IL2CPP plugin base and loader (BepInEx.Unity.IL2CPP), for running ModOptions outside the game.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP;

/// <summary>A plugin: its Config and Log are made from its [BepInPlugin] when it is created.</summary>
public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin].");
        Log = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
    }

    public ManualLogSource Log { get; }

    /// <summary>&lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg</summary>
    public ConfigFile Config { get; }

    public abstract void Load();

    /// <summary>False: this plugin can't be unloaded.</summary>
    public virtual bool Unload() => false;

    /// <summary>A new GameObject named after T that survives scene loads, holding a new T.</summary>
    public T AddComponent<T>() where T : Component
    {
        var holder = new GameObject(typeof(T).FullName);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        return holder.AddComponent<T>();
    }
}

/// <summary>Loads plugins from assemblies the host hands over, as BepInEx does at game start.</summary>
public class IL2CPPChainloader
{
    private static readonly ManualLogSource Log = new("BepInEx");

    public static IL2CPPChainloader Instance { get; private set; } = new();

    /// <summary>Loaded plugins by GUID. A plugin is in it while its Load runs.</summary>
    public Dictionary<string, PluginInfo> Plugins { get; } = new();

    /// <summary>Raised by Finish, once every plugin has loaded.</summary>
    public event Action Finished;

    /// <summary>Stub-only: a new, empty Instance (tests start clean).</summary>
    public static void Reset() => Instance = new IL2CPPChainloader();

    /// <summary>
    /// Stub-only: creates and loads every non-abstract BasePlugin with [BepInPlugin], each after its
    /// dependencies. A missing soft dependency is ignored; a plugin with a missing hard dependency,
    /// a dependency cycle or a GUID already loaded is skipped, and a plugin whose constructor or
    /// Load throws is dropped; each with an error logged.
    /// </summary>
    public void Load(IEnumerable<Assembly> assemblies)
    {
        var pending = assemblies.SelectMany(assembly => assembly.GetTypes())
                                .Where(type => type.IsSubclassOf(typeof(BasePlugin)) && !type.IsAbstract)
                                .Select(type => (Type: type, Metadata: type.GetCustomAttribute<BepInPlugin>(),
                                                 Dependencies: type.GetCustomAttributes<BepInDependency>().ToList()))
                                .Where(plugin => plugin.Metadata != null)
                                .ToList();
        while (true)
        {
            // The first plugin each of whose dependencies is loaded, or soft and not coming.
            var index = pending.FindIndex(plugin => plugin.Dependencies.All(dependency =>
                Plugins.ContainsKey(dependency.DependencyGUID) ||
                dependency.Flags.HasFlag(BepInDependency.DependencyFlags.SoftDependency) &&
                !pending.Any(other => other.Metadata.GUID == dependency.DependencyGUID)));
            if (index < 0)
                break;
            var (type, metadata, _) = pending[index];
            pending.RemoveAt(index);
            if (Plugins.ContainsKey(metadata.GUID))
            {
                Log.LogError($"Skipping {metadata.Name}: a plugin with GUID {metadata.GUID} is already loaded.");
                continue;
            }
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            try
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type, nonPublic: true);
                Plugins[metadata.GUID] = new PluginInfo(metadata, plugin);
                plugin.Load();
            }
            catch (Exception error)
            {
                Plugins.Remove(metadata.GUID);
                Log.LogError($"Error loading [{metadata.Name}]: {(error as TargetInvocationException)?.InnerException ?? error}");
            }
        }
        foreach (var (_, metadata, dependencies) in pending)
            Log.LogError($"Could not load [{metadata.Name}]: a dependency is missing or circular " +
                         $"({string.Join(", ", dependencies.Select(dependency => dependency.DependencyGUID))}).");
    }

    /// <summary>Stub-only: raises Finished.</summary>
    public void Finish() => Finished?.Invoke();
}
