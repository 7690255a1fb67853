using System.Collections.Generic;
using System.Linq;
using CellMenu;
using GameData;
using HarmonyLib;
using UnityEngine;

namespace ModOptions.UI
{
    /// <summary>
    /// A settings tab of its own, holding one sub-menu button per registered mod. Like the game's
    /// other tabs - Display, Sound, Gameplay - each of those is a button that opens its own window,
    /// and Mod Options do the same: pick a mod and a window with its settings opens.
    /// </summary>
    [HarmonyPatch]
    internal static class VanillaMenu
    {
        internal const string Title = "Mod Options";

        private static readonly Vector2 WindowPosition = new(420f, -200f);
        private static readonly Vector2 WindowSize = new(1020f, 900f);

        /// <summary>Where the search for an unused id for the menu's title text starts.</summary>
        private const uint TextBlockSearchStart = 0x4D4F_5030;

        private static uint _titleTextId;

        private static readonly List<PageView> Views = new();

        /// <summary>Each window, by the page it shows.</summary>
        private static readonly Dictionary<SettingsPage, PageView> ViewsByPage = new();

        private static CM_PageSettings _host;

        private static PageView _listView;

        [HarmonyPatch(typeof(GameDataInit), nameof(GameDataInit.Initialize))]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void RegisterTitleText()
        {
            // Probes upward from the start id until one is free, so the title text never replaces
            // an existing text block; the first unused id at or above the start is taken.
            uint id = TextBlockSearchStart;
            while (GameDataBlockBase<TextDataBlock>.HasBlock(id))
            {
                id++;
            }

            TextDataBlock block = new()
            {
                name = "Cyladex.ModOptions.Title",
                internalEnabled = true,
                persistentID = id,
                English = Title,
                SkipLocalization = true,
            };
            GameDataBlockBase<TextDataBlock>.AddBlock(block, -1);
            // Stays 0 until this runs, and AddSettingsTab checks that to fall back to plain text.
            _titleTextId = id;
        }

        [HarmonyPatch(typeof(CM_PageSettings), nameof(CM_PageSettings.Setup))]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void AddSettingsTab(CM_PageSettings __instance)
        {
            // Setup can run again with a new page, so every window, slider and lookup from the
            // earlier page is dropped before the new ones are built.
            _host = __instance;
            Views.Clear();
            ViewsByPage.Clear();
            SliderControl.ForgetAll();

            CM_Item button = __instance.CreateSingleButton(__instance.m_subMenuButtonPrefab, _titleTextId);
            if (button == null)
            {
                return;
            }

            // No text block was registered, so the button gets the title directly.
            if (_titleTextId == 0)
            {
                button.SetText(Title);
            }

            _listView = CreateView(__instance, Title);
            if (_listView == null)
            {
                return;
            }

            if (Plugin.ArchiveFailed)
            {
                _listView.Add(new NoteView(
                    Visuals.Paint("[!] TheArchive integration failed - using the game's settings menu", Visuals.Warning),
                    "TheArchive integration is turned on, but mod settings could not be added to TheArchive's menu, so they stay in the Mod Options tab of the game's settings.\nUpdating ModOptions may fix it. The log file (LogOutput.log) has the details."));
            }

            // This note is shown only while the integration setting is on.
            if (!Plugin.ArchiveInstalled)
            {
                _listView.Add(new NoteView(
                    Visuals.Paint("[!] TheArchive_Core not found - using the game's settings menu", Visuals.Warning),
                    "TheArchive integration is turned on, but TheArchive_Core isn't installed, so mod settings stay in the Mod Options tab of the game's settings.\nInstall TheArchive_Core, or turn TheArchive integration off.")
                { ShowWhen = () => Plugin.ArchiveIntegration.Value });
            }

            foreach (ModPage mod in ModOptionsApi.Mods)
            {
                try
                {
                    // A mod's windows are built before its button is added, so a mod whose pages
                    // throw gets no button in the list.
                    AddPages(__instance, mod, _listView);
                    _listView.Add(new ButtonView(mod.Title, "Open >", () => Show(mod), mod.Description));
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError($"Building the settings of '{mod.Title}' failed: {e}");
                }
            }

            AddInfo(_listView);

            // Removing first keeps repeated Setup calls from adding the handler twice.
            ConfigSync.Changed -= OnValuesChanged;
            ConfigSync.Changed += OnValuesChanged;

            Plugin.UppercaseLabels.SettingChanged -= OnCaseChanged;
            Plugin.UppercaseLabels.SettingChanged += OnCaseChanged;

            // A local copy keeps this button tied to this list even after a later Setup replaces
            // _listView.
            PageView list = _listView;
            button.OnBtnPressCallback = (System.Action<int>)((_) => ShowWindow(list));

            Plugin.Log.LogInfo($"Added the {Title} settings tab ({ModOptionsApi.Mods.Count} mod(s)).");
        }

