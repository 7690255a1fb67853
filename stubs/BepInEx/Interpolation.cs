// Stand-in for BepInEx's interpolated log messages (BepInEx.Core.Logging.Interpolation), for running ModOptions outside the game.
namespace BepInEx.Core.Logging.Interpolation;

/// <summary>
/// src/ imports this namespace for BepInEx's interpolated-string log handlers; here
/// ManualLogSource takes the finished string. A namespace only exists for another assembly
/// when it holds a type, hence this one.
/// </summary>
internal static class NamespaceMarker
{
}
