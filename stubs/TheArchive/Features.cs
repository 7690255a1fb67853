// Stand-in for TheArchive's feature API (TheArchive.Core.FeaturesAPI), for running ModOptions outside the game.
using System.Reflection;
using System.Runtime.CompilerServices;
using TheArchive.Core.Attributes.Feature.Members;
using TheArchive.Core.Attributes.Feature.Settings;
using TheArchive.Core.FeaturesAPI.Components;
using TheArchive.Core.FeaturesAPI.Settings;
using TheArchive.Core.Localization;
using TheArchive.Utilities;

namespace TheArchive.Core.FeaturesAPI;

/// <summary>One block of settings in TheArchive's menu; its settings object sits in a static [FeatureConfig] property.</summary>
public abstract class Feature
{
    public abstract string Name { get; }

    public virtual string Description => string.Empty;

    /// <summary>True: the settings are listed right under the group title, not under the feature's own name.</summary>
    public virtual bool InlineSettingsIntoParentMenu => false;

    public List<FeatureSettingsHelper> SettingsHelpers { get; } = new();

    public virtual void Init()
    {
    }

    /// <summary>Called after the menu set one of the feature's settings.</summary>
    public virtual void OnFeatureSettingChanged(FeatureSetting setting)
    {
    }

    /// <summary>
    /// Asks TheArchive to save a settings object changed outside its menu. Only features without
    /// [DoNotSaveToConfig] are saved, and no stand-in feature is, so there is nothing to write.
    /// </summary>
    public void MarkSettingsDirty(object settings)
    {
    }
}

/// <summary>TheArchive's own side of a feature: its group, its localization text and its settings objects.</summary>
public sealed class FeatureInternal
{
    internal static readonly List<FeatureInternal> All = new();

    private FeatureInternal(Feature feature, FeatureGroup group)
    {
        Feature = feature;
        Group = group;
    }

    internal Feature Feature { get; }

    internal FeatureGroup Group { get; }

    internal string LocalizationText { get; private set; }

    internal static void Create(Feature feature, FeatureGroup group)
    {
        var entry = new FeatureInternal(feature, group);
        entry.LocalizationText = LocalFiles.LoadFeatureLocalizationText(feature);
        entry.LoadSettings();
        All.Add(entry);
        feature.Init();
    }

    /// <summary>Every feature gets new settings objects, as after a language switch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReloadAllFeatureSettings()
    {
        foreach (var entry in All)
        {
            entry.LoadSettings();
        }
    }

    /// <summary>Fills each static [FeatureConfig] property with a new instance of its type and lists its settings.</summary>
    private void LoadSettings()
    {
        Feature.SettingsHelpers.Clear();
        const BindingFlags statics = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        foreach (var property in Feature.GetType().GetProperties(statics).Where(p => p.IsDefined(typeof(FeatureConfig))))
        {
            property.SetValue(null, Activator.CreateInstance(property.PropertyType));
            Feature.SettingsHelpers.Add(new FeatureSettingsHelper(Feature, property.PropertyType, () => property.GetValue(null)));
        }
    }
}

/// <summary>The settings of one settings object, one per public property whose type TheArchive knows how to show.</summary>
public sealed class FeatureSettingsHelper
{
    private readonly Func<object> _instance;

    internal FeatureSettingsHelper(Feature feature, Type type, Func<object> instance)
    {
        Feature = feature;
        _instance = instance;
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => p.MetadataToken))
        {
            if (Create(property) is { } setting)
            {
                Settings.Add(setting);
            }
        }
    }

    public Feature Feature { get; }

    public List<FeatureSetting> Settings { get; } = new();

    /// <summary>The settings object as it is now: read each time, since a reload or a parent can replace it.</summary>
    public object Instance => _instance();

    private FeatureSetting Create(PropertyInfo property)
    {
        var type = property.PropertyType;
        if (type == typeof(FButton)) return new ButtonSetting(this, property);
        if (type == typeof(FLabel)) return new LabelSetting(this, property);
        if (type == typeof(bool)) return new BoolSetting(this, property);
        if (type == typeof(string)) return new StringSetting(this, property);
        if (type == typeof(float) && property.IsDefined(typeof(FSSlider))) return new NumberSetting(this, property);
        if (type.IsEnum) return new EnumSetting(this, property);
        if (type.IsClass) return new SubmenuSetting(this, property);
        return null;
    }
}

/// <summary>A title and description per language.</summary>
public sealed class GroupLocalization
{
    public Dictionary<Language, string> DisplayName { get; } = new();

    public Dictionary<Language, string> Description { get; } = new();
}

/// <summary>A titled block of features in the Mod Settings tab.</summary>
public sealed class FeatureGroup
{
    internal FeatureGroup(string identifier, GroupLocalization localization)
    {
        Identifier = identifier;
        Localization = localization;
    }

    public string Identifier { get; }

    public GroupLocalization Localization { get; }

    /// <summary>The title in the current language, else the identifier.</summary>
    public string Title => Localization.DisplayName.TryGetValue(LocalizationCoreService.CurrentLanguage, out var title) ? title : Identifier;
}

public static class FeatureGroups
{
    internal static readonly Dictionary<string, FeatureGroup> Groups = new();

    /// <summary>The group asked for last, which ArchiveMod gives the features of the module being registered.</summary>
    internal static FeatureGroup ModuleGroup { get; set; }

    public static FeatureGroup GetOrCreateModuleGroup(string identifier, GroupLocalization localization)
    {
        if (!Groups.TryGetValue(identifier, out var group))
        {
            Groups[identifier] = group = new FeatureGroup(identifier, localization);
        }

        return ModuleGroup = group;
    }
}

/// <summary>Every feature the loaded modules brought.</summary>
public sealed class FeatureManager
{
    public static FeatureManager Instance { get; internal set; } = new();

    public List<Feature> RegisteredFeatures { get; } = new();
}
