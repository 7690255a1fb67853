// Stand-in for TheArchive's setting components (TheArchive.Core.FeaturesAPI.Components), for running ModOptions outside the game.
using TMPro;

namespace TheArchive.Core.FeaturesAPI.Components;

/// <summary>A button in a settings object: its text and what a press runs.</summary>
public sealed class FButton
{
    public FButton(string text, string id, Action action, bool refreshSubMenu = false)
    {
        ButtonText = text;
        ButtonID = id;
        Callback = action;
        RefreshSubMenu = refreshSubMenu;
    }

    public string ButtonText { get; }

    public string ButtonID { get; }

    public Action Callback { get; }

    /// <summary>The menu is rebuilt after the press.</summary>
    public bool RefreshSubMenu { get; }
}

/// <summary>A line of text in a settings object.</summary>
public sealed class FLabel
{
    public FLabel(string text, string id = null)
    {
        LabelText = text;
        LabelID = id;
    }

    public string LabelText { get; }

    public string LabelID { get; }

    /// <summary>The text in the menu, once the menu has built the label.</summary>
    public TextMeshPro PrimaryText { get; set; }
}
