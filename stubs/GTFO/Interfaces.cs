// Stand-in for GTFO's menu interfaces (CellMenu.iCellMenu...), for running ModOptions outside the game.
namespace CellMenu;

/// Whatever the menu cursor can hover and press.
public class iCellMenuCursorItem : Il2CppSystem.Object
{
    public iCellMenuCursorItem(IntPtr pointer) : base(pointer)
    {
    }
}

/// The menu's input; nothing of it is used here.
public class iCellMenuInputHandler : Il2CppSystem.Object
{
    public iCellMenuInputHandler(IntPtr pointer) : base(pointer)
    {
    }
}

/// Told of every press in the page, wherever it lands.
public class iCellMenuCursorInputAnywhereItem : Il2CppSystem.Object
{
    public iCellMenuCursorInputAnywhereItem(IntPtr pointer) : base(pointer)
    {
    }

    public void OnBtnPressAnywhere(iCellMenuInputHandler inputHandler,
        Il2CppSystem.Collections.Generic.List<iCellMenuCursorItem> hoverItems) =>
        InvokeTarget(nameof(OnBtnPressAnywhere), inputHandler, hoverItems);
}

/// Told when the popup it opened is shown or hidden.
public class iCellMenuPopupController : Il2CppSystem.Object
{
    public iCellMenuPopupController(IntPtr pointer) : base(pointer)
    {
    }

    public void SetPopupVisible(bool visible) => InvokeTarget(nameof(SetPopupVisible), visible);
}
