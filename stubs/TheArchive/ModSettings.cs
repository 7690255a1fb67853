// Stand-in for TheArchive's Mod Settings menu (TheArchive.Features.Dev.ModSettings), for running ModOptions outside the game.
using System.Runtime.CompilerServices;
using CellMenu;
using Il2CppInterop.Runtime.Injection;
using TheArchive.Core.Attributes.Feature.Settings;
using TheArchive.Core.FeaturesAPI;
using TheArchive.Core.FeaturesAPI.Settings;
using TheArchive.Core.Localization;
using TheArchive.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TheArchive.Features.Dev;

/// <summary>TheArchive's "Mod Settings" tab in the game's settings page: every feature's settings, by group.</summary>
public static class ModSettings
{
    public static readonly Color GREEN = new(0f, 0.8f, 0.2f);
    public static readonly Color RED = new(0.8f, 0.1f, 0.1f);

    private static readonly Vector2 WindowPosition = new(420f, -200f);
    private static readonly Vector2 WindowSize = new(1020f, 900f);

    /// <summary>The tab's own window, and the windows its submenu settings opened.</summary>
    private static SubMenu _main;
    private static readonly List<SubMenu> Nested = new();

    /// <summary>The entries of the dropdown list shown last.</summary>
    private static readonly List<GameObject> PopupEntries = new();

    public static class PageSettingsData
    {
        public static CM_PageSettings SettingsPageInstance { get; set; }
    }

    /// <summary>A settings window and the rows placed into it.</summary>
    public sealed class SubMenu
    {
        private readonly List<CM_SettingsItem> _items = new();

        internal SubMenu(string title)
        {
            var page = PageSettingsData.SettingsPageInstance;
            Window = page.m_guiLayer.AddRectComp(page.m_scrollwindowPrefab, GuiAnchor.TopCenter, WindowPosition, page.m_movingContentHolder)
                .TryCast<CM_ScrollWindow>();
            Window.Setup(page.transform);
            Window.SetSize(WindowSize);
            Window.SetVisible(false);
            Window.SetHeader(title);
            page.m_allSettingsWindows.Add(Window);
        }

        public CM_ScrollWindow Window { get; }

        /// <summary>A new row from the game's settings item prefab, titled text.</summary>
        internal CM_SettingsItem AddItem(string text)
        {
            var page = PageSettingsData.SettingsPageInstance;
            var item = Object.Instantiate(page.m_settingsItemPrefab, Window.transform).GetComponent<CM_SettingsItem>();
            item.TextMeshRoot = page.transform;
            item.SetText(text);
            _items.Add(item);
            return item;
        }

        internal void Layout()
        {
            var contents = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
            foreach (var item in _items)
            {
                contents.Add(item.Cast<iScrollWindowContent>());
            }

            Window.SetContentItems(contents, 5f);
        }

        internal void Clear()
        {
            foreach (var item in _items)
            {
                Object.Destroy(item.gameObject);
            }

            _items.Clear();
        }
    }

    internal static void Reset()
    {
        PageSettingsData.SettingsPageInstance = null;
        _main = null;
        Nested.Clear();
        PopupEntries.Clear();
    }

    /// <summary>Postfix on CM_PageSettings.Setup: the "Mod Settings" tab and its window.</summary>
    internal static void OnPageSetup(CM_PageSettings __instance)
    {
        PageSettingsData.SettingsPageInstance = __instance;
        var tab = __instance.CreateSingleButton(__instance.m_subMenuButtonPrefab, 0);
        tab.SetText("Mod Settings");
        _main = new SubMenu("Mod Settings");
        Nested.Clear();
        var main = _main;
        tab.OnBtnPressCallback = _ => Show(main);
        Fill();
    }

    /// <summary>Builds every window's rows again from the features' current settings.</summary>
    public static void RegenerateModSettingsPage()
    {
        if (_main == null)
        {
            return;
        }

        _main.Clear();
        foreach (var menu in Nested)
        {
            menu.Clear();
            PageSettingsData.SettingsPageInstance.m_allSettingsWindows.Remove(menu.Window);
            Object.Destroy(menu.Window.gameObject);
        }

        Nested.Clear();
        Fill();
    }

    private static void Fill()
    {
        foreach (var group in FeatureInternal.All.GroupBy(entry => entry.Group))
        {
            Header(group.Key.Title, true, _main);
            foreach (var entry in group)
            {
                if (!entry.Feature.InlineSettingsIntoParentMenu)
                {
                    Header(entry.Feature.Name, false, _main);
                }

                foreach (var helper in entry.Feature.SettingsHelpers)
                {
                    AddSettings(helper, _main);
                }
            }
        }

        _main.Layout();
    }

