// Stand-in for GTFO's global menu types (input receivers, scroll content, gui layer, enums), for running ModOptions outside the game.
using CellMenu;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

/// A text setting's owner, seen through the game's interface: calls reach the object behind the pointer.
public class iStringInputReceiver : Il2CppSystem.Object
{
    public iStringInputReceiver(IntPtr pointer) : base(pointer)
    {
    }

    public string GetStringValue(eCellSettingID setting) => (string)InvokeTarget(nameof(GetStringValue), setting);

    public string SetStringValue(eCellSettingID setting, string value) =>
        (string)InvokeTarget(nameof(SetStringValue), setting, value);
}

/// A number setting's owner; sliders hand it their 0-1 position.
public class iFloatInputReceiver : Il2CppSystem.Object
{
    public iFloatInputReceiver(IntPtr pointer) : base(pointer)
    {
    }

    public float GetFloatValue(eCellSettingID setting) => (float)InvokeTarget(nameof(GetFloatValue), setting);

    public float SetFloatValue(eCellSettingID setting, float value) =>
        (float)InvokeTarget(nameof(SetFloatValue), setting, value);
}

/// Anything a scroll window can list; the window reaches the item through the pointer.
public class iScrollWindowContent : Il2CppSystem.Object
{
    public iScrollWindowContent(IntPtr pointer) : base(pointer)
    {
    }
}

/// The menu's layer of laid-out objects.
public class GuiLayer : Il2CppSystem.Object
{
    /// A copy of the prefab under parent, placed at position; its menu component is returned.
    public RectTransformComp AddRectComp(GameObject prefab, GuiAnchor anchor, Vector2 position, Transform parent)
    {
        var copy = UnityEngine.Object.Instantiate(prefab, parent);
        copy.transform.TryCast<RectTransform>().anchoredPosition = position;
        return copy.GetComponent<RectTransformComp>();
    }
}

public enum GuiAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    MidCenter,
}

public enum eCellSettingID
{
    None,
}

public enum eSettingInputType
{
    Toggle,
    Slider,
    InputField,
    EnumDropdown,
}

public enum eDisplayFloatValueAs
{
    Int,
    Float1,
    Float2,
    Float3,
    Percent,
}

public enum eInputFieldFormat
{
    Any,
    Alpha,
}

public enum eSettingsSubMenuId
{
    SubMenu_None,
    SubMenu_Display,
    SubMenu_Sound,
}

public enum TooltipPositionType
{
    Mouse,
    Item,
}
