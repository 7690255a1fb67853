// Stand-in for GTFO's settings menu page (CellMenu.CM_PageSettings), plain and with no rendering, for running ModOptions outside the game.
using System.Runtime.CompilerServices;
using GameData;
using TMPro;
using UnityEngine;

namespace CellMenu;

/// The settings page: its prefabs, a tab button per settings window, the windows, and the popup.
public class CM_PageSettings : MonoBehaviour
{
    private static readonly Vector2 WindowPosition = new(420f, -200f);

    public GameObject m_subMenuButtonPrefab;
    public GameObject m_scrollwindowPrefab;
    public GameObject m_settingsItemPrefab;
    public GuiLayer m_guiLayer;
    public Transform m_movingContentHolder;
    public Il2CppSystem.Collections.Generic.List<CM_ScrollWindow> m_allSettingsWindows;
    public CM_ScrollWindow m_popupWindow;
    public Il2CppSystem.Collections.Generic.List<iCellMenuCursorInputAnywhereItem> m_clickAnywhereListeners;
    public eSettingsSubMenuId m_currentSubMenuId;

    /// Stub-only: the tab buttons, in order.
    public List<CM_Item> Tabs { get; } = new();

    /// Stub-only: the settings window shown last, or null.
    public CM_ScrollWindow ShownWindow { get; private set; }

    /// Builds the prefabs, the popup and the game's own tabs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        m_guiLayer = new GuiLayer();
        m_movingContentHolder = Child("MovingContentHolder", transform).transform;
        m_allSettingsWindows = new();
        m_clickAnywhereListeners = new();
        // The game's page gets these prefab fields filled from its Unity assets, but this stub
        // builds every prefab in code. It does so before the popup and tabs below instantiate
        // them.
        MakePrefabs();

        m_popupWindow = m_guiLayer.AddRectComp(m_scrollwindowPrefab, GuiAnchor.TopLeft, Vector2.zero, transform)
            .TryCast<CM_ScrollWindow>();
        m_popupWindow.Setup(transform);
        m_popupWindow.SetVisible(false);

