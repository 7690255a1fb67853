using BepInEx.Core.Logging.Interpolation;
using CellMenu;
using UnityEngine;

namespace ModOptions.UI;

/// A cursor slider over any number range. The receiver owns holding, repeating and its own clamping to the 0-1
/// line it draws over; this scales from the row's range on the way in and back to it on the way out.
internal sealed class SliderControl
{
    /// Sliders whose value moved and whose label may still show the old one.
    private static readonly HashSet<SliderControl> Stale = new();

    private readonly CM_SettingScrollReceiver _slider;
    private readonly SliderRow _row;
    private readonly Func<float> _read;
    private readonly Func<bool> _isShown;
    private readonly TMPro.TextMeshPro _label;
    private readonly FloatInputReceiver _receiver;

    internal SliderControl(CM_SettingScrollReceiver slider, SliderRow row, Func<float> read, Action<float> write,
        Func<bool> isShown)
    {
        _slider = slider;
        _row = row;
        _read = read;
        _isShown = isShown;

        var span = row.Maximum - row.Minimum;
        // Example with a range of 10 to 30, so span is 20: a stored 15 puts the handle at 0.25,
        // and 0.25 writes back 15.
        _receiver = new FloatInputReceiver(
            // Where the handle sits on the receiver's own 0-1 line.
            () => Math.Clamp((read() - row.Minimum) / span, 0f, 1f),
            relative =>
            {
                // Back on the row's own scale, and never past either end.
                write(row.Minimum + (Math.Clamp(relative, 0f, 1f) * span));
                // The label is not set here. Repeated writes before the next sync add one set
                // entry and give one label update.
                Stale.Add(this);
            });

        slider.m_inputType = eSettingInputType.Slider;
        slider.m_displayAs = eDisplayFloatValueAs.Float3;
        slider.m_floatReceiver = _receiver.AsReceiver;
        // The scroll range is the handle's travel in local x, from its minimum to its maximum
        // position.
        slider.m_scrollRange = slider.m_handleLocalXPosMinMax.y - slider.m_handleLocalXPosMinMax.x;

        // The text that shows the value.
        _label = slider.GetComponentInChildren<TMPro.TextMeshPro>(true);
        if (_label == null)
            Plugin.Log.LogWarning($"Slider '{row.Label}': no value label found; the game's own number will show.");
    }

    internal void Reset()
    {
        if (_slider == null)
            return;
        _slider.ResetValue();
        // Marked so the label catches up on the next sync.
        Stale.Add(this);
    }

    internal void Forget() => Stale.Remove(this);

    /// Brings the label of every slider that moved up to date.
    internal static void SyncStaleLabels()
    {
        if (Stale.Count == 0)
            return;

        foreach (var control in Stale)
        {
            try
            {
                // Labels on a closed page are left alone, but the entry still leaves the set
                // below.
                if (control._label != null && control._isShown())
                    control._label.SetText(control._row.Format(control._read()));
            }
            catch (Exception ex)
            {
                // The value itself is already saved; a label must not take the frame down.
                Plugin.Log.LogDebug($"Slider label '{control._row.Label}' failed: {ex.Message}");
            }
        }
        // Cleared after the loop, since removing while enumerating throws. Every entry goes,
        // including those that failed or were hidden.
        Stale.Clear();
    }

    /// Drops anything still waiting.
    internal static void ForgetAll() => Stale.Clear();
}
