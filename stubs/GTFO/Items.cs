// Stand-in for GTFO's menu items and windows (CellMenu.CM_Item, CM_SettingsItem, CM_ScrollWindow, ...), for running ModOptions outside the game.
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace CellMenu;

/// A laid-out menu object.
public class RectTransformComp : MonoBehaviour
{
    /// Gives the object its menu behaviour.
    public virtual void Setup()
    {
    }

    public void SetScaleFactor(float scale) => transform.localScale = new Vector3(scale, scale, 1f);

    /// Draws it above popups; nothing is drawn here.
    public void ForcePopupLayer()
    {
    }
}

/// A pressable menu item: its texts, its hover colours and what a press runs.
[Il2CppImplements(typeof(iCellMenuCursorItem), typeof(iScrollWindowContent))]
public class CM_Item : RectTransformComp
{
    public int m_ID;
    public UnityEvent m_onBtnPress;
    public Action<int> OnBtnPressCallback;

    public Il2CppSystem.Collections.Generic.List<TextMeshPro> m_texts;
    public Color[] m_textColorOrg;
    public Color[] m_textColorOut;
    public Color[] m_textColorOver;
    public float m_textAlphaOut = 0.6f;
    public float m_textAlphaOver = 1f;
    public Color m_spriteColorOrg = Color.white;
    public Color m_spriteColorOut = Color.white;
    public Color m_spriteColorOver = Color.white;
    public float m_spriteAlphaOut = 0.5f;
    public float m_spriteAlphaOver = 1f;

    /// Collects the item's texts, each with its own colours.
    public override void Setup()
    {
        m_texts = new();
        foreach (var text in GetComponentsInChildren<TextMeshPro>(true))
            m_texts.Add(text);
        m_textColorOrg = new Color[m_texts.Count];
        m_textColorOut = new Color[m_texts.Count];
        m_textColorOver = new Color[m_texts.Count];
    }

    public virtual void OnBtnPress()
    {
        m_onBtnPress?.Invoke();
        OnBtnPressCallback?.Invoke(m_ID);
    }

    /// Sets every live text of the item; before Setup, its first text.
    public void SetText(string text)
    {
        if (m_texts == null)
        {
            GetComponentInChildren<TextMeshPro>(true)?.SetText(text);
            return;
        }

        foreach (var t in m_texts)
            if (t != null)
                t.SetText(text);
    }

    /// The resting look: hover-out colours on its sprites and texts.
    public void OnHoverOut()
    {
        foreach (var sprite in GetComponentsInChildren<SpriteRenderer>(true))
            sprite.color = m_spriteColorOut;
        for (var i = 0; m_texts != null && i < m_texts.Count; i++)
            if (m_texts[i] != null)
                m_texts[i].color = m_textColorOut[i];
    }
}

/// What a row shows when hovered.
public class TooltipInfo
{
    public TooltipPositionType PositionType;
    public string TooltipHeader;
    public string TooltipText;
    public bool UseTooptip;
}

/// One row of a settings window: a title on a background, with its input placed at m_inputAlign.
public class CM_SettingsItem : CM_Item
{
    public TextMeshPro m_title;
    public SpriteRenderer m_background;
    public Transform m_inputAlign;
    public GameObject m_toggleInputPrefab;
    public GameObject m_sliderInputPrefab;
    public GameObject m_textInputPrefab;
    public GameObject m_enumDropdownInputPrefab;
    public Transform TextMeshRoot;
    public TooltipInfo TooltipInfo;
}

/// An on/off input; here only its look is used.
public class CM_SettingsToggleButton : CM_Item
{
}

/// A choice input that opens a popup list of m_popupItemPrefab entries at m_popupWindowAlign.
public class CM_SettingsEnumDropdownButton : CM_Item
{
    public GameObject m_popupItemPrefab;
    public Transform m_popupWindowAlign;
}

/// A window with a header and a list of items; also the page's popup.
public class CM_ScrollWindow : RectTransformComp
{
    public TextMeshPro m_header;
    public Transform m_root;
    private iCellMenuPopupController _popupController;

    /// Stub-only: the items last handed to SetContentItems, in order.
    public Il2CppSystem.Collections.Generic.List<iScrollWindowContent> ContentItems { get; private set; } = new();

    public void Setup(Transform root) => m_root = root;

    public void SetSize(Vector2 size) => transform.TryCast<RectTransform>().sizeDelta = size;

    public void SetHeader(string header) => m_header.SetText(header);

    /// Stacks the items from the top down, padding apart.
    public void SetContentItems(Il2CppSystem.Collections.Generic.List<iScrollWindowContent> items, float padding)
    {
        ContentItems = items;
        var y = 0f;
        foreach (var content in items)
        {
            if (Il2CppObjectBase.Resolve(content.Pointer) is not Component item)
                continue;
            item.transform.localPosition = new Vector3(0f, -y, 0f);
            y += item.transform.TryCast<RectTransform>().sizeDelta.y + padding;
        }
    }

    /// Opened as a popup: hiding it tells the controller.
    public void SetupFromButton(iCellMenuPopupController controller, CM_PageSettings page)
    {
        _popupController = controller;
        m_root = page.transform;
    }

    public void SetVisible(bool visible)
    {
        var wasVisible = gameObject.activeSelf;
        gameObject.SetActive(visible);
        if (wasVisible && !visible)
            _popupController?.SetPopupVisible(false);
    }
}
