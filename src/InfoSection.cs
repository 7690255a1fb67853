using System;
using System.Collections.Generic;

namespace ModOptions;

/// <summary>
/// The info section of your mod's page: the things it shows about itself.
/// </summary>
public sealed class InfoSection
{
    /// <summary>
    /// Rows made here get the mod's page as their page, so their restart marks follow that mod's
    /// hot reload setting. They are kept in this list only, not in the page's own rows.
    /// </summary>
    private readonly ModPage _mod;
    private readonly List<SettingRow> _rows = [];

    internal InfoSection(ModPage mod)
    {
        _mod = mod;
    }

    /// <summary>
    /// Whether the section shows the version line.
    /// </summary>
    internal bool ShowsVersionLine { get; private set; } = true;

    internal IReadOnlyList<SettingRow> Rows => _rows;

    /// <summary>
    /// A line of text. Give it a description to show a second, duller line under the first.
    /// </summary>
    public LabelRow AddLabel(string text, string? description = null)
    {
        return Add(SettingsPage.CreateLabel(_mod, text, description));
    }

    /// <summary>
    /// Opens a link in the browser, such as the patch notes.
    /// </summary>
    public ButtonRow AddLink(string label, string buttonText, string url, string? description = null)
    {
        return Add(SettingsPage.CreateLink(_mod, label, buttonText, url, description));
    }

    /// <summary>
    /// A button with your own line of text and your own code behind it.
    /// </summary>
    public ButtonRow AddButton(string label, string buttonText, Action onClick, string? description = null)
    {
        return Add(SettingsPage.CreateButton(_mod, label, buttonText, onClick, description));
    }

    /// <summary>
    /// Whether the section shows the version line. Turn that off when you fill the section yourself, with your
    /// own words about the version.
    /// </summary>
    public InfoSection ShowVersionLine(bool show)
    {
        ShowsVersionLine = show;
        return this;
    }

    /// <summary>
    /// Stores the row before reporting it, the same order SettingsPage uses, and returns it for the
    /// fluent calls.
    /// </summary>
    private T Add<T>(T row) where T : SettingRow
    {
        _rows.Add(row);
        Registry.OnRowAdded(row);
        return row;
    }
}
