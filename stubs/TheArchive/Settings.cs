// Stand-in for TheArchive's settings (TheArchive.Core.FeaturesAPI.Settings), for running ModOptions outside the game.
using System.Reflection;
using CellMenu;
using TheArchive.Core.Attributes.Feature.Settings;
using TheArchive.Core.FeaturesAPI.Components;

namespace TheArchive.Core.FeaturesAPI.Settings;

/// <summary>One property of a settings object, as the menu shows and edits it.</summary>
public abstract class FeatureSetting
{
    protected FeatureSetting(FeatureSettingsHelper helper, PropertyInfo prop)
    {
        Helper = helper;
        Prop = prop;
        DisplayName = prop.GetCustomAttribute<FSDisplayName>()?.DisplayName ?? prop.Name;
        Description = prop.GetCustomAttribute<FSDescription>()?.Description;
        Header = prop.GetCustomAttribute<FSHeader>();
    }

    public FeatureSettingsHelper Helper { get; }

    public PropertyInfo Prop { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public FSHeader Header { get; }

    /// <summary>The menu row, set when the menu builds it.</summary>
    public CM_SettingsItem CM_SettingsItem { get; set; }

    public object GetValue() => Prop.GetValue(Helper.Instance);

    /// <summary>Sets the property, then tells the feature.</summary>
    public void SetValue(object value)
    {
        Prop.SetValue(Helper.Instance, value);
        Helper.Feature.OnFeatureSettingChanged(this);
    }
}

public sealed class BoolSetting : FeatureSetting
{
    internal BoolSetting(FeatureSettingsHelper helper, PropertyInfo prop) : base(helper, prop)
    {
    }
}

public sealed class StringSetting : FeatureSetting
{
    internal StringSetting(FeatureSettingsHelper helper, PropertyInfo prop) : base(helper, prop) =>
        MaxLength = prop.GetCustomAttribute<FSMaxLength>()?.MaxLength ?? 50;

    public int MaxLength { get; }
}

public sealed class NumberSetting : FeatureSetting
{
    internal NumberSetting(FeatureSettingsHelper helper, PropertyInfo prop) : base(helper, prop) =>
        Slider = prop.GetCustomAttribute<FSSlider>();

    public FSSlider Slider { get; }
}

public sealed class EnumSetting : FeatureSetting
{
    internal EnumSetting(FeatureSettingsHelper helper, PropertyInfo prop) : base(helper, prop)
    {
    }

    internal string[] Options => Enum.GetNames(Prop.PropertyType);

    public string GetCurrentEnumKey() => GetValue()?.ToString();

    internal void SetValueByKey(string key) => SetValue(Enum.Parse(Prop.PropertyType, key));
}

/// <summary>A nested settings object, shown in a window of its own.</summary>
public sealed class SubmenuSetting : FeatureSetting
{
    internal SubmenuSetting(FeatureSettingsHelper helper, PropertyInfo prop) : base(helper, prop) =>
        SettingsHelper = new FeatureSettingsHelper(helper.Feature, prop.PropertyType, () => prop.GetValue(helper.Instance));

    public FeatureSettingsHelper SettingsHelper { get; }
}

public sealed class LabelSetting : FeatureSetting
{
    internal LabelSetting(FeatureSettingsHelper helper, PropertyInfo prop) : base(helper, prop)
    {
    }

    public FLabel FComponent => (FLabel)GetValue();
}

public sealed class ButtonSetting : FeatureSetting
{
    internal ButtonSetting(FeatureSettingsHelper helper, PropertyInfo prop) : base(helper, prop)
    {
    }

    public FButton FComponent => (FButton)GetValue();
}