        /// <summary>Ends the list with an info section.</summary>
        private static void AddInfo(PageView list)
        {
            list.Add(new HeaderView(InfoBlock.Title));
            foreach (string line in InfoBlock.Lines())
            {
                list.Add(new NoteView(line));
            }
        }

        /// <summary>
        /// Turns a page tree into windows: every page is a window of its own, and a sub-page is a
        /// button that leads to its window - the two-level flow of the vanilla menu. The back button
        /// returns to the window that linked here.
        /// </summary>
        private static void AddPages(CM_PageSettings host, SettingsPage page, PageView back)
        {
            // A sub-page's header names its mod as well, e.g. "MyMod" and "Audio" give "MyMod:
            // Audio".
            string title = page is ModPage ? page.Title : page.Mod.Title + ": " + page.Title;
            PageView view = CreateView(host, title) ?? throw new System.InvalidOperationException("Could not create a settings window.");
            // Show finds windows through this map; a page with no entry has no window and Show
            // does nothing.
            ViewsByPage[page] = view;

            // "< Back" sits at the top.
            view.Add(new ButtonView(string.Empty, "< Back", () => ShowWindow(back)));

            foreach (SettingRow row in page.Rows)
            {
                if (row is SubPageRow link)
                {
                    // The sub-page's windows are built first, with this window as their back
                    // target; the link row itself is added below.
                    AddPages(host, link.Target, view);
                }

                foreach (RowView v in RowView.For(row, Show))
                {
                    view.Add(v);
                }
            }

            // A mod's own page ends with its info rows.
            if (page is ModPage mod)
            {
                foreach (RowView r in InfoBlock.Rows(mod).SelectMany(row => RowView.For(row, Show)))
                {
                    view.Add(r);
                }
            }
        }

        /// <summary>
        /// A window like the game's own settings windows, placed in the page's moving content holder.
        /// </summary>
        private static PageView CreateView(CM_PageSettings host, string header)
        {
            CM_ScrollWindow window = host.m_guiLayer.AddRectComp(host.m_scrollwindowPrefab, GuiAnchor.TopCenter, WindowPosition, host.m_movingContentHolder)
                .TryCast<CM_ScrollWindow>();
            if (window == null)
            {
                Plugin.Log.LogError("Could not create a settings window.");
                return null;
            }

            window.Setup(host.transform);
            window.SetSize(WindowSize);
            // Windows stay hidden until a button shows them.
            window.SetVisible(false);
            window.SetHeader(header);

            // Listing the window with the game's own puts it in the same set of settings windows
            // the page handles.
            host.m_allSettingsWindows.Add(window);

            PageView view = new(host, window);

            // The view follows the window being shown and hidden.
            LifecycleHook hook = window.gameObject.AddComponent<LifecycleHook>();
            hook.Enabled += view.OnShown;
            hook.Disabled += view.OnHidden;

            Views.Add(view);
            return view;
        }

        private static void Show(SettingsPage page)
        {
            if (ViewsByPage.TryGetValue(page, out PageView view))
            {
                ShowWindow(view);
            }
        }

        /// <summary>
        /// Shows a list or a window the way the game shows its own: content first, then the window.
        /// </summary>
        private static void ShowWindow(PageView view)
        {
            CM_ScrollWindow window = view.Window;
            if (_host == null || window == null)
            {
                return;
            }

            try
            {
                // A failed build is only logged; the window is still shown.
                view.EnsureBuilt();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Building a settings window failed: {e}");
            }

            CM_PageSettings.ToggleAudioTestLoop(false);
            _host.ResetAllInputFields();
            _host.ResetAllValueHolders();
            // None of the game's own sub-menus is marked as current while a mod window is open.
            _host.m_currentSubMenuId = eSettingsSubMenuId.SubMenu_None;
            _host.ShowSettingsWindow(window);
        }

        /// <summary>Reapplies the label case to every window.</summary>
        private static void OnCaseChanged(object sender, System.EventArgs e)
        {
            foreach (PageView view in Views)
            {
                view.ApplyCase();
            }
        }

        /// <summary>Config values may have changed elsewhere: open windows show that.</summary>
        private static void OnValuesChanged(HashSet<BepInEx.Configuration.ConfigEntryBase> changed)
        {
            foreach (PageView view in Views)
            {
                // Only open windows refresh here; closed ones are skipped.
                if (view.IsOpen)
                {
                    view.Refresh(changed);
                }
            }
        }
    }
}
