using CellMenu;
using UnityEngine;

namespace ModOptions.UI;

/// One number picked on a slider: a track with a handle, drawn and scrolled by the game's own
/// CM_SettingScrollReceiver. The receiver only ever scrolls over a 0-1 line, so the control converts between
/// that fraction and the row's range, reading and writing through the row.
internal sealed class SliderView : RowView
{
    private readonly SliderRow _row;
    private SliderControl _control;

    internal SliderView(SliderRow row) : base(row.Label, row.Tooltip, row.NeedsRestart) => _row = row;

    internal override BepInEx.Configuration.ConfigEntryBase Entry => _row.Entry;

    protected override void Build(CM_SettingsItem item)
    {
        var control = SpawnControl(item.m_sliderInputPrefab, item.m_inputAlign);
        var slider = control.GetComponent<CM_SettingScrollReceiver>()
                     ?? throw new InvalidOperationException("The slider prefab has no CM_SettingScrollReceiver.");
        IgnoreRowClicks(item);
        // Page.IsOpen is passed as a function so it is asked each time labels sync, not once at
        // build.
        _control = new SliderControl(slider, _row, _row.Read, _row.Write, () => Page.IsOpen);
    }

    /// <summary>
    /// The receiver re-reads the value, and the label is marked for the next sync.
    /// </summary>
    internal override void Refresh() => _control?.Reset();

    /// <summary>
    /// A hidden slider leaves the waiting set, so no later sync writes to its label.
    /// </summary>
    internal override void OnHidden() => _control?.Forget();
}
