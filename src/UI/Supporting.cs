using System;
using System.Collections.Generic;
using CellMenu;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;

namespace ModOptions.UI;

/// <summary>Reports the enable/disable of the object it is attached to to dynamic rows.</summary>
internal sealed class LifecycleHook : MonoBehaviour
{
    public LifecycleHook(IntPtr pointer) : base(pointer)
    {
    }

    internal event Action? Enabled;

    internal event Action? Disabled;

    private void OnEnable() => Enabled?.Invoke();

    private void OnDisable() => Disabled?.Invoke();
}

/// <summary>
/// Il2Cpp-injected object registered with iStringInputReceiver. The IntPtr constructor lets
/// Il2CppInterop wrap an existing instance. The other one allocates a new Il2Cpp object.
/// </summary>
internal sealed class StringInputReceiver : Il2CppSystem.Object
{
    private readonly Func<string> _get;
    private readonly Action<string> _set;

    public StringInputReceiver(IntPtr pointer) : base(pointer)
    {
    }

    internal StringInputReceiver(Func<string> get, Action<string> set)
        : base(ClassInjector.DerivedConstructorPointer<StringInputReceiver>())
    {
        ClassInjector.DerivedConstructorBody(this);
        _get = get;
        _set = set;
    }

    /// <summary>
    /// Same native object, seen through the interface type the game's input fields expect.
    /// </summary>
    internal iStringInputReceiver AsReceiver => new(Pointer);

    /// <summary>
    /// The setting id is ignored. Each receiver serves exactly one setting through its own
    /// delegates.
    /// </summary>
    public string GetStringValue(eCellSettingID setting) => _get();

    public string SetStringValue(eCellSettingID setting, string value)
    {
        _set(value);
        // Returns the value read back, so the field shows what the setter kept, not necessarily
        // what was typed.
        return _get();
    }
}

internal sealed class FloatInputReceiver : Il2CppSystem.Object
{
    private readonly Func<float> _get;
    private readonly Action<float> _set;

    public FloatInputReceiver(IntPtr pointer) : base(pointer)
    {
    }

    internal FloatInputReceiver(Func<float> get, Action<float> set)
        : base(ClassInjector.DerivedConstructorPointer<FloatInputReceiver>())
    {
        ClassInjector.DerivedConstructorBody(this);
        _get = get;
        _set = set;
    }

    internal iFloatInputReceiver AsReceiver => new(Pointer);

    public float GetFloatValue(eCellSettingID setting) => _get();

    public float SetFloatValue(eCellSettingID setting, float value)
    {
        _set(value);
        // Same as the string receiver: the field shows the stored value after the set.
        return _get();
    }
}

/// <summary>
/// Commits a part-typed entry when the mouse is clicked anywhere inside the menu.
/// </summary>
internal sealed class ClickAwayListener : Il2CppSystem.Object
{
    public ClickAwayListener(IntPtr pointer) : base(pointer)
    {
    }

    internal ClickAwayListener()
        : base(ClassInjector.DerivedConstructorPointer<ClickAwayListener>())
    {
        ClassInjector.DerivedConstructorBody(this);
    }

    internal iCellMenuCursorInputAnywhereItem AsListener => new(Pointer);

    public void OnBtnPressAnywhere(iCellMenuInputHandler inputHandler, Il2CppSystem.Collections.Generic.List<iCellMenuCursorItem> hoverItems)
    {
        TextCommit.OnClickAnywhere(inputHandler, hoverItems);
    }
}

/// <summary>
/// Acknowledges the game's menu popups and reports when one is shown or hidden.
/// </summary>
internal sealed class PopupController : Il2CppSystem.Object
{
    private readonly Action<bool> _setVisible;

    public PopupController(IntPtr pointer) : base(pointer)
    {
    }

    internal PopupController(Action<bool> setVisible)
        : base(ClassInjector.DerivedConstructorPointer<PopupController>())
    {
        ClassInjector.DerivedConstructorBody(this);
        _setVisible = setVisible;
    }

    internal iCellMenuPopupController AsController => new(Pointer);

    public void SetPopupVisible(bool visible) => _setVisible(visible);
}

/// <summary>
/// Makes a label that wraps onto a second line fit: the row grows downwards, the lines are placed at
/// its top, and the art that was sized to one row is stretched and moved with it.
/// </summary>
/// <remarks>
/// Text is measured with a hidden copy of the label rather than the live one.
/// </remarks>
internal sealed class LabelFit
{
    /// <summary>The width the title is given while measuring and wrapping.</summary>
    private const float TitleWidth = 970f;

