// Stand-in for GTFO's text and slider inputs (CellMenu.CM_SettingsInputField, CM_SettingScrollReceiver), for running ModOptions outside the game.
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace CellMenu;

/// A text box: a press opens reading, typed characters collect in m_currentValue, Enter hands them to the receiver.
public class CM_SettingsInputField : CM_Item
{
    public TextMeshPro m_text;
    public string m_currentValue = string.Empty;
    public string m_lastValue = string.Empty;
    public bool m_readingActive;
    public Transform m_root;
    public eInputFieldFormat m_fieldFormat;
    public int m_maxLen = 32;
    public iCellMenuCursorItem ParentCMItem;
    public iStringInputReceiver m_stringReceiver;
    public eCellSettingID m_setting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnBtnPress()
    {
        base.OnBtnPress();
        if (!m_readingActive)
            SetReadingActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReadingActive(bool active) => m_readingActive = active;

    /// Hands the text to the receiver and shows what it kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewValue(string value)
    {
        if (m_stringReceiver != null)
            value = m_stringReceiver.SetStringValue(m_setting, value);
        Show(value);
    }

    /// Shows the receiver's value again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetValue()
    {
        if (m_stringReceiver != null)
            Show(m_stringReceiver.GetStringValue(m_setting));
    }

    /// A press that did not land on this field closes its reading, keeping the typed text unsaved.
    public void OnBtnPressAnywhere(iCellMenuInputHandler inputHandler,
        Il2CppSystem.Collections.Generic.List<iCellMenuCursorItem> hoverItems)
    {
        if (m_readingActive && (hoverItems == null || !hoverItems.Contains(Cast<iCellMenuCursorItem>())))
            SetReadingActive(false);
    }

    /// Stub-only: keys typed while reading.
    public void Type(string text)
    {
        if (!m_readingActive)
            return;
        // Alpha takes letters only; the other keys are ignored.
        if (m_fieldFormat == eInputFieldFormat.Alpha)
            text = string.Concat(text.Where(char.IsLetter));
        m_currentValue = (m_currentValue ?? string.Empty) + text;
        if (m_currentValue.Length > m_maxLen)
            m_currentValue = m_currentValue[..m_maxLen];
        m_text.SetText(m_currentValue);
    }

    /// Stub-only: the Enter key.
    public void Enter()
    {
        if (!m_readingActive)
            return;
        SetNewValue(m_currentValue);
        SetReadingActive(false);
    }

    private void Show(string value)
    {
        m_currentValue = m_lastValue = value ?? string.Empty;
        m_text.SetText(m_currentValue);
    }
}

/// A slider: the handle moves over m_handleLocalXPosMinMax, its 0-1 position goes to the receiver.
public class CM_SettingScrollReceiver : MonoBehaviour
{
    public eSettingInputType m_inputType;
    public eDisplayFloatValueAs m_displayAs;
    public iFloatInputReceiver m_floatReceiver;
    public float m_scrollRange;
    public Vector2 m_handleLocalXPosMinMax = new(0f, 300f);
    public Transform m_handle;
    public eCellSettingID m_setting;

    /// Stub-only: the handle dragged to a 0-1 position.
    public void Drag(float position)
    {
        if (m_floatReceiver != null)
            Show(m_floatReceiver.SetFloatValue(m_setting, Mathf.Clamp01(position)));
    }

    /// Reads the receiver's value and shows it.
    public void ResetValue()
    {
        if (m_floatReceiver != null)
            Show(m_floatReceiver.GetFloatValue(m_setting));
    }

    /// Places the handle and writes the value the game's way, e.g. Float3 gives "0.540".
    private void Show(float value)
    {
        if (m_handle != null)
            m_handle.localPosition = new Vector3(m_handleLocalXPosMinMax.x + (value * (m_handleLocalXPosMinMax.y - m_handleLocalXPosMinMax.x)), 0f, 0f);
        var text = m_displayAs switch
        {
            eDisplayFloatValueAs.Int => value.ToString("0", CultureInfo.InvariantCulture),
            eDisplayFloatValueAs.Float1 => value.ToString("0.0", CultureInfo.InvariantCulture),
            eDisplayFloatValueAs.Float2 => value.ToString("0.00", CultureInfo.InvariantCulture),
            eDisplayFloatValueAs.Percent => (value * 100f).ToString("0", CultureInfo.InvariantCulture) + "%",
            _ => value.ToString("0.000", CultureInfo.InvariantCulture),
        };
        GetComponentInChildren<TextMeshPro>(true)?.SetText(text);
    }
}