    private static void AddSettings(FeatureSettingsHelper helper, SubMenu menu)
    {
        foreach (var setting in helper.Settings)
        {
            if (setting.Header is { } header)
            {
                Header(header.Title, header.Bold, menu);
            }

            switch (setting)
            {
                case LabelSetting label: SettingsCreationHelper.CreateLabel(label, menu); break;
                case NumberSetting number: SettingsCreationHelper.CreateNumberSetting(number, menu); break;
                case StringSetting text: SettingsCreationHelper.CreateStringSetting(text, menu); break;
                case BoolSetting toggle: SettingsCreationHelper.CreateBoolSetting(toggle, menu); break;
                case EnumSetting choice: SettingsCreationHelper.CreateEnumSetting(choice, menu); break;
                case ButtonSetting button: SettingsCreationHelper.CreateButton(button, menu); break;
                case SubmenuSetting submenu: CreateSubmenu(submenu, menu); break;
            }
        }
    }

    /// <summary>The nested settings get a window of their own, opened from the parent and leading back to it.</summary>
    private static void CreateSubmenu(SubmenuSetting setting, SubMenu parent)
    {
        var menu = new SubMenu(setting.DisplayName);
        Nested.Add(menu);
        SettingsCreationHelper.Button(menu, string.Empty, "< Back", () => Show(parent));
        AddSettings(setting.SettingsHelper, menu);
        menu.Layout();
        setting.CM_SettingsItem = SettingsCreationHelper.Button(parent, setting.DisplayName, "Open >", () => Show(menu));
    }

    private static void Header(string title, bool bold, SubMenu menu) =>
        menu.AddItem(bold ? $"<b>{title}</b>" : title);

    private static void Show(SubMenu menu) => PageSettingsData.SettingsPageInstance.ShowSettingsWindow(menu.Window);

    /// <summary>One row per setting kind, each built from the game's own prefabs.</summary>
    public static class SettingsCreationHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateLabel(LabelSetting ls, SubMenu placeIntoMenu)
        {
            var item = placeIntoMenu.AddItem(ls.FComponent.LabelText);
            ls.CM_SettingsItem = item;
            ls.FComponent.PrimaryText = item.m_title;
        }

        /// <summary>The slider hands its receiver the handle's 0-1 place; the receiver maps it onto the range, rounded.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateNumberSetting(NumberSetting setting, SubMenu placeIntoMenu)
        {
            var item = Row(setting, placeIntoMenu);
            var slider = Spawn(item.m_sliderInputPrefab, item).GetComponent<CM_SettingScrollReceiver>();
            var range = setting.Slider;
            var span = range.Max - range.Min;
            var receiver = new FloatReceiver(
                () => ((float)setting.GetValue() - range.Min) / span,
                place => setting.SetValue(range.Round(range.Min + (place * span))));
            slider.m_inputType = eSettingInputType.Slider;
            slider.m_displayAs = range.Style switch
            {
                FSSlider.SliderStyle.FloatPercent => eDisplayFloatValueAs.Percent,
                FSSlider.SliderStyle.FloatOneDecimal => eDisplayFloatValueAs.Float1,
                FSSlider.SliderStyle.FloatTwoDecimal => eDisplayFloatValueAs.Float2,
                _ => eDisplayFloatValueAs.Int,
            };
            slider.m_floatReceiver = new iFloatInputReceiver(receiver.Pointer);
            slider.ResetValue();
        }

        /// <summary>The game's text field: Enter hands the typed text to the receiver, which sets the setting.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateStringSetting(StringSetting setting, SubMenu placeIntoMenu)
        {
            var item = Row(setting, placeIntoMenu);
            var field = Spawn(item.m_textInputPrefab, item).GetComponent<CM_SettingsInputField>();
            field.m_root = PageSettingsData.SettingsPageInstance.transform;
            field.m_fieldFormat = eInputFieldFormat.Any;
            field.m_maxLen = setting.MaxLength;
            field.ParentCMItem = item.Cast<iCellMenuCursorItem>();
            var receiver = new StringReceiver(
                () => setting.GetValue() as string ?? string.Empty,
                text => setting.SetValue(text));
            field.m_stringReceiver = new iStringInputReceiver(receiver.Pointer);
            field.ResetValue();
        }

        /// <summary>On or Off in green or red; a press flips it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateBoolSetting(BoolSetting setting, SubMenu placeIntoMenu)
        {
            var item = Row(setting, placeIntoMenu);
            var toggle = Spawn(item.m_toggleInputPrefab, item).GetComponent<CM_Item>();
            toggle.Setup();
            void Show()
            {
                var on = setting.GetValue() is true;
                toggle.SetText(LocalizationCoreService.Get(on ? 6u : 7u, on ? "On" : "Off"));
                toggle.ChangeColorCMItem(on ? GREEN : RED);
            }

            toggle.OnBtnPressCallback = _ =>
            {
                setting.SetValue(setting.GetValue() is not true);
                Show();
            };
            Show();
        }

