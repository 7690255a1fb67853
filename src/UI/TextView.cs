using BepInEx.Configuration;
using CellMenu;
using UnityEngine;

namespace ModOptions.UI;

/// One line of text, edited in place by the game's own input field. Nothing is written until the edit ends—the
/// reader hands a finished string to the receiver and the config is set once.
internal sealed class TextView : RowView
{
    private readonly ConfigEntry<string> _entry;
    private readonly string _emptyText;
    private CM_SettingsInputField _field;
    private StringInputReceiver _receiver;

    /// <summary>
    /// emptyText is shown in place of the value while the stored string is empty.
    /// </summary>
    internal TextView(string label, string tooltip, bool needsRestart, ConfigEntry<string> entry, string emptyText)
        : base(label, tooltip, needsRestart)
    {
        _entry = entry;
        _emptyText = emptyText;
    }

    internal override ConfigEntryBase Entry => _entry;

    protected override void Build(CM_SettingsItem item)
    {
        var control = SpawnControl(item.m_textInputPrefab, item.m_inputAlign);
        _field = control.GetComponent<CM_SettingsInputField>();
        if (_field == null)
            throw new InvalidOperationException("The text input prefab has no CM_SettingsInputField.");

        // The row itself takes no clicks.
        IgnoreRowClicks(item);

        // The game's field fields below are set before the receiver so the reader opens under this
        // page with these limits: any characters, at most 260 of them.
        _field.m_root = Page.Host.transform;
        _field.m_fieldFormat = eInputFieldFormat.Any;
        _field.m_maxLen = TextRow.MaximumLength;
        _field.ParentCMItem = item.Cast<iCellMenuCursorItem>();
        _receiver = new StringInputReceiver(
            () => _entry.Value,
            text => _entry.Value = text.Trim().Trim('"')); // A path pasted with its quotes still works.
        _field.m_stringReceiver = _receiver.AsReceiver;

        // Show is the resync. After an edit starts, a save or a reset, the box goes back to the
        // stored value.
        TextCommit.Track(_field, Page.Host, Show);
    }

    internal override void Refresh()
    {
        if (_field == null || _field.m_readingActive)
            return; // Mid-edit: the typed draft stays on screen, never the stored value.
        Show();
    }

    /// The box is short and a long value runs off the side, so it shows the end rather than the start.
    private void Show()
    {
        if (_field != null)
            TextCommit.Show(_field, _entry.Value, _emptyText);
    }

    /// The page closed under the reader, so this shuts it down.
    internal override void OnHidden()
    {
        // A reader still open is closed through SetReadingActive(false), which the EndEdit patch
        // catches, so the draft is saved, not dropped.
        if (_field != null && _field.m_readingActive)
            _field.SetReadingActive(false);
    }
}
