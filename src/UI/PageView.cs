namespace ModOptions.UI;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using CellMenu;

/// <summary>
/// One built SettingsPage: the scroll window filled with rows, plus a popup window for
/// multi-choice settings.
/// </summary>
internal sealed class PageView
{
    /// <summary>Empty space between scroll-window items.</summary>
    private const float ItemPadding = 5f;

    /// <summary>
    /// Hands the popup window a controller whose callback runs HidePopup whenever the popup reports
    /// it is no longer visible.
    /// </summary>
    private readonly PopupController _popupController;

    /// <summary>
    /// The entries of the last popup opened. Every page shares the host's popup window, so the next opening
    /// destroys them, whichever page made them.
    /// </summary>
    private static readonly List<GameObject> PopupEntries = [];

    /// <summary>The rows are built the first time the page opens, not at startup.</summary>
    private bool _isBuilt;

    /// <summary>The rows in the order they were added.</summary>
    private readonly List<RowView> _rows = [];

    /// <summary>The rows that were built successfully, the only ones shown or refreshed.</summary>
    private readonly List<RowView> _built = [];

    /// <summary>The game page this view belongs to.</summary>
    internal CM_PageSettings Host { get; }

    /// <summary>The scroll window the rows are laid out in; holds this view's rows only.</summary>
    internal CM_ScrollWindow Window { get; }

    /// <summary>True while the page is open, so a background reload does not rebuild rows out from under it.</summary>
    internal bool IsOpen { get; private set; }

    internal PageView(CM_PageSettings host, CM_ScrollWindow window)
    {
        Host = host;
        Window = window;
        _popupController = new PopupController(visible =>
        {
            // A popup can also go away by itself; then its surface leaves the stack without a call here.
            if (!visible) HidePopup();
        });
    }

    internal void Add(RowView row)
    {
        _rows.Add(row);
    }

    /// <summary>
    /// Build the page rows on first open. Every later open reuses the items.
    /// </summary>
    internal void EnsureBuilt()
    {
        if (_isBuilt)
        {
            return;
        }

        // Set before building so a second call never spawns the items again, even if the layout
        // below throws.
        _isBuilt = true;

        foreach (var row in _rows)
        {
            // One row that fails to build cannot empty the page: the others are still real.
            try
            {
                row.Create(this);
                // Only rows whose Create finished join _built; a failed row stays in _rows but is
                // never shown, laid out or refreshed.
                _built.Add(row);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Settings row '{row.Label}' failed: {ex}");
                // Destroys whatever part of the failed row's item was already spawned.
                row.Discard();
            }
        }

        // Lay the rows out before the first open so nothing is ever seen stacked at the window origin.
        Layout();
        // With no change set, every built row reads its current value.
        Refresh();
    }

    /// <summary>
    /// Lay the window out again when a row's visibility has changed since the last layout.
    /// </summary>
    internal void UpdateVisibility()
    {
        foreach (var row in _built)
        {
            // Shown is the visibility from the last layout; one mismatch is enough, because Layout
            // recomputes every row.
            if (row.IsVisible != row.Shown)
            {
                Layout();
                return;
            }
        }
    }

    /// <summary>Lay the rows still visible out in the scroll window; hidden ones are taken out of layout entirely.</summary>
    private void Layout()
    {
        var contents = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();

        foreach (var row in _built)
        {
            // Recorded here so UpdateVisibility can tell when the live condition drifts from what
            // is laid out.
            row.Shown = row.IsVisible;
            row.LayoutStale = false;

            // SetContentItems wants the items under the window; a hidden item is deactivated and left out.
            row.Item.transform.SetParent(Window.transform);
            row.Item.gameObject.SetActive(row.Shown);
            if (row.Shown)
            {
                contents.Add(row.Content);
            }
        }

        // Only the visible rows are passed, so hidden ones leave no gap.
        Window.SetContentItems(contents, ItemPadding);
    }

