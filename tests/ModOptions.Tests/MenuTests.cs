/*
 * Tests the Mod Options tab used without TheArchive. The constructor boots ModOptions with the
 * example, sets up game data and builds a new settings page, so each test starts clean. Tests
 * press tabs, buttons, popup entries, sliders and fields as a player would, then read both the row
 * text and the example's ConfigEntry. Rows and Popup list the active items of the shown and popup
 * windows; Row matches on the plain title; Button is the first CM_Item in a row's input area;
 * Control joins every text shown there.
 */
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using CellMenu;
using Example;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using ModOptions.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace ModOptions.Tests;

/// <summary>The Mod Options tab in the game's settings page, pressed as the player (or the start) does.</summary>
public class MenuTests
{
    private readonly string _root;
    private readonly CM_PageSettings _page;

    /// <summary>BepInEx loads ModOptions and the example, then the game sets up its data and its settings page.</summary>
    public MenuTests()
    {
        // A null config text leaves ModOptions on its defaults; _root locates the example's .cfg.
        _root = Boot.Start(null, typeof(ModOptionsApi).Assembly, typeof(ExampleMod).Assembly);
        GameDataInit.Initialize();
        _page = new GameObject("CM_PageSettings").AddComponent<CM_PageSettings>();
        _page.Setup();
    }

    [Fact]
    public void Tab_ListsEachMod_AndOpensItsWindows_WithSubPagesAndBack()
    {
        // The Mod Options tab comes after the game's own tabs, so it is Tabs[2] here and
        // Tabs.Last() in OpenExample.
        Assert.Equal(["Display", "Sound", "Mod Options"], _page.Tabs.Select(Text));

        _page.Press(_page.Tabs[2]);

        Assert.Equal("Mod Options", _page.ShownWindow.m_header.text);
        // A mod row is a button that opens that mod's window.
        Assert.Equal("Open >", Control(Row("Example Mod")));
        Assert.Contains(Rows(), row => row.m_title.text == "<b>INFO</b>");

        OpenExample();

        Assert.Equal("Example Mod", _page.ShownWindow.m_header.text);
        // The first row of a mod window is the back button.
        Assert.Equal("< Back", Control(Rows().First()));
        Assert.Contains("On", Control(Row("Enabled")));
        Assert.StartsWith(Visuals.RestartMarker, Row("Difficulty").m_title.text);
        Assert.Contains(Visuals.RestartNote, Row("Difficulty").TooltipInfo.TooltipText);
        Assert.Equal("Normal", Plain(Control(Row("Difficulty"))));
        Assert.Equal("(none)", Control(Row("Call sign")));
        // The slider's value text appears only after a frame, so one is run before it is read.
        Frames.Run();
        Assert.Equal("10 s", Control(Row("Music delay")));
        Assert.Single(Rows(), row => Control(row) == "Browse...");
        Assert.Contains(Rows(), row => row.m_title.text == "Thanks for trying the example.");

        // A sub-page's header is the mod name, a colon, then the page name.
        _page.Press(Button(Row("More audio")));
        Assert.Equal("Example Mod: More audio", _page.ShownWindow.m_header.text);
        Assert.Contains("Off", Control(Row("Subtitles")));

        _page.Press(Button(Rows().First()));
        Assert.Equal("Example Mod", _page.ShownWindow.m_header.text);
    }

