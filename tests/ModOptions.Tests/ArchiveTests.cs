/*
 * Checks the mode where TheArchive hosts the menu: with the integration key turned on, each
 * registered mod becomes a TheArchive feature. Each feature's generated settings model is copied
 * to and from the BepInEx entries, and presses in TheArchive's Mod Settings tab write back into
 * the .cfg. The helpers find the Example Mod feature, then its live model object through
 * ArchiveModel.Features, then a model property through ArchiveModel.Bindings by row label, and the
 * backing ConfigEntryBase through Registry.AllRows. OpenTab builds a fresh CM_PageSettings and
 * presses one tab; Row and Control read that page's shown window. Tests that need a step between
 * loading and Finish use LoadThen rather than Boot.Start.
 */
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using Example;
using ModOptions.Integration;
using TheArchive;
using TheArchive.Core.FeaturesAPI;
using TheArchive.Core.Localization;
using TheArchive.Features.Dev;
using TMPro;
using UnityEngine;
using Xunit;

namespace ModOptions.Tests;

/// <summary>With TheArchive installed and turned on, each mod is a feature in TheArchive's Mod Settings.</summary>
public class ArchiveTests
{
    /// <summary>
    /// The ModOptions .cfg text written before loading; setting the TheArchive key under
    /// [Integration] asks for archive mode.
    /// </summary>
    private const string ArchiveOn = "[Integration]\nTheArchive = true\n";

    [Fact]
    public void WithTheArchive_EachModIsAFeature_AndItsMenuEditsTheCfg()
    {
        // ArchiveMod is loaded beside ModOptions and the example so that archive mode can start;
        // root is the temp root whose cache folder is checked below.
        var root = Boot.Start(ArchiveOn, typeof(ModOptionsApi).Assembly, typeof(ExampleMod).Assembly, typeof(ArchiveMod).Assembly);

        Assert.True(Plugin.ArchiveMode);
        // Exactly these two features, in this order: ModOptions' own page first, then the example.
        Assert.Equal(["Mod Options", "Example Mod"], FeatureManager.Instance.RegisteredFeatures.Select(feature => feature.Name));
        // The generated feature's localization file lands in the cache, not beside a missing assembly file.
        Assert.True(File.Exists(Path.Combine(root, "cache", "ModOptions", "Localization", Feature().GetType().Name + "_Localization.json")));
        var page = OpenTab("Mod Settings");
        var enabled = Row(page, "Enabled");
        Assert.Equal("On", Control(enabled));

        // Pressing the toggle's button flips the entry from true to false, and the row's control
        // text follows.
        page.Press(enabled.m_inputAlign.GetComponentInChildren<CM_Item>());

        Assert.Equal(false, Entry("Enabled").BoxedValue);
        Assert.Equal("Off", Control(enabled));
    }

    [Fact]
    public void Model_CopiesBothWays_FillsSubObjects_AndReadsSlidersRounded()
    {
        StartWithExample();
        var model = Model();
        // 0.537 lies off the two decimals a Percent slider keeps, so the copy into the model must
        // round it.
        Entry("Volume").BoxedValue = 0.537f;
        Entry("Subtitles").BoxedValue = true;
        // With the sub-object cleared, the test shows that CopyFromConfig creates a new object for
        // it rather than only filling an existing one.
        Property(model, "More audio").SetValue(model, null);

        ArchiveModel.CopyFromConfig(model);

        var more = Property(model, "More audio").GetValue(model);
        // 0.537 rounds to 0.54, the same result SliderRow.Round gives for a Percent slider with no
        // step.
        Assert.Equal(0.54f, Property(model, "Volume").GetValue(model));
        Assert.Equal(true, Property(more, "Subtitles").GetValue(more));
        // 0.537 in the .cfg reads as the 0.54 the slider can hold, so it is no difference.
        Assert.False(ArchiveModel.DiffersFromConfig(model));

        Property(more, "Subtitles").SetValue(more, false);
        // The quotes and outer spaces are dropped on the way to the entry, which then holds Alpha.
        Property(model, "Call sign").SetValue(model, " \"Alpha\" ");
        // The Subtitles change alone already makes the model differ.
        Assert.True(ArchiveModel.DiffersFromConfig(model));
        ArchiveModel.CopyToConfig(model);

        Assert.Equal(false, Entry("Subtitles").BoxedValue);
        Assert.Equal("Alpha", Entry("Call sign").BoxedValue);
    }

