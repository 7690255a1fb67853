// Stand-in for BepInEx's log sources (BepInEx.Logging), for running ModOptions outside the game.
namespace BepInEx.Logging;

/// <summary>Writes each message to the console as it is logged, as <c>[Level  : Source] message</c>.</summary>
public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void LogFatal(object data) => Write("Fatal", data);

    public void LogError(object data) => Write("Error", data);

    public void LogWarning(object data) => Write("Warning", data);

    public void LogMessage(object data) => Write("Message", data);

    public void LogInfo(object data) => Write("Info", data);

    public void LogDebug(object data) => Write("Debug", data);

    private void Write(string level, object data) => Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
}