    [Fact]
    public void EachKindOfRow_WritesItsEntry_AndTheCfgIsSaved()
    {
        OpenExample();

        _page.Press(Button(Row("Enabled")));
        Assert.Equal(false, Entry("General", "Enabled").BoxedValue);
        Assert.Contains("Off", Control(Row("Enabled")));

        _page.Press(Button(Row("Difficulty")));
        var entries = Popup();
        // Only the current value, Normal, is marked with a color tag.
        Assert.Equal(["Easy", "Normal", "Hard"], entries.Select(entry => Plain(Text(entry))));
        Assert.Equal([false, true, false], entries.Select(entry => Text(entry).Contains("<color=")));
        _page.Press(entries[2]);
        Assert.Equal(ExampleMod.Difficulty.Hard, Entry("General", "Difficulty").BoxedValue);
        // Picking an entry writes the entry and closes the popup.
        Assert.False(_page.m_popupWindow.gameObject.activeSelf);
        Assert.Equal("Hard", Plain(Control(Row("Difficulty"))));
        // Opened again, the list holds this opening's entries only.
        _page.Press(Button(Row("Difficulty")));
        Assert.Equal(3, _page.m_popupWindow.GetComponentsInChildren<CM_Item>(true).Length);
        // Picks Hard again, which leaves the value as it was and closes the popup.
        _page.Press(Popup()[2]);

        // A drag to 0.25 of the track gives 0.25 on the 0 to 1 Volume range.
        Row("Volume").GetComponentInChildren<CM_SettingScrollReceiver>().Drag(0.25f);
        Assert.Equal(0.25f, Entry("Audio", "Volume").BoxedValue);
        Frames.Run();
        // Shown as a percent after the next frame refreshes the text.
        Assert.Equal("25%", Control(Row("Volume")));

        _page.Press(Button(Row("Call sign")));
        Field("Call sign").Type("Alpha 2");
        Field("Call sign").Enter();
        Assert.Equal("Alpha 2", Entry("General", "CallSign").BoxedValue);

        // Reset puts the entries back to their defaults, here 0.8 for Volume.
        _page.Press(Button("Reset"));
        Assert.Equal(0.8f, Entry("Audio", "Volume").BoxedValue);

        var cfg = Path.Combine(_root, "config", ExampleMod.GUID + ".cfg");
        // The save is delayed, so frames are pumped until all three values are in the file.
        Assert.True(Boot.RunUntil(() => File.ReadAllText(cfg).Contains("Enabled = false")
                                        && File.ReadAllText(cfg).Contains("Difficulty = Hard")
                                        && File.ReadAllText(cfg).Contains("CallSign = Alpha 2")));
    }

    [Fact]
    public void Browse_OffWindows_SaysThePickerIsWindowsOnly()
    {
        // On Windows the picker opens, so there is nothing to check there.
        if (OperatingSystem.IsWindows())
            return;
        OpenExample();

        var log = Boot.Log(() => _page.Press(Button("Browse...")));

        Assert.Contains("only available on Windows", log);
    }

    [Fact]
    public void ARowWhoseBuildThrows_IsDropped_AndTheRestShow()
    {
        // Text inputs of this page lack their field, so every text row fails to build.
        var build = _page.m_settingsItemPrefab.Builder;
        // Wraps the row builder so each built row gets a text-input prefab whose builder yields an
        // empty GameObject.
        _page.m_settingsItemPrefab.Builder = () =>
        {
            var item = build();
            item.GetComponent<CM_SettingsItem>().m_textInputPrefab = new GameObject("Broken") { Builder = () => new GameObject() };
            return item;
        };

        var log = Boot.Log(OpenExample);

        Assert.Contains("Settings row 'Call sign' failed", log);
        Assert.DoesNotContain(Rows(), row => row.m_title.text == "Call sign");
        // The rows built before and after the failed one still work.
        Assert.Contains("On", Control(Row("Enabled")));
    }

    [Fact]
    public void ANote_ThatFitsItsRow_KeepsTheRowHeight()
    {
        // A title box shorter than the row minus its padding, and a line a little taller than the box.
        var build = _page.m_settingsItemPrefab.Builder;
        _page.m_settingsItemPrefab.Builder = () =>
        {
            var item = build();
            var title = item.GetComponent<CM_SettingsItem>().m_title;
            // A 20-point line in a box only 10 high.
            title.fontSize = 20f;
            title.rectTransform.sizeDelta = new Vector2(500f, 10f);
            return item;
        };

        OpenExample();

        // 40 is the normal row height, which the note keeps.
        Assert.Equal(40f, Row("Thanks for trying the example.").transform.TryCast<RectTransform>().sizeDelta.y);
    }