    [Fact]
    public void MenuChange_WritesOnlyItsOwnSetting_AnUnknownChangeWritesThemAll()
    {
        StartWithExample();
        var model = Model();
        // Only the model changes here; the entry still holds true.
        Property(model, "Enabled").SetValue(model, false);
        var difficulty = Feature().SettingsHelpers.SelectMany(helper => helper.Settings).Single(setting => setting.DisplayName == "Difficulty");

        // Changing one named setting writes only Difficulty, so the stale false in the model's
        // Enabled does not reach its entry.
        difficulty.SetValue(ExampleMod.Difficulty.Hard);

        Assert.Equal(ExampleMod.Difficulty.Hard, Entry("Difficulty").BoxedValue);
        Assert.Equal(true, Entry("Enabled").BoxedValue);

        // A null setting stands for an unknown change, so the whole model is written and Enabled
        // becomes false.
        Feature().OnFeatureSettingChanged(null);

        Assert.Equal(false, Entry("Enabled").BoxedValue);
    }

    [Fact]
    public void OpenMenu_FollowsTheCfg_AndTheHooksKeepValuesSliderTextAndClickAwaySaves()
    {
        StartWithExample();
        var page = OpenTab("Mod Settings");

        Entry("Difficulty").BoxedValue = ExampleMod.Difficulty.Hard;
        // The entry is set directly, as an outside edit would be; RunUntil pumps frames until the
        // open row shows Hard.
        Assert.True(Boot.RunUntil(() => Control(Row(page, "Difficulty")) == "Hard"));

        // A language switch gives every feature a new settings object; the .cfg values are put back into it.
        ModLanguage.TrySetLanguage(Language.German);
        // Model() is read again because the switch replaced the object it returns.
        Assert.Equal(ExampleMod.Difficulty.Hard, Property(Model(), "Difficulty").GetValue(Model()));
        Assert.Equal("Hard", Control(Row(page, "Difficulty")));
        // The slider reads the row's own text, not the handle's 0-1 place.
        Assert.True(Boot.RunUntil(() => Control(Row(page, "Music delay (s)")) == "10 s"));

        var field = Row(page, "Call sign").GetComponentInChildren<CM_SettingsInputField>();
        // Pressing the field starts editing, and pressing null is a click on nothing, which must
        // commit the typed draft.
        page.Press(field);
        field.Type("Bravo");
        page.Press(null);

        Assert.Equal("Bravo", Entry("Call sign").BoxedValue);
    }

    [Fact]
    public void LateRegistration_IsWarnedOnce()
    {
        StartWithExample();

        var log = Boot.Log(() =>
        {
            // Registering after startup: two labels are added to the same late page, and the
            // assertion below allows the warning only once.
            var late = ModOptionsApi.Register("Late.Mod", "Late Mod");
            late.AddLabel("One");
            late.AddLabel("Two");
        });

        Assert.Single(Regex.Matches(log, "added settings after startup"));
    }

    [Fact]
    public void NothingAdded_FallsBackToTheTab_WithTheFailureNote()
    {
        // A file where TheArchive writes its localization folder: every module fails to register.
        var log = Boot.Log(() => LoadThen(() => File.WriteAllText(Path.Combine(Paths.CachePath, "ModOptions"), string.Empty)));

        Assert.Contains("No mod could be added to TheArchive's menu", log);
        // The failure shows both as a flag and as a note in the first row of the fallback tab.
        Assert.True(Plugin.ArchiveFailed);
        Assert.Contains("TheArchive integration failed", Row(OpenTab("Mod Options"), null).m_title.text);
    }

