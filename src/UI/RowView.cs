namespace ModOptions.UI;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CellMenu;

/// <summary>One built line of a page: a game settings item and the native control set in it.</summary>
internal abstract class RowView
{
    /// <summary>
    /// The clickable size of a spawned control.
    /// </summary>
    private const float ControlWidth = 550f;

    /// <summary>
    /// Height of the clickable area.
    /// </summary>
    private const float ControlHeight = 50f;

    /// <summary>The offset of a spawned control's clickable area.</summary>
    private const float ControlOffsetX = 250f;

    /// <summary>
    /// The offset is the collider's centre: 550 by 50 at (250, -25) covers x from -25 to 525 and y
    /// from -50 to 0.
    /// </summary>
    private const float ControlOffsetY = -25f;

    protected RowView(string label, string tooltip, bool needsRestart = false)
    {
        // Only the shown label carries the restart marker; the tooltip header below uses the plain
        // label.
        Label = needsRestart ? Visuals.RestartMarker + label : label;

        TooltipHeader = label;
        // Without restart the tooltip is kept as given, even null; an empty one becomes the note
        // alone; one already mentioning a restart is kept; anything else, e.g. "Sets speed.", gets
        // a blank line and then the note.
        Tooltip = !needsRestart ? tooltip
            : string.IsNullOrEmpty(tooltip) ? Visuals.RestartNote
            : MentionsRestart(tooltip) ? tooltip
            : $"{tooltip}\n\n{Visuals.RestartNote}";
    }

    /// <summary>
    /// Case-insensitive, so "Applies After Restart" also counts.
    /// </summary>
    private static bool MentionsRestart(string text) =>
        text.Contains("after restart", StringComparison.OrdinalIgnoreCase)
        || text.Contains("after a restart", StringComparison.OrdinalIgnoreCase);

    /// <summary>The rows for one declaration; a type that fits none gives no row.</summary>
    internal static IEnumerable<RowView> For(SettingRow row, Action<SettingsPage> open)
    {
        // A declaration type not matched below yields no row at all.
        switch (row)
        {
            case HeaderRow header:
                yield return new HeaderView(header.Label);
                break;

            case LabelRow label:
                yield return new NoteView(label.Label, label.Tooltip);
                break;

            case ToggleRow toggle:
                yield return new ToggleView(toggle);
                break;

            case DropdownRow dropdown:
                yield return new DropdownView(dropdown);
                break;

            case SliderRow slider:
                yield return new SliderView(slider);
                break;

            case TextRow text:
                yield return new TextView(text.Label, text.Tooltip, text.NeedsRestart, text.Entry, text.EmptyText);
                break;

            // A file picker is a text field for the path plus a Browse... button beneath it.
            case FilePickerRow picker:
                yield return new TextView(picker.Label, picker.Tooltip, picker.NeedsRestart, picker.Entry, string.Empty);
                // An empty label leaves the Browse... button as its own unlabelled row under the
                // path field.
                yield return new ButtonView(string.Empty, "Browse...", picker.Browse, "Pick a file on your computer.");
                break;

            case ButtonRow button:
                yield return new ButtonView(button.Label, button.ButtonText, button.OnClick, button.Tooltip);
                break;

            case SubPageRow subPage:
                // The target page opens only when the button is pressed.
                yield return new ButtonView(subPage.Label, "Open >", () => open(subPage.Target), subPage.Tooltip);
                break;
        }
    }

    /// <summary>
    /// Includes the restart marker when the setting needs a restart.
    /// </summary>
    internal string Label { get; }
    /// <summary>When set, the row is only shown while this condition holds, and only the shown ones are laid out.</summary>
    internal Func<bool> ShowWhen { get; init; }

    /// <summary>Whether the row's condition is met now; by default always.</summary>
    internal bool IsVisible => ShowWhen?.Invoke() ?? true;

    /// <summary>
    /// The visibility the row was last laid out at in the scroll window. It changes only inside the layout.
    /// </summary>
    internal bool Shown { get; set; }

    /// <summary>Set when the row needs the page laid out again.</summary>
    internal bool LayoutStale { get; set; }

    /// <summary>
    /// Null before Create and after Discard.
    /// </summary>
    internal CM_SettingsItem Item { get; private set; }
    internal iScrollWindowContent Content { get; private set; }
    protected PageView Page { get; private set; }

    /// <summary>The setting the row edits, or none for a row with nothing of its own.</summary>
    internal virtual ConfigEntryBase Entry => null;

    /// <summary>Drop a row that failed to build.</summary>
    internal void Discard()
    {
        if (Item != null)
        {
            UnityEngine.Object.Destroy(Item.gameObject);
        }

        Item = null;
        Content = null;
    }