    [Fact]
    public void TextOnEnter_IsWrittenOnce_AndALongValueShowsItsTail()
    {
        OpenExample();
        var entry = (ConfigEntry<string>)Entry("General", "CallSign");
        var writes = 0;
        // Swaps in a receiver that counts its writes, so a second write on Enter would show.
        Field("Call sign").m_stringReceiver = new StringInputReceiver(() => entry.Value, text => { writes++; entry.Value = text; }).AsReceiver;
        // 83 characters, longer than the field can show.
        var value = new string('x', 80) + "END";

        _page.Press(Button(Row("Call sign")));
        Field("Call sign").Type(value);
        Field("Call sign").Enter();

        Assert.Equal(1, writes);
        Assert.Equal(value, entry.Value);
        // The shown text starts with "..." and keeps the end of the value.
        Assert.Matches(@"^\.\.\.x+END$", Field("Call sign").m_text.text);
    }

    [Fact]
    public void ADraft_IsSavedByAClickElsewhere_AndByLeavingTheWindow()
    {
        OpenExample();

        _page.Press(Button(Row("Call sign")));
        Field("Call sign").Type("Bravo");
        _page.Press(null);
        Assert.Equal("Bravo", Entry("General", "CallSign").BoxedValue);
        // The outside click also ends the field's reading.
        Assert.False(Field("Call sign").m_readingActive);

        _page.Press(Button(Row("Call sign")));
        Field("Call sign").Type("X");
        _page.ShowSettingsWindow(_page.m_allSettingsWindows[0]);
        // Switching windows commits the draft; typing appended X to the held Bravo.
        Assert.Equal("BravoX", Entry("General", "CallSign").BoxedValue);
    }

    [Fact]
    public void OpenWindows_FollowChangesMadeElsewhere_AndTheUppercaseOption()
    {
        OpenExample();
        Assert.True(Row("Enabled").m_title.fontStyle.HasFlag(FontStyles.UpperCase));

        Entry("General", "Enabled").BoxedValue = false;
        Plugin.UppercaseLabels.Value = false;
        // The open window picks up both changes only on the next frame.
        Frames.Run();

        Assert.Contains("Off", Control(Row("Enabled")));
        Assert.False(Row("Enabled").m_title.fontStyle.HasFlag(FontStyles.UpperCase));
    }

    private void OpenExample()
    {
        _page.Press(_page.Tabs.Last());
        _page.Press(Button(Row("Example Mod")));
    }

    /// <summary>
    /// Reads the entry straight from the example plugin's Config by section and key, so it does not
    /// depend on the menu rows.
    /// </summary>
    private static ConfigEntryBase Entry(string section, string key) =>
        BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins[ExampleMod.GUID].Instance.Config[new ConfigDefinition(section, key)];

    private List<CM_SettingsItem> Rows() => Items(_page.ShownWindow).OfType<CM_SettingsItem>().ToList();

    private List<CM_Item> Popup() => Items(_page.m_popupWindow).ToList();

    /// <summary>The items a window lists, while it is shown.</summary>
    private static IEnumerable<CM_Item> Items(CM_ScrollWindow window) =>
        !window.gameObject.activeInHierarchy ? [] :
            window.ContentItems.Select(content => Il2CppObjectBase.Resolve(content.Pointer)).OfType<CM_Item>()
                .Where(item => item != null && item.gameObject.activeSelf);

    private CM_SettingsItem Row(string title) => Rows().First(row => Plain(row.m_title.text) == title);

    private CM_SettingsInputField Field(string title) => Row(title).GetComponentInChildren<CM_SettingsInputField>();

    private static CM_Item Button(CM_SettingsItem row) => row.m_inputAlign.GetComponentInChildren<CM_Item>();

    private CM_Item Button(string text) => Rows().Select(Button).First(button => button != null && Text(button) == text);

    private static string Control(CM_SettingsItem row) =>
        string.Join(" ", row.m_inputAlign.GetComponentsInChildren<TextMeshPro>().Select(text => text.text));

    private static string Text(CM_Item item) => item.GetComponentInChildren<TextMeshPro>().text;

    /// <summary>The text without the restart mark and rich-text tags.</summary>
    private static string Plain(string text) => Regex.Replace(text.Replace(Visuals.RestartMarker, ""), "<[^>]*>", string.Empty);
}
