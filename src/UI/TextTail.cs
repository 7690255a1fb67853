using TMPro;
using UnityEngine;

namespace ModOptions.UI;

/// Measures how much of a value fits a text box when only its end is shown. Widths come from a hidden ruler
/// set up like the box.
internal static class TextTail
{
    private const string Dots = "...";
    /// <summary>
    /// Width held back on top of the box's margins.
    /// </summary>
    private const float Padding = 2f;

    /// Kept out of sight and used for measuring only.
    private static TextMeshPro _ruler;

    /// The value with its start cut to fit the box and marked with dots; the whole value when it fits.
    internal static string Fit(TextMeshPro box, string text)
    {
        var skip = Cut(box, text, Dots);
        // The dots are part of the measured text. For a 30-character value with a skip of 12, the
        // result is "..." plus the last 18 characters.
        return skip == 0 ? text : Dots + text[skip..];
    }

    /// How many characters at the front must be hidden for the rest to fit the box.
    internal static int Skip(TextMeshPro box, string text) => Cut(box, text, string.Empty);

    private static int Cut(TextMeshPro box, string text, string prefix)
    {
        // Values under two characters are never cut.
        if (text.Length < 2)
            return 0;

        try
        {
            var margin = box.margin;
            var room = box.rectTransform.rect.width - margin.x - margin.z - Padding;
            // A box with no width, for instance one not laid out yet, shows its value uncut.
            if (room <= 0f)
                return 0;

            Prepare(box);
            if (Width(text) <= room)
                return 0;

            // The fewest characters dropped from the front that leave the rest fitting.
            var low = 1;
            var high = text.Length;
            while (low < high)
            {
                var middle = (low + high) / 2;
                if (Width(prefix + text[middle..]) <= room)
                    high = middle;
                else
                    low = middle + 1;
            }

            // Never start inside a surrogate pair.
            if (low < text.Length && char.IsLowSurrogate(text[low]))
                low++;
            return low;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug($"Could not measure a text field's value: {ex.Message}");
            // If measuring fails, nothing is cut.
            return 0;
        }
    }

    private static void Prepare(TextMeshPro box)
    {
        if (_ruler == null)
        {
            var holder = new GameObject("ModOptions.TextTailRuler");
            // Hidden, never saved and kept across scene loads, so one ruler serves every box.
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _ruler = holder.AddComponent<TextMeshPro>();
            _ruler.enableAutoSizing = false;
            _ruler.enableWordWrapping = false;
            _ruler.overflowMode = TextOverflowModes.Overflow;
            var renderer = holder.GetComponent<MeshRenderer>();
            if (renderer is not null)
                renderer.enabled = false;
        }

        // Set up like the box on every call, since boxes may differ.
        _ruler.font = box.font;
        _ruler.isOrthographic = box.isOrthographic;
        // An auto-sized box is measured at its smallest size.
        _ruler.fontSize = box.enableAutoSizing ? box.fontSizeMin : box.fontSize;
        _ruler.fontStyle = box.fontStyle;
        _ruler.richText = box.richText;
        _ruler.characterSpacing = box.characterSpacing;
        _ruler.wordSpacing = box.wordSpacing;
    }

    private static float Width(string text)
    {
        _ruler.SetText(text);
        // The mesh is rebuilt so textBounds reflect this text. The larger of the two widths is
        // taken.
        _ruler.ForceMeshUpdate(true, false);
        return Mathf.Max(_ruler.GetPreferredValues(text).x, _ruler.textBounds.size.x);
    }
}
