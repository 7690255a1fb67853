using CellMenu;
using UnityEngine;

namespace ModOptions.UI;

/// One choice picked from a pop-up list: a button showing the current state. Pressing it raises the game's own
/// list, anchored to the button, naming every state with the current one marked. Enum-valued options only.
internal sealed class DropdownView : RowView
{
    /// <summary>
    /// Only enum-valued options reach this view, since the pop-up is filled from every value of the
    /// row's enum type.
    /// </summary>
    private readonly DropdownRow _row;
    private CM_Item _button;
    private TMPro.TextMeshPro _text;
    private GameObject _popupEntryPrefab;
    private Transform _popupAnchor;

    internal DropdownView(DropdownRow row) : base(row.Label, row.Tooltip, row.NeedsRestart) => _row = row;

    internal override BepInEx.Configuration.ConfigEntryBase Entry => _row.Entry;

    protected override void Build(CM_SettingsItem item)
    {
        var control = SpawnControl(item.m_enumDropdownInputPrefab, item.m_inputAlign);
        // The prefab's own dropdown behaviour is replaced by a plain button.
        var original = control.GetComponent<CM_SettingsEnumDropdownButton>();
        // Read before the component is destroyed. ShowOptions reuses both, and does nothing when
        // the prefab is missing.
        _popupEntryPrefab = original.m_popupItemPrefab;
        _popupAnchor = original.m_popupWindowAlign;
        // It is disabled as well as destroyed, because Unity only destroys a component at the end
        // of the frame.
        original.enabled = false;
        UnityEngine.Object.Destroy(original);
        _button = control.AddComponent<CM_Item>();
        _button.Setup();
        SizeCollider(control);

        // The plate behind the value.
        var plate = control.transform.Find("Background");
        // With no plate, nothing is excluded and the first text found becomes the value label.
        if (plate != null)
            UnityEngine.Object.Destroy(plate.gameObject);

        // The value label is the text not under that plate.
        _text = control.GetComponentsInChildren<TMPro.TextMeshPro>(true)
            .FirstOrDefault(text => plate == null || !text.transform.IsChildOf(plate));

        Visuals.SetItemColor(_button, Visuals.Choice);
        IgnoreRowClicks(item);
        Visuals.SetClick(_button, _ => ShowOptions());
    }

    protected override void ApplyControlCase() => Visuals.ApplyCaps(_text);

    /// Raises the game's own small pop-up list, anchored to the control, to choose from every state.
    private void ShowOptions()
    {
        if (_popupEntryPrefab == null)
            return; // No game list to reuse.

        // Read once per opening, so only this one value is marked. Each choice writes its own
        // value and relabels the button.
        var current = _row.Entry.BoxedValue;
        var options = Enum.GetValues(_row.EnumType)
            .Cast<object>()
            .Select(value => (_row.Format(value), object.Equals(value, current),
                (Action)(() => { _row.Entry.BoxedValue = value; Refresh(); })));
        Page.ShowPopup(_popupEntryPrefab, _popupAnchor, _row.Label, options);
    }

    /// <summary>
    /// _button is null until Build has run, so a refresh before that does nothing.
    /// </summary>
    internal override void Refresh() => _button?.SetText(_row.Format(_row.Entry.BoxedValue));
}
