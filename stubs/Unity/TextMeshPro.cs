// Stand-in for TextMesh Pro (TMPro.TextMeshPro) with a plain fixed-advance font, for running ModOptions outside the game.
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro;

[Flags]
public enum FontStyles
{
    Normal = 0,
    LowerCase = 8,
    UpperCase = 16,
    SmallCaps = 32,
}

public enum TextAlignmentOptions
{
    TopLeft,
    BottomLeft,
    MidlineLeft,
}

public enum TextOverflowModes
{
    Overflow,
    Ellipsis,
}

public class TMP_FontAsset : UnityEngine.Object
{
}

public class TMP_TextInfo
{
    public int lineCount;
}

/// Text measured with a plain font: every visible character is half the font size wide, a line is the
/// font size tall. Rich-text tags take no room; with wrapping on, words wrap at the rect's width.
public class TMP_Text : MonoBehaviour
{
    /// The share of the font size one character advances.
    private const float Advance = 0.5f;

    private static readonly Regex Tag = new("<[^>]*>");

    private string _text = string.Empty;

    public TMP_Text()
    {
    }

    public TMP_Text(IntPtr pointer) : base(pointer)
    {
    }

    public string text
    {
        get => _text;
        set => _text = value ?? string.Empty;
    }

    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public Color color { get; set; } = Color.white;
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; }
    public Vector4 margin { get; set; }
    public int firstVisibleCharacter { get; set; }
    public bool richText { get; set; } = true;
    public float characterSpacing { get; set; }
    public float wordSpacing { get; set; }
    public float lineSpacing { get; set; }
    public TMP_FontAsset font { get; set; }
    public bool isOrthographic { get; set; }

    public RectTransform rectTransform => (RectTransform)transform;

    /// The size of the text as laid out in the rect.
    public Bounds textBounds
    {
        get
        {
            var (size, _) = Measure(text, rectTransform.rect.width);
            return new Bounds(Vector3.zero, size);
        }
    }

    public TMP_TextInfo textInfo => new() { lineCount = Measure(text, rectTransform.rect.width).lines };

    public void SetText(string value) => text = value;

    /// Nothing to rebuild: textBounds and textInfo measure the text whenever they are read.
    public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
    {
    }

    /// The size the text needs on one unbounded line per paragraph.
    public Vector2 GetPreferredValues(string value) => Measure(value, float.PositiveInfinity).size;

    /// The size the text needs when wrapped at width.
    public Vector2 GetPreferredValues(string value, float width, float height) => Measure(value, width).size;

    private (Vector2 size, int lines) Measure(string value, float width)
    {
        var visible = richText ? Tag.Replace(value ?? string.Empty, string.Empty) : value ?? string.Empty;
        if (visible.Length == 0)
            return (Vector2.zero, 0);
        var advance = fontSize * Advance;
        var room = width - margin.x - margin.z;
        var perLine = enableWordWrapping && room < float.PositiveInfinity
            ? Math.Max(1, (int)Math.Floor(room / advance + 1e-4))
            : int.MaxValue;
        var lines = visible.Split('\n').SelectMany(paragraph => Wrap(paragraph, perLine)).ToList();
        return (new Vector2(lines.Max(line => line.Length) * advance, lines.Count * fontSize), lines.Count);
    }

    /// Whole words onto each line while they fit; a word longer than a line is broken.
    private static IEnumerable<string> Wrap(string paragraph, int perLine)
    {
        var line = string.Empty;
        foreach (var word in paragraph.Split(' '))
        {
            var joined = line.Length == 0 ? word : line + " " + word;
            if (joined.Length <= perLine)
            {
                line = joined;
                continue;
            }
            if (line.Length > 0)
                yield return line;
            line = word;
            for (; line.Length > perLine; line = line[perLine..])
                yield return line[..perLine];
        }
        yield return line;
    }
}

public class TextMeshPro : TMP_Text
{
    public TextMeshPro()
    {
    }

    public TextMeshPro(IntPtr pointer) : base(pointer)
    {
    }
}