    /// <summary>
    /// Measurement space for text, which only reports a preferred height for what fits in a finite
    /// width. The label's own row is never that tall, it grows to fit the measured amount.
    /// </summary>
    private const float UnlimitedHeight = 10000f;

    /// <summary>Air kept around the wrapped lines so descenders do not touch the row above and below.</summary>
    private const float VerticalPadding = 8f;

    private static TextMeshPro? _ruler;

    private readonly CM_SettingsItem _item;
    private readonly TextMeshPro _title;
    private readonly RectTransform? _row;
    private readonly TextAlignmentOptions _alignment;

    private readonly bool _autoSize;
    private readonly float _smallestFontSize;
    private readonly float _rowHeight;
    private readonly float _titleHeight;

    private readonly Vector2 _anchorMin;
    private readonly Vector2 _anchorMax;
    private readonly Vector2 _pivot;
    private readonly Vector2 _anchoredPosition;

    /// <summary>The title's left edge in the row's own space.</summary>
    private readonly float _titleLeftInRow;

    private readonly Vector2 _backgroundSize;
    private readonly Vector3 _backgroundPosition;
    private readonly float _backgroundBelowTop;

    private readonly BoxCollider2D? _collider;
    private readonly Vector2 _colliderSize;
    private readonly Vector2 _colliderOffset;

    private float _extra;

    /// <summary>
    /// Captures the original layout so Resize can restore it exactly when the text fits on one line
    /// again. After that it turns wrapping on and fixes the title width.
    /// </summary>
    internal LabelFit(CM_SettingsItem item, TextMeshPro title)
    {
        _item = item;
        _title = title;
        _row = item.transform.TryCast<RectTransform>();
        _alignment = title.alignment;

        _autoSize = title.enableAutoSizing;
        // With auto-size on, text is measured at the minimum size, the size at which it wraps
        // least. The row only grows when even that does not fit.
        _smallestFontSize = _autoSize ? title.fontSizeMin : title.fontSize;

        var rect = title.rectTransform;
        _titleHeight = rect.sizeDelta.y;
        _anchorMin = rect.anchorMin;
        _anchorMax = rect.anchorMax;
        _pivot = rect.pivot;
        _anchoredPosition = rect.anchoredPosition;
        _rowHeight = _row?.sizeDelta.y ?? 0f;

        if (_row != null)
        {
            // The left edge is stored in the row's space once, so PlaceAtRowTop can place the
            // label whatever the anchors were.
            _titleLeftInRow = _row.InverseTransformPoint(rect.TransformPoint(new Vector3(rect.rect.xMin, 0f, 0f))).x;
        }

        title.enableWordWrapping = true;
        title.overflowMode = TextOverflowModes.Overflow;
        rect.sizeDelta = new Vector2(TitleWidth, _titleHeight);

        if (item.m_background != null)
        {
            _backgroundSize = item.m_background.size;
            _backgroundPosition = item.m_background.transform.localPosition;
            var art = item.m_background.sprite;
            if (art != null)
            {
                // Fraction of the sprite from its pivot up to its top. A pivot at 16 of 64 gives
                // 0.75. Moving down by extra * 0.75 while growing by extra keeps the top edge
                // where it was. Without a sprite it is 0 and nothing moves.
                _backgroundBelowTop = 1f - art.pivot.y / art.rect.height;
            }
        }

        _collider = item.GetComponent<BoxCollider2D>();
        if (_collider != null)
        {
            _colliderSize = _collider.size;
            _colliderOffset = _collider.offset;
        }
    }

    /// <summary>
    /// Sizes the row and the art for the text in it. Returns true when the layout changed, false when it
    /// stayed as it was or measuring failed.
    /// </summary>
    internal bool Apply(string text)
    {
        // Any measuring or layout error is logged and reported as no change.
        try
        {
            var (height, _) = Measure(text, _smallestFontSize);
            // Only text taller than the title box grows the row, and never shrinks it. For height 70,
            // row 60 and padding 8: ceil(70 + 16 - 60) = 26. Rounding up keeps repeat measurements
            // comparable.
            var extra = height > _titleHeight ? Mathf.Max(0f, Mathf.Ceil(height + 2f * VerticalPadding - _rowHeight)) : 0f;
            var rect = _title.rectTransform;

            // The same result as last time means nothing to redo, which avoids relayout every
            // call.
            if (Mathf.Approximately(extra, _extra))
            {
                return false;
            }

            _extra = extra;
            Resize(rect, extra);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Could not fit the label '{text}': {ex.Message}");
            return false;
        }
    }