    [Fact]
    public void ALongLabel_OfAGeneratedFeature_GrowsItsRow()
    {
        // Four copies make a label far wider than one line.
        var text = string.Join(" ", Enumerable.Repeat("A label too long for one line of the menu.", 4));
        LoadThen(() => ModOptionsApi.Register("Test.Long", "Long").AddLabel(text));

        var row = Row(OpenTab("Mod Settings"), text);

        // A one-line row is 40 high (the MenuTests note test expects 40), so more than that means
        // the row grew for wrapped text.
        Assert.True(row.transform.TryCast<RectTransform>().sizeDelta.y > 40f);
        Assert.True(row.m_title.enableWordWrapping);
    }

    /// <summary>ModOptions and TheArchive loaded with the integration on; <paramref name="before"/> runs before Finished.</summary>
    private static void LoadThen(Action before)
    {
        // Every call gets a new temp root, so files from earlier tests never carry over.
        Boot.Reset();
        Paths.SetRoot(Path.Combine(Path.GetTempPath(), "modoptions-tests", Guid.NewGuid().ToString("N")));
        // The ModOptions .cfg is written before Load so that the plugin reads the integration as
        // on when it binds.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "Cyladex.ModOptions.cfg"), ArchiveOn);
        IL2CPPChainloader.Instance.Load([typeof(ModOptionsApi).Assembly, typeof(ArchiveMod).Assembly]);
        before();
        IL2CPPChainloader.Instance.Finish();
    }

    private static void StartWithExample() =>
        Boot.Start(ArchiveOn, typeof(ModOptionsApi).Assembly, typeof(ExampleMod).Assembly, typeof(ArchiveMod).Assembly);

    private static ArchiveFeatureBase Feature() =>
        FeatureManager.Instance.RegisteredFeatures.OfType<ArchiveFeatureBase>().Single(feature => feature.Name == "Example Mod");

    /// <summary>
    /// SettingsProperty is read with a null target, so it is static; after a language switch it
    /// returns the new object.
    /// </summary>
    private static object Model() => ArchiveModel.Features[Feature().GetType()].SettingsProperty.GetValue(null);

    /// <summary>The model's property bound to the row of that label.</summary>
    private static System.Reflection.PropertyInfo Property(object model, string label) =>
        ArchiveModel.Bindings[model.GetType()].First(binding => binding.Row.Label == label).Property;

    /// <summary>
    /// Rows with no entry are skipped, so a label or button with the same text is not picked.
    /// </summary>
    private static ConfigEntryBase Entry(string label) =>
        Registry.AllRows(ModOptionsApi.Mods.Single(mod => mod.Guid == ExampleMod.GUID)).First(row => row.Label == label && row.Entry != null).Entry;

    private static CM_PageSettings OpenTab(string tab)
    {
        // A new page on each call, so windows opened earlier do not affect what is shown.
        var page = new GameObject("CM_PageSettings").AddComponent<CM_PageSettings>();
        page.Setup();
        page.Press(page.Tabs.Single(button => button.GetComponentInChildren<TextMeshPro>().text == tab));
        return page;
    }

    /// <summary>The shown window's row of that title; null: its first row.</summary>
    private static CM_SettingsItem Row(CM_PageSettings page, string title) =>
        page.ShownWindow.GetComponentsInChildren<CM_SettingsItem>().First(row => title == null || row.m_title.text == title);

    /// <summary>
    /// Reads only the first TextMeshPro under the row's input area, which is the toggle's,
    /// selector's or slider's value text.
    /// </summary>
    private static string Control(CM_SettingsItem row) => row.m_inputAlign.GetComponentInChildren<TextMeshPro>().text;
}