    /// <summary>Header shown above the tooltip, blank for a label row that restates it.</summary>
    protected string TooltipHeader { get; init; }

    private string Tooltip { get; }

    /// <summary>Spawn the item and let the subclass put its controls in it.</summary>
    internal void Create(PageView page)
    {
        Page = page;
        Item = page.CreateItem(Label);
        // A throw here is caught by the page, which discards this row.
        Content = Item.TryCast<iScrollWindowContent>() ?? throw new InvalidOperationException("The settings item is not scroll window content.");

        // Build comes before ApplyCase because the case pass works on the controls and fits that
        // Build creates.
        Build(Item);
        ApplyCase();
        // A row with an empty tooltip gets no tooltip info at all.
        if (!string.IsNullOrEmpty(Tooltip))
        {
            Item.TooltipInfo = new()
            {
                PositionType = TooltipPositionType.Mouse,
                TooltipHeader = TooltipHeader,
                TooltipText = Tooltip,
                UseTooptip = true
            };
        }

        Item.ForcePopupLayer();
    }

    protected abstract void Build(CM_SettingsItem item);

    /// <summary>
    /// The text the row's title is set to; rows may dress it.
    /// </summary>
    protected virtual string TitleText => Label;

    /// <summary>The letter case of the row's whole interface: label and control options.</summary>
    internal void ApplyCase()
    {
        var title = Item.m_title;
        if (title == null)
        {
            return;
        }

        // Clears all three case flags, as in Visuals.ApplyCaps, before optionally setting
        // UpperCase.
        var style = title.fontStyle & ~(FontStyles.LowerCase | FontStyles.UpperCase | FontStyles.SmallCaps);
        title.fontStyle = Visuals.Uppercase ? style | FontStyles.UpperCase : style;

        // Re-set on every call so dressed titles such as a header's bold tags survive a case
        // change.
        title.SetText(TitleText);
        ApplyControlCase();
    }

    protected virtual void ApplyControlCase()
    {
    }

    /// <summary>Push the current value into the controls.</summary>
    internal virtual void Refresh()
    {
    }

    /// <summary>Hook for rows to drop any in-progress edit when the page closes.</summary>
    internal virtual void OnHidden()
    {
    }

    /// <summary>Give the row item an empty press handler, so pressing the row itself does nothing.</summary>
    protected static void IgnoreRowClicks(CM_SettingsItem item)
    {
        Visuals.SetClick(item, _ => { });
    }

    /// <summary>
    /// Put a control prefab under the given parent at its local origin, leaving the prefab's
    /// local scale alone.
    /// </summary>
    protected static GameObject SpawnControl(GameObject prefab, Transform parent)
    {
        // false places the copy in the parent's local space instead of keeping the prefab's world
        // position.
        var spawned = UnityEngine.Object.Instantiate(prefab, parent, false);
        spawned.transform.localPosition = Vector3.zero;
        return spawned;
    }

    /// <summary>
    /// Spawn a plain button from the settings item's toggle prefab, with its collider sized
    /// and its text left-aligned.
    /// </summary>
    protected static (CM_Item item, TextMeshPro text) SpawnButton(CM_SettingsItem item)
    {
        // Built from the toggle prefab and placed at the item's input alignment point.
        var spawned = SpawnControl(item.m_toggleInputPrefab, item.m_inputAlign);

        // The prefab is a toggle button; its toggle component is replaced by a plain item.
        var inputComponent = spawned.GetComponent<CM_SettingsToggleButton>();
        if (inputComponent != null)
        {
            UnityEngine.Object.Destroy(inputComponent);
        }

        // The plain CM_Item takes over the press handling the toggle component had.
        var button = spawned.AddComponent<CM_Item>();
        SizeCollider(spawned);

        var text = spawned.GetComponentInChildren<TextMeshPro>(true);
        if (text != null)
        {
            text.alignment = TextAlignmentOptions.MidlineLeft;
        }

        // Setup gives the game's button behaviour and replaces the prefab's unformatted
        // placeholders before the caller sets its own text.
        button.Setup();

        return (button, text);
    }

    /// <summary>Resize the control's clickable collider.</summary>
    protected static void SizeCollider(GameObject control)
    {
        var collider = control.GetComponent<BoxCollider2D>();
        if (collider != null)
        {
            collider.size = new(ControlWidth, ControlHeight);
            collider.offset = new(ControlOffsetX, ControlOffsetY);
        }
    }
}

/// <summary>A section title in the mod's own orange: no background and no control, its text bold and a little taller than a label row.</summary>
internal sealed class HeaderView : RowView
{
    private const float HeightFactor = 1.5f;

    internal HeaderView(string label) : base(label, null)
    {
    }

