// Stand-in for BepInEx's loader namespace (BepInEx.Bootstrap), for running ModOptions outside the game.
namespace BepInEx.Bootstrap;

/// <summary>
/// src/ imports this namespace but uses none of it (the loader here is IL2CPPChainloader). A
/// namespace only exists for another assembly when it holds a type, hence this one.
/// </summary>
internal static class NamespaceMarker
{
}