    /// <summary>Push every row's current value into its controls.</summary>
    internal void Refresh(HashSet<ConfigEntryBase> changed = null)
    {
        foreach (var row in _built)
        {
            // A background reload only re-reads rows its files touched; the rest keep as they are.
            if (changed is not null && (row.Entry is null || !changed.Contains(row.Entry)))
            {
                continue;
            }

            // Item is null after Discard, or when Unity has destroyed the object.
            if (row.Item == null)
            {
                continue;
            }

            try
            {
                row.Refresh();
            }
            catch (Exception ex)
            {
                // A failing row is logged at debug level and the remaining rows still refresh.
                Plugin.Log.LogDebug($"Refreshing '{row.Label}' failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Re-apply the configured letter case, then lay the page out again if any row asked for it.
    /// </summary>
    internal void ApplyCase()
    {
        foreach (var row in _built)
        {
            if (row.Item == null)
            {
                continue;
            }

            try
            {
                row.ApplyCase();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug($"Letter case of '{row.Label}' failed: {ex.Message}");
            }
        }

        // Layout once, not per row.
        if (_built.Exists(row => row.LayoutStale))
        {
            Layout();
        }
    }

    internal void OnShown()
    {
        // Set first, so anything checking IsOpen during this refresh already sees the page as
        // open.
        IsOpen = true;
        // Visibility conditions may have changed while the page was closed.
        UpdateVisibility();
        Refresh();
    }

    internal void OnHidden()
    {
        IsOpen = false;
        // Closing the page also closes any open pop-up list.
        HidePopup();

        foreach (var row in _built)
        {
            if (row.Item != null)
            {
                row.OnHidden();
            }
        }
    }

    /// <summary>
    /// Spawn a settings item from the game's prefab under the scroll window and give it the label.
    /// </summary>
    internal CM_SettingsItem CreateItem(string label)
    {
        // A throw here ends the row's Create; EnsureBuilt catches it and discards that row.
        var item = UnityEngine.Object.Instantiate(Host.m_settingsItemPrefab, Window.transform).GetComponent<CM_SettingsItem>()
            ?? throw new InvalidOperationException("The settings item prefab has no CM_SettingsItem.");

        item.TextMeshRoot = Host.transform;
        item.SetText(label);

        return item;
    }

    /// <summary>
    /// Open the pop-up window with one button per entry. The active entry is painted in the choice colour.
    /// </summary>
    internal void ShowPopup(GameObject entryPrefab, Transform anchor, string header, IEnumerable<(string Text, bool Active, Action OnPick)> entries)
    {
        // Without a popup window nothing is spawned and no list opens.
        CM_ScrollWindow window = Host.m_popupWindow;
        if (window == null)
        {
            return;
        }

        foreach (var old in PopupEntries)
        {
            UnityEngine.Object.Destroy(old);
        }
        PopupEntries.Clear();

        var contents = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();

        foreach (var entry in entries)
        {
            var obj = UnityEngine.Object.Instantiate(entryPrefab, window.transform);

            // An entry without a CM_Item cannot act as a button; drop it.
            var item = obj.GetComponent<CM_Item>();
            if (item == null)
            {
                UnityEngine.Object.Destroy(obj);
                continue;
            }
            PopupEntries.Add(obj);

            // RectTransformComp.Setup gives the game's button behaviour and replaces the unformatted placeholder.
            item.Setup();
            item.SetText(entry.Active ? Visuals.Paint(entry.Text, Visuals.Choice) : entry.Text);
            Visuals.ApplyCaps(item.GetComponentInChildren<TMPro.TextMeshPro>(true));

            item.SetScaleFactor(1f);
            item.ForcePopupLayer();

            // Only items that are scroll window content are handed to the window's layout.
            if (item.TryCast<iScrollWindowContent>() is { } content)
            {
                contents.Add(content);
            }

            Visuals.SetClick(item, _ =>
            {
                // The pick runs first, then the list closes.
                entry.OnPick();
                HidePopup();
            });
        }

        // Set up from the button first; position, contents and header are applied afterwards, and
        // the window is shown last.
        window.SetupFromButton(_popupController.AsController, Host);

        // Open the list where the button is.
        if (anchor != null)
        {
            window.transform.position = anchor.position;
        }

        window.SetContentItems(contents, ItemPadding);
        window.SetHeader(header);

        window.SetVisible(true);
    }

    internal void HidePopup()
    {
        if (Host.m_popupWindow != null)
        {
            Host.m_popupWindow.SetVisible(false);
        }
    }
}
