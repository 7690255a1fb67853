// Stand-in for TheArchive's localization (TheArchive.Core.Localization), for running ModOptions outside the game.
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;

namespace TheArchive.Core.Localization;

public enum Language
{
    English,
    German,
    French,
    Russian,
    Chinese,
}

public interface ILocalizationService
{
    /// <summary>The folder the module's localization files are read from.</summary>
    string Folder { get; }
}

/// <summary>A module's localization, kept in a Localization folder beside its assembly.</summary>
public sealed class ModuleLocalizationService : ILocalizationService
{
    private readonly Assembly _assembly;

    internal ModuleLocalizationService(Assembly assembly) => _assembly = assembly;

    public string Folder { get; private set; }

    /// <summary>An assembly without a file (a dynamic one) falls back to the config folder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        var location = _assembly.Location;
        Folder = string.IsNullOrEmpty(location)
            ? Path.Combine(Paths.ConfigPath, "Localization")
            : Path.Combine(Path.GetDirectoryName(location)!, "Localization");
    }
}

/// <summary>TheArchive's own texts and the language the menu is shown in.</summary>
public static class LocalizationCoreService
{
    private static readonly Dictionary<uint, string> English = new()
    {
        [6] = "On",
        [7] = "Off",
    };

    public static Language CurrentLanguage { get; internal set; }

    public static string Get(uint id, string fallback) => English.TryGetValue(id, out var text) ? text : fallback;
}
