using CellMenu;
using HarmonyLib;

namespace ModOptions.UI;

/// Saves a text field's edit when the game closes its reader—by Enter, by a click elsewhere or along any other
/// route that ends the edit—and keeps the end of the typed text in view while the draft grows past the box.
[HarmonyPatch]
internal static class TextCommit
{
    private sealed class Tracked
    {
        internal Tracked(CM_SettingsInputField field, Action resync)
        {
            Field = field;
            Resync = resync;
        }

        internal CM_SettingsInputField Field { get; }
        internal Action Resync { get; }
        internal string Baseline { get; set; }
        internal string Typed { get; set; }
    }

    /// One entry per tracked field, keyed by its native pointer.
    private static readonly Dictionary<IntPtr, Tracked> Fields = new();

    private static ClickAwayListener _listener;
    private static Tracked _editing;

    /// Called once per field as a page builds it.
    internal static void Track(CM_SettingsInputField field, CM_PageSettings page, Action resync)
    {
        // Each build prunes, so fields from destroyed pages do not pile up.
        Prune();
        // Tracking the same field again replaces its entry.
        Fields[field.Pointer] = new Tracked(field, resync);

        // Kept on one line, cut with an ellipsis rather than wrapped.
        if (field.m_text != null)
        {
            field.m_text.enableWordWrapping = false;
            field.m_text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        }

        var listeners = page?.m_clickAnywhereListeners;
        if (listeners is null)
            return; // Nothing to listen with.

        // One listener is shared by all fields, and it is added to a page's list only once.
        _listener ??= new ClickAwayListener();
        var listener = _listener.AsListener;
        if (!listeners.Contains(listener))
            listeners.Add(listener);
    }

    /// Shows a field's value, cut from the front to fit the box, or the empty text when there is none.
    internal static void Show(CM_SettingsInputField field, string value, string emptyText)
    {
        // Both values are set so the field itself sees no pending change.
        field.m_currentValue = value;
        field.m_lastValue = value;
        // Any scroll left from typing is cleared, since the cut text already begins at its tail.
        field.m_text.firstVisibleCharacter = 0;
        field.m_text.SetText(value.Length == 0 ? emptyText : TextTail.Fit(field.m_text, value));
    }

    /// Puts a field's shown text back in line with its stored value; false when the field is not tracked.
    internal static bool Refresh(CM_SettingsInputField field)
    {
        if (!Fields.TryGetValue(field.Pointer, out var tracked))
            return false;
        tracked.Resync();
        return true;
    }

    private static void Prune()
    {
        // Drops fields the game has destroyed.
        List<IntPtr> dead = null;
        // Dead pointers are gathered first, because removing while enumerating Fields throws.
        foreach (var (pointer, tracked) in Fields)
            if (tracked.Field == null)
                (dead ??= new List<IntPtr>()).Add(pointer);
        if (dead is null)
            return;

        foreach (var pointer in dead)
            Fields.Remove(pointer);
    }

    /// Passes a click anywhere on to every field that is reading, and saves those it closed.
    internal static void OnClickAnywhere(iCellMenuInputHandler inputHandler,
        Il2CppSystem.Collections.Generic.List<iCellMenuCursorItem> hoverItems)
    {
        // Collected first, since handling one can end its edit.
        List<Tracked> reading = null;
        foreach (var tracked in Fields.Values)
            if (tracked.Field != null && tracked.Field.m_readingActive)
                (reading ??= new List<Tracked>()).Add(tracked);
        if (reading is null)
            return;

        foreach (var tracked in reading)
        {
            tracked.Field.OnBtnPressAnywhere(inputHandler, hoverItems);
            // Only fields that this click closed are saved.
            if (!tracked.Field.m_readingActive)
                Commit(tracked);
        }
    }

    /// While a field is being edited, scrolls its text so the end of the draft stays in view.
    internal static void FollowTyping()
    {
        var tracked = _editing;
        if (tracked is null)
            return;

        var field = tracked.Field;
        if (field == null)
        {
            _editing = null;
            return;
        }

        // The reader closed along a route none of the patches saw.
        if (!field.m_readingActive)
        {
            Commit(tracked);
            return;
        }

        var draft = field.m_currentValue ?? string.Empty;
        // An unchanged draft needs no new measuring.
        if (draft == tracked.Typed)
            return;

        var starting = tracked.Typed is null;
        tracked.Typed = draft;
        try
        {
            // One extra character is measured after the draft, so the end keeps room past the last
            // typed character.
            var shown = draft + '_';
            var skip = TextTail.Skip(field.m_text, shown);
            if (starting)
                // The box still shows the stored value's cut tail; the whole draft goes in instead.
                field.m_text.text = draft;
            field.m_text.firstVisibleCharacter = skip;
        }
        catch (Exception ex)
        {
            // Following stops for this edit, but EndEdit still saves it when the reader closes.
            _editing = null;
            Plugin.Log.LogWarning($"Could not keep typed text in view: {ex.Message}");
        }
    }

    private static void Commit(Tracked tracked)
    {
        // Cleared first, so FollowTyping lets go even if saving throws.
        if (ReferenceEquals(_editing, tracked))
            _editing = null;

        var before = tracked.Baseline;
        // Taken and cleared before saving. A second commit for the same edit, from EndEdit, a
        // click or the SetNewValue postfix, then finds null and writes nothing.
        tracked.Baseline = null;

        var field = tracked.Field;
        try
        {
            var after = field.m_currentValue;
            // A null baseline means no edit was opened through BeginEdit. Unchanged text is never
            // written.
            if (before is not null && after != before)
                field.SetNewValue(after);
            tracked.Resync();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Saving a text field failed: {ex}");
        }
    }

    /// Notes the value an edit starts from when a tracked field opens its reader.
    [HarmonyPatch(typeof(CM_SettingsInputField), nameof(CM_SettingsInputField.OnBtnPress))]
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    private static void BeginEdit(CM_SettingsInputField __instance)
    {
        // A press while already reading is not the start of a new edit.
        if (__instance.m_readingActive)
            return;
        if (!Fields.TryGetValue(__instance.Pointer, out var tracked))
            return;

        // Resync runs first, so the baseline is the stored value and not the cut text on screen.
        tracked.Resync();
        tracked.Baseline = __instance.m_currentValue;
        // A null Typed tells FollowTyping that the edit has just begun.
        tracked.Typed = null;
        _editing = tracked;
    }

    [HarmonyPatch(typeof(CM_SettingsInputField), nameof(CM_SettingsInputField.SetNewValue))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void AfterNewValue(CM_SettingsInputField __instance)
    {
        if (!Fields.TryGetValue(__instance.Pointer, out var tracked))
            return;
        // The game has saved this value itself, so a later commit must not write it again.
        tracked.Baseline = null;
        tracked.Resync();
    }

    [HarmonyPatch(typeof(CM_SettingsInputField), nameof(CM_SettingsInputField.ResetValue))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void AfterReset(CM_SettingsInputField __instance)
    {
        if (Fields.TryGetValue(__instance.Pointer, out var tracked))
            tracked.Resync();
    }

    [HarmonyPatch(typeof(CM_SettingsInputField), nameof(CM_SettingsInputField.SetReadingActive))]
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    private static void EndEdit(CM_SettingsInputField __instance, bool active)
    {
        // Only a change from reading to not reading commits. Opening, or closing a reader that is
        // already closed, does nothing.
        if (active || !__instance.m_readingActive)
            return;
        if (!Fields.TryGetValue(__instance.Pointer, out var tracked))
            return;

        // Covers every route that ends the edit.
        Commit(tracked);
    }
}