        /// <summary>Shows the current value; a press lists every value in the page's popup, a pick sets it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateEnumSetting(EnumSetting setting, SubMenu placeIntoMenu)
        {
            var item = Row(setting, placeIntoMenu);
            var control = Spawn(item.m_enumDropdownInputPrefab, item);
            // The plate only decorates; without it the button's one text is its value.
            if (control.transform.Find("Background") is { } plate)
            {
                Object.Destroy(plate.gameObject);
            }

            var dropdown = control.GetComponent<CM_SettingsEnumDropdownButton>();
            dropdown.Setup();
            dropdown.SetText(setting.GetCurrentEnumKey());
            dropdown.OnBtnPressCallback = _ => ShowOptions(setting, dropdown);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateButton(ButtonSetting setting, SubMenu placeIntoMenu)
        {
            var button = setting.FComponent;
            setting.CM_SettingsItem = Button(placeIntoMenu, setting.DisplayName, button.ButtonText, () =>
            {
                button.Callback?.Invoke();
                if (button.RefreshSubMenu)
                {
                    RegenerateModSettingsPage();
                }
            });
        }

        /// <summary>A row titled label with a button of its own, from the toggle prefab.</summary>
        internal static CM_SettingsItem Button(SubMenu menu, string label, string text, Action onPress)
        {
            var item = menu.AddItem(label);
            var button = Spawn(item.m_toggleInputPrefab, item).GetComponent<CM_Item>();
            button.Setup();
            button.SetText(text);
            button.OnBtnPressCallback = _ => onPress();
            return item;
        }

        private static CM_SettingsItem Row(FeatureSetting setting, SubMenu menu) =>
            setting.CM_SettingsItem = menu.AddItem(setting.DisplayName);

        private static GameObject Spawn(GameObject prefab, CM_SettingsItem item)
        {
            var control = Object.Instantiate(prefab, item.m_inputAlign, false);
            control.transform.localPosition = Vector3.zero;
            return control;
        }

        private static void ShowOptions(EnumSetting setting, CM_SettingsEnumDropdownButton dropdown)
        {
            var popup = PageSettingsData.SettingsPageInstance.m_popupWindow;
            PopupEntries.ForEach(Object.Destroy);
            PopupEntries.Clear();
            var contents = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
            foreach (var key in setting.Options)
            {
                var entry = Object.Instantiate(dropdown.m_popupItemPrefab, popup.transform).GetComponent<CM_Item>();
                entry.Setup();
                entry.SetText(key);
                entry.OnBtnPressCallback = _ =>
                {
                    setting.SetValueByKey(key);
                    dropdown.SetText(key);
                    popup.SetVisible(false);
                };
                PopupEntries.Add(entry.gameObject);
                contents.Add(entry.Cast<iScrollWindowContent>());
            }

            popup.transform.position = dropdown.m_popupWindowAlign.position;
            popup.SetContentItems(contents, 5f);
            popup.SetHeader(setting.DisplayName);
            popup.SetVisible(true);
        }
    }
}

/// <summary>A slider's value owner, injected so the game's slider can reach it through iFloatInputReceiver.</summary>
internal sealed class FloatReceiver : Il2CppSystem.Object
{
    private readonly Func<float> _get;
    private readonly Action<float> _set;

    public FloatReceiver(IntPtr pointer) : base(pointer)
    {
    }

    internal FloatReceiver(Func<float> get, Action<float> set) : base(ClassInjector.DerivedConstructorPointer<FloatReceiver>())
    {
        ClassInjector.DerivedConstructorBody(this);
        _get = get;
        _set = set;
    }

    public float GetFloatValue(eCellSettingID setting) => _get();

    public float SetFloatValue(eCellSettingID setting, float value)
    {
        _set(value);
        return _get();
    }
}

/// <summary>A text field's value owner, injected so the game's field can reach it through iStringInputReceiver.</summary>
internal sealed class StringReceiver : Il2CppSystem.Object
{
    private readonly Func<string> _get;
    private readonly Action<string> _set;

    public StringReceiver(IntPtr pointer) : base(pointer)
    {
    }

    internal StringReceiver(Func<string> get, Action<string> set) : base(ClassInjector.DerivedConstructorPointer<StringReceiver>())
    {
        ClassInjector.DerivedConstructorBody(this);
        _get = get;
        _set = set;
    }

    public string GetStringValue(eCellSettingID setting) => _get();

    public string SetStringValue(eCellSettingID setting, string value)
    {
        _set(value);
        return _get();
    }
}

/// <summary>TheArchive's language switch: settings are loaded again and the menu rebuilt in the new language.</summary>
public static class ModLanguage
{
    public static bool TrySetLanguage(Language language)
    {
        LocalizationCoreService.CurrentLanguage = language;
        FeatureInternal.ReloadAllFeatureSettings();
        ModSettings.RegenerateModSettingsPage();
        return true;
    }
}
