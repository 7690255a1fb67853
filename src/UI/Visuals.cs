namespace ModOptions.UI;

using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using CellMenu;

/// <summary>
/// Colours and one-item recolouring. Green and red for on and off, an accent blue
/// for actions and orange for headers.
/// </summary>
internal static class Visuals
{
    /// <summary>The lowest resting text alpha a recoloured item keeps.</summary>
    private const float MinimumTextAlpha = 0.85f;

    /// <summary>Put before the label of a setting only a restart applies.</summary>
    internal const string RestartMarker = "<color=red>[!]</color> ";

    /// <summary>The tooltip note for a setting only a restart applies.</summary>
    internal const string RestartNote = "Takes effect after restart.";

    /// <summary>The on and off green and red.</summary>
    internal static readonly Color On = new(0.1f, 0.9f, 0.2f);

    /// <summary>
    /// Red for off.
    /// </summary>
    internal static readonly Color Off = new(0.95f, 0.15f, 0.1f);

    /// <summary>Blue: neutral controls and in-page actions.</summary>
    internal static readonly Color Accent = new(0.1f, 0.75f, 1f);

    /// <summary>
    /// Orange: multiple-choice values and controls.
    /// </summary>
    internal static readonly Color Choice = new(1f, 0.5f, 0.05f);

    /// <summary>The same orange, for the mod's own section headers.</summary>
    internal static readonly Color Header = new(1f, 0.5f, 0.05f);

    /// <summary>
    /// A light grey for rows the player can only read.
    /// </summary>
    internal static readonly Color Muted = new(0.74f, 0.74f, 0.74f);

    /// <summary>
    /// A red for in-page validation notices.
    /// </summary>
    internal static readonly Color Warning = new(1f, 0.3f, 0.15f);

    /// <summary>
    /// Whether labels are shown in capitals, as the player configured.
    /// </summary>
    internal static bool Uppercase => Plugin.UppercaseLabels.Value;

    /// <summary>Wrap text in the given colour.</summary>
    internal static string Paint(string text, Color color) => $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>{text}</color>";

    /// <summary>
    /// Clear a label's case styles and set upper case when labels are configured in capitals.
    /// </summary>
    internal static void ApplyCaps(TextMeshPro text)
    {
        if (text == null)
        {
            return;
        }

        // All three case flags are cleared first, so turning capitals off also removes an
        // UpperCase set earlier.
        var style = text.fontStyle & ~(FontStyles.LowerCase | FontStyles.UpperCase | FontStyles.SmallCaps);
        text.fontStyle = Uppercase ? style | FontStyles.UpperCase : style;
    }

    /// <summary>
    /// Point one item's button press at the given action, creating its press event first when it has none.
    /// </summary>
    internal static void SetClick(CM_Item item, Action<int> onClick)
    {
        // The press event is created only when missing; an existing one is kept.
        item.m_onBtnPress ??= new();
        item.OnBtnPressCallback = onClick;
    }

    /// <summary>
    /// Recolour one item in its resting, hover-out and hover-in states: its own sprites and texts,
    /// keeping their alpha.
    /// </summary>
    internal static void SetItemColor(CM_Item item, Color color)
    {
        foreach (var sprite in item.GetComponentsInChildren<SpriteRenderer>(true))
        {
            // Only red, green and blue change; each sprite keeps its own alpha.
            sprite.color = new Color(color.r, color.g, color.b, sprite.color.a);
        }

        item.m_spriteColorOrg = color;
        // Hover-out and hover-over keep the item's own alphas, so hover feedback still shows.
        item.m_spriteColorOut = new Color(color.r, color.g, color.b, item.m_spriteAlphaOut);
        item.m_spriteColorOver = new Color(color.r, color.g, color.b, item.m_spriteAlphaOver);

        if (item.m_texts != null)
        {
            // Keep the resting text readable even when the game's hover-out alpha is low.
            var outAlpha = System.Math.Max(item.m_textAlphaOut, MinimumTextAlpha);

            // The three text colour lists are indexed by the m_texts count, so each must be at
            // least that long.
            for (var i = 0; i < item.m_texts.Count; i++)
            {
                item.m_textColorOrg[i] = color;
                item.m_textColorOut[i] = new Color(color.r, color.g, color.b, outAlpha);
                item.m_textColorOver[i] = new Color(color.r, color.g, color.b, item.m_textAlphaOver);
            }
        }

        // Applies the new resting colours at once instead of on the next hover.
        item.OnHoverOut();
    }
}
