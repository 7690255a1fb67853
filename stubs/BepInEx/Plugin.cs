// Stand-in for BepInEx's plugin attributes, plugin records and paths (namespace BepInEx), for running ModOptions outside the game.
namespace BepInEx;

/// <summary>Marks a plugin class the chainloader loads.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        // Null when the text is not a plain dotted version.
        this.Version = System.Version.TryParse(Version, out var version) ? version : null;
    }

    public string GUID { get; }

    public string Name { get; }

    public Version Version { get; }
}

/// <summary>A plugin that must load first; a soft one only when it is there at all.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }

    public string DependencyGUID { get; }

    public DependencyFlags Flags { get; }
}

/// <summary>The game process a plugin is meant for. Outside the game every process is accepted.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInProcess : Attribute
{
    public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

    public string ProcessName { get; }
}

/// <summary>The chainloader's record of a loaded plugin.</summary>
public sealed class PluginInfo
{
    internal PluginInfo(BepInPlugin metadata, Unity.IL2CPP.BasePlugin instance)
    {
        Metadata = metadata;
        Instance = instance;
    }

    public BepInPlugin Metadata { get; }

    /// <summary>Stub-only: the plugin object.</summary>
    public Unity.IL2CPP.BasePlugin Instance { get; }
}

/// <summary>BepInEx's folders, under a root the host picks.</summary>
public static class Paths
{
    public static string BepInExRootPath { get; private set; }

    public static string ConfigPath { get; private set; }

    public static string CachePath { get; private set; }

    /// <summary>Stub-only: root/config and root/cache, created.</summary>
    public static void SetRoot(string root)
    {
        BepInExRootPath = Path.GetFullPath(root);
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        CachePath = Path.Combine(BepInExRootPath, "cache");
        Directory.CreateDirectory(ConfigPath);
        Directory.CreateDirectory(CachePath);
    }
}