    protected override void Build(CM_SettingsItem item)
    {
        // No background behind a header.
        if (item.m_background != null)
        {
            // Header rows have no background.
            item.m_background.enabled = false;
        }

        var collider = item.GetComponent<BoxCollider2D>();
        if (collider != null)
        {
            // A disabled collider leaves the header neither hoverable nor clickable.
            collider.enabled = false;
        }

        // A little taller than a plain label.
        var rect = item.transform.TryCast<RectTransform>();
        if (rect != null)
        {
            // With HeightFactor 1.5, a row 40 high becomes 60.
            rect.sizeDelta = new(rect.sizeDelta.x, rect.sizeDelta.y * HeightFactor);
        }

        var title = item.m_title;
        if (title == null)
        {
            return;
        }

        var rt = title.rectTransform;
        rt.anchorMin = Vector2.zero;
        // The title fills the full width and the bottom 60% of the row, set 10 units in from the
        // left.
        rt.anchorMax = new(1f, 0.6f);
        rt.offsetMin = new(10f, 0f);
        rt.offsetMax = Vector2.zero;
        title.alignment = TextAlignmentOptions.BottomLeft;

        // A larger maximum font size, on one line.
        title.fontSizeMax *= HeightFactor;
        title.enableWordWrapping = false;
        title.color = Visuals.Header;
    }

    // Headers always read bold.
    protected override string TitleText => $"<b>{Label}</b>";
}

/// <summary>An information line in a muted colour; a note with a tooltip can be hovered for its full text.</summary>
internal sealed class NoteView : RowView
{
    private readonly bool _hoverable;
    private LabelFit _fit;

    internal NoteView(string label, string tooltip = null) : base(label, tooltip, false)
    {
        _hoverable = !string.IsNullOrEmpty(tooltip);

        // The note is its own explanation: no tooltip heading above its text.
        TooltipHeader = string.Empty;
    }

    protected override void Build(CM_SettingsItem item)
    {
        // A note with a tooltip keeps its collider so hovering shows the text; pressing it does
        // nothing.
        if (_hoverable)
        {
            IgnoreRowClicks(item);
        }
        else
        {
            var collider = item.GetComponent<BoxCollider2D>();
            if (collider != null)
            {
                // Without a tooltip the note takes no hover or press at all.
                collider.enabled = false;
            }
        }

        var title = item.m_title;
        if (title != null)
        {
            title.color = Visuals.Muted;
            _fit = new(item, title);
        }
    }

    protected override void ApplyControlCase()
    {
        if (_fit is { } fit && fit.Apply(TitleText))
        {
            // When the fit reports a change, the page lays itself out again once after its case
            // pass.
            LayoutStale = true;
        }
    }
}

/// <summary>An on/off setting: a toggle button showing the current state in green or red, flipping it on press.</summary>
internal sealed class ToggleView : RowView
{
    private readonly ConfigEntry<bool> _entry;
    private CM_Item _button;
    private TextMeshPro _text;

    internal ToggleView(ToggleRow row) : base(row.Label, row.Tooltip, row.NeedsRestart)
    {
        _entry = row.Entry;
    }

    internal override ConfigEntryBase Entry => _entry;

    protected override void Build(CM_SettingsItem item)
    {
        (_button, _text) = SpawnButton(item);
        IgnoreRowClicks(item);
        Visuals.SetClick(_button, _ =>
        {
            // Writes straight to the config entry, then redraws only this row.
            _entry.Value = !_entry.Value;

            Refresh();
        });
    }

    protected override void ApplyControlCase() => Visuals.ApplyCaps(_text);

    internal override void Refresh()
    {
        // Null until Build has run.
        if (_button == null)
        {
            return;
        }

        var enabled = _entry.Value;
        var color = enabled ? Visuals.On : Visuals.Off;

        // A button without text still gets its colour.
        _text?.SetText(Visuals.Paint(enabled ? "On" : "Off", color));
        Visuals.SetItemColor(_button, color);
    }
}

/// <summary>A row with a single button that runs an action, then refreshes the page.</summary>
internal sealed class ButtonView : RowView
{
    private readonly string _buttonText;
    private readonly Action _onClick;

    internal ButtonView(string label, string buttonText, Action onClick, string tooltip = null) : base(label, tooltip)
    {
        _buttonText = buttonText;
        _onClick = onClick;
    }

    protected override void Build(CM_SettingsItem item)
    {
        var (button, text) = SpawnButton(item);
        IgnoreRowClicks(item);

        if (text != null)
        {
            text.SetText(_buttonText);
        }

        Visuals.SetItemColor(button, Visuals.Accent);
        Visuals.SetClick(button, _ =>
        {
            // A failing action is logged and the refresh below still runs.
            try { _onClick(); }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Button '{Label}' failed: {ex}");
            }

            // A button may change what another row shows, so refresh them all.
            Page.Refresh();
        });
    }
}
