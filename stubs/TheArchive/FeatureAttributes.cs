// Stand-in for TheArchive's feature attributes (TheArchive.Core.Attributes.Feature), for running ModOptions outside the game.
namespace TheArchive.Core.Attributes.Feature;

/// <summary>The feature's settings are never written to TheArchive's own config files.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DoNotSaveToConfig : Attribute
{
}

/// <summary>The feature cannot be switched on or off while in a level.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DisallowInGameToggle : Attribute
{
}
