// Stand-in for TheArchive's core interfaces (TheArchive.Core), for running ModOptions outside the game.
using BepInEx.Logging;
using TheArchive.Core.Localization;

namespace TheArchive.Core;

/// <summary>What a mod hands TheArchive: it gets a logger and its localization, then runs Init.</summary>
public interface IArchiveModule
{
    ILocalizationService LocalizationService { get; set; }

    IArchiveLogger Logger { get; set; }

    void Init();
}

public interface IArchiveLogger
{
    void Info(string message);

    void Warning(string message);

    void Error(string message);
}

/// <summary>Writes through a BepInEx log source of the module's name.</summary>
internal sealed class ArchiveLogger : IArchiveLogger
{
    private readonly ManualLogSource _source;

    internal ArchiveLogger(string name) => _source = new ManualLogSource(name);

    public void Info(string message) => _source.LogInfo(message);

    public void Warning(string message) => _source.LogWarning(message);

    public void Error(string message) => _source.LogError(message);
}