    private void Resize(RectTransform rect, float extra)
    {
        var grown = extra > 0f;

        if (_row != null)
        {
            _row.sizeDelta = new Vector2(_row.sizeDelta.x, _rowHeight + extra);
        }

        // The art and its collider grow by the same amount and move down with the extra height.
        if (_item.m_background != null)
        {
            _item.m_background.size = new Vector2(_backgroundSize.x, _backgroundSize.y + extra);
            _item.m_background.transform.localPosition =
                _backgroundPosition + new Vector3(0f, -extra * _backgroundBelowTop, 0f);
        }

        if (_collider != null)
        {
            _collider.size = new Vector2(_colliderSize.x, _colliderSize.y + extra);
            // The size grows by extra and the centre moves down by extra/2, so the top stays put
            // and only the bottom extends.
            _collider.offset = new Vector2(_colliderOffset.x, _colliderOffset.y - extra / 2f);
        }

        // A wrapped label keeps the smallest size it was measured at instead of shrinking to one line.
        _title.enableAutoSizing = !grown && _autoSize;
        // Top-left so the wrapped lines start at the top of the grown row.
        _title.alignment = grown ? TextAlignmentOptions.TopLeft : _alignment;

        if (grown)
        {
            _title.fontSize = _smallestFontSize;
            PlaceAtRowTop(rect);
        }
        else
        {
            // A single-line label gets back exactly what the constructor captured.
            rect.anchorMin = _anchorMin;
            rect.anchorMax = _anchorMax;
            rect.pivot = _pivot;
            rect.sizeDelta = new Vector2(TitleWidth, _titleHeight);
            rect.anchoredPosition = _anchoredPosition;
        }
    }

    /// <summary>
    /// Anchors the label's own rectangle to the row's top edge and sizes it to the grown row.
    /// </summary>
    private void PlaceAtRowTop(RectTransform rect)
    {
        if (_row == null)
        {
            return;
        }

        var anchor = new Vector2(0f, 1f);
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = anchor;
        // Row height minus padding top and bottom. With row 60 and extra 26: 60 + 26 - 16 = 70,
        // the measured text height.
        rect.sizeDelta = new Vector2(TitleWidth, _rowHeight + _extra - 2f * VerticalPadding);

        // Built in world space from the row's top edge, so it holds whatever pivot or anchors the
        // row uses.
        var corner = _row.TransformPoint(new Vector3(_titleLeftInRow, _row.rect.yMax - VerticalPadding, 0f));
        rect.position = new Vector3(corner.x, corner.y, rect.position.z);
    }

    /// <summary>
    /// Wraps the text the way <see cref="_title"/> would and returns how tall it is and onto how many
    /// lines, measured on a hidden copy.
    /// </summary>
    private (float height, int lines) Measure(string text, float fontSize)
    {
        // One hidden ruler shared by every LabelFit, created on first use and kept across scene
        // loads.
        if (_ruler == null)
        {
            var host = new GameObject("ModOptions.TextRuler")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            UnityEngine.Object.DontDestroyOnLoad(host);
            _ruler = host.AddComponent<TextMeshPro>();
            _ruler.enableAutoSizing = false;
            _ruler.enableWordWrapping = true;
            _ruler.rectTransform.sizeDelta = new Vector2(TitleWidth, UnlimitedHeight);

            // Never drawn: it only measures.
            var renderer = host.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }

        // Every setting that affects wrapping is copied on each call, since rows may use different
        // fonts.
        _ruler.font = _title.font;
        _ruler.isOrthographic = _title.isOrthographic;
        _ruler.fontSize = fontSize;
        _ruler.fontStyle = _title.fontStyle;
        _ruler.characterSpacing = _title.characterSpacing;
        _ruler.wordSpacing = _title.wordSpacing;
        _ruler.lineSpacing = _title.lineSpacing;

        _ruler.SetText(text);
        // Forces layout now, so textBounds and lineCount describe this text and not the previous
        // one.
        _ruler.ForceMeshUpdate(true);

        // Takes the larger of preferred height and actual bounds, so neither measure alone can
        // undersize the row.
        return (Mathf.Max(_ruler.GetPreferredValues(text, TitleWidth, UnlimitedHeight).y, _ruler.textBounds.size.y),
                _ruler.textInfo.lineCount);
    }
}
