// Stand-in for TheArchive's feature member attributes (TheArchive.Core.Attributes.Feature.Members), for running ModOptions outside the game.
namespace TheArchive.Core.Attributes.Feature.Members;

/// <summary>Marks the static property TheArchive fills with the feature's settings object.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FeatureConfig : Attribute
{
}