        // In the game, the Display and Sound tabs carry working settings controls. Here each tab
        // holds only the few title rows listed, with no inputs.
        AddGameTab(GameDataInit.DisplayTextId, eSettingsSubMenuId.SubMenu_Display, "Resolution", "Field of view");
        AddGameTab(GameDataInit.SoundTextId, eSettingsSubMenuId.SubMenu_Sound, "Master volume");
    }

    /// A tab button named by the text block textId (blank when there is none).
    public CM_Item CreateSingleButton(GameObject prefab, uint textId)
    {
        var button = Instantiate(prefab, transform).GetComponent<CM_Item>();
        button.Setup();
        button.m_ID = Tabs.Count;
        button.SetText(GameDataBlockBase<TextDataBlock>.GetBlock(textId)?.English ?? string.Empty);
        Tabs.Add(button);
        return button;
    }

    /// Hides every other settings window and shows this one.
    public void ShowSettingsWindow(CM_ScrollWindow window)
    {
        foreach (var other in m_allSettingsWindows)
            if (other != window)
                other.SetVisible(false);
        window.SetVisible(true);
        ShownWindow = window;
    }

    public static void ToggleAudioTestLoop(bool play)
    {
    }

    /// Every text box shows its stored value again.
    public void ResetAllInputFields()
    {
        foreach (var field in GetComponentsInChildren<CM_SettingsInputField>(true))
            field.ResetValue();
    }

    /// Every slider shows its stored value again.
    public void ResetAllValueHolders()
    {
        foreach (var slider in GetComponentsInChildren<CM_SettingScrollReceiver>(true))
            slider.ResetValue();
    }

    /// Stub-only: a press in the page, on item or (null) on empty space. The listeners hear of it first.
    public void Press(CM_Item item)
    {
        var hoverItems = new Il2CppSystem.Collections.Generic.List<iCellMenuCursorItem>();
        if (item != null)
            hoverItems.Add(item.Cast<iCellMenuCursorItem>());
        foreach (var listener in m_clickAnywhereListeners.ToArray())
            listener.OnBtnPressAnywhere(null, hoverItems);
        if (item != null)
            item.OnBtnPress();
    }

    private void AddGameTab(uint textId, eSettingsSubMenuId id, params string[] rows)
    {
        var button = CreateSingleButton(m_subMenuButtonPrefab, textId);
        var window = m_guiLayer.AddRectComp(m_scrollwindowPrefab, GuiAnchor.TopCenter, WindowPosition, m_movingContentHolder)
            .TryCast<CM_ScrollWindow>();
        window.Setup(transform);
        window.SetVisible(false);
        window.SetHeader(GameDataBlockBase<TextDataBlock>.GetBlock(textId)?.English);
        var items = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
        foreach (var row in rows)
        {
            var item = Instantiate(m_settingsItemPrefab, window.transform).GetComponent<CM_SettingsItem>();
            item.SetText(row);
            items.Add(item.Cast<iScrollWindowContent>());
        }
        window.SetContentItems(items, 5f);
        m_allSettingsWindows.Add(window);
        button.OnBtnPressCallback = _ =>
        {
            m_currentSubMenuId = id;
            ShowSettingsWindow(window);
        };
    }

    /// Each prefab is a GameObject that builds a fresh copy of itself, kept under a hidden holder.
    private void MakePrefabs()
    {
        var holder = new GameObject("CM_PageSettings Prefabs");
        holder.SetActive(false);

        GameObject Prefab(Func<GameObject> build)
        {
            var prefab = build();
            prefab.Builder = build;
            prefab.transform.SetParent(holder.transform);
            return prefab;
        }

        var entry = Prefab(() => Button<CM_Item>("CM_PopupItem"));
        m_subMenuButtonPrefab = Prefab(() => Button<CM_Item>("CM_SubMenuButton"));
        var toggle = Prefab(() => Button<CM_SettingsToggleButton>("CM_SettingsToggleButton"));
        var slider = Prefab(() =>
        {
            var obj = Child("CM_SettingScrollReceiver", null);
            var receiver = obj.AddComponent<CM_SettingScrollReceiver>();
            receiver.m_handle = Child("Handle", obj.transform).transform;
            receiver.m_handle.gameObject.AddComponent<SpriteRenderer>();
            Text("Value", obj.transform, 20f, 120f);
            return obj;
        });
        var textInput = Prefab(() =>
        {
            var obj = Child("CM_SettingsInputField", null);
            obj.AddComponent<BoxCollider2D>();
            obj.AddComponent<CM_SettingsInputField>().m_text = Text("Text", obj.transform, 20f, 400f);
            return obj;
        });
        var dropdown = Prefab(() =>
        {
            var obj = Child("CM_SettingsEnumDropdownButton", null);
            obj.AddComponent<BoxCollider2D>();
            var plate = Child("Background", obj.transform);
            plate.AddComponent<SpriteRenderer>();
            Text("Arrow", plate.transform, 20f, 20f).SetText("v");
            Text("Value", obj.transform, 20f, 300f);
            var button = obj.AddComponent<CM_SettingsEnumDropdownButton>();
            button.m_popupItemPrefab = entry;
            button.m_popupWindowAlign = Child("PopupAlign", obj.transform).transform;
            return obj;
        });
        m_settingsItemPrefab = Prefab(() =>
        {
            var obj = Child("CM_SettingsItem", null);
            obj.transform.TryCast<RectTransform>().sizeDelta = new Vector2(1000f, 40f);
            obj.AddComponent<BoxCollider2D>().size = new Vector2(1000f, 40f);
            var item = obj.AddComponent<CM_SettingsItem>();
            item.m_background = Child("Background", obj.transform).AddComponent<SpriteRenderer>();
            item.m_background.size = new Vector2(1000f, 40f);
            item.m_title = Text("Title", obj.transform, 24f, 500f);
            item.m_title.fontStyle = FontStyles.UpperCase;
            item.m_inputAlign = Child("InputAlign", obj.transform).transform;
            item.m_inputAlign.localPosition = new Vector3(450f, 0f, 0f);
            item.m_toggleInputPrefab = toggle;
            item.m_sliderInputPrefab = slider;
            item.m_textInputPrefab = textInput;
            item.m_enumDropdownInputPrefab = dropdown;
            item.Setup();
            return obj;
        });
        m_scrollwindowPrefab = Prefab(() =>
        {
            var obj = Child("CM_ScrollWindow", null);
            obj.AddComponent<CM_ScrollWindow>().m_header = Text("Header", obj.transform, 30f, 1000f);
            return obj;
        });
    }

    /// A button: collider, background sprite and one text.
    private static GameObject Button<T>(string name) where T : CM_Item
    {
        var obj = Child(name, null);
        obj.AddComponent<BoxCollider2D>();
        obj.AddComponent<SpriteRenderer>();
        Text("Text", obj.transform, 20f, 300f);
        obj.AddComponent<T>();
        return obj;
    }

    private static GameObject Child(string name, Transform parent)
    {
        var obj = new GameObject(name);
        if (parent != null)
            obj.transform.SetParent(parent, false);
        return obj;
    }

    private static TextMeshPro Text(string name, Transform parent, float size, float width)
    {
        var text = Child(name, parent).AddComponent<TextMeshPro>();
        text.fontSize = size;
        text.fontSizeMax = size;
        text.fontSizeMin = size / 2f;
        text.rectTransform.sizeDelta = new Vector2(width, size * 1.5f);
        return text;
    }
}
