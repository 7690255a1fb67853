// Stand-in for TheArchive's helpers (TheArchive.Utilities), for running ModOptions outside the game.
using System.Runtime.CompilerServices;
using System.Text.Json;
using CellMenu;
using TheArchive.Core.FeaturesAPI;
using UnityEngine;

namespace TheArchive.Utilities;

public static class SharedUtils
{
    /// <summary>Recolours an item at rest and on hover, keeping its alphas, and shows it at rest.</summary>
    public static void ChangeColorCMItem(this CM_Item item, Color color)
    {
        item.m_spriteColorOrg = color;
        item.m_spriteColorOut = new Color(color.r, color.g, color.b, item.m_spriteAlphaOut);
        item.m_spriteColorOver = new Color(color.r, color.g, color.b, item.m_spriteAlphaOver);
        for (var i = 0; item.m_texts != null && i < item.m_texts.Count; i++)
        {
            item.m_textColorOrg[i] = color;
            item.m_textColorOut[i] = new Color(color.r, color.g, color.b, item.m_textAlphaOut);
            item.m_textColorOver[i] = new Color(color.r, color.g, color.b, item.m_textAlphaOver);
        }

        item.OnHoverOut();
    }
}

public static class LocalFiles
{
    /// <summary>
    /// Writes the feature's name and description to Localization/&lt;type&gt;_Localization.json beside its
    /// assembly, for translators, and returns that text; an assembly without a file gets nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string LoadFeatureLocalizationText(Feature feature)
    {
        var location = feature.GetType().Assembly.Location;
        if (string.IsNullOrEmpty(location))
        {
            ArchiveMod.Logger.Warning($"Feature '{feature.GetType().Name}' has no assembly file; its localization is left empty.");
            return string.Empty;
        }

        var folder = Path.Combine(Path.GetDirectoryName(location)!, "Localization");
        Directory.CreateDirectory(folder);
        var text = JsonSerializer.Serialize(new Dictionary<string, string> { ["Name"] = feature.Name, ["Description"] = feature.Description });
        File.WriteAllText(Path.Combine(folder, feature.GetType().Name + "_Localization.json"), text);
        return text;
    }
}
