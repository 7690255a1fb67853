// Stand-in for BepInEx's config entries and their parts (BepInEx.Configuration), for running ModOptions outside the game.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BepInEx.Configuration;

/// <summary>A setting's place in a .cfg: its [Section] and its Key.</summary>
public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    /// <summary>Both names are written into the file as they are, so what would break a line
    /// or be read back differently is refused.</summary>
    private static readonly char[] Invalid = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

    public ConfigDefinition(string section, string key)
    {
        Check(section, nameof(section));
        Check(key, nameof(key));
        Section = section;
        Key = key;
    }

    public string Section { get; }

    public string Key { get; }

    private static void Check(string name, string parameter)
    {
        if (name == null)
            throw new ArgumentNullException(parameter);
        if (name.IndexOfAny(Invalid) >= 0 || name.Trim() != name)
            throw new ArgumentException($"'{name}' can't be used in a .cfg: no = \\n \\t \\ \" ' [ ] and no whitespace at either end.", parameter);
    }

    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

    public override int GetHashCode() => HashCode.Combine(Section, Key);

    public override string ToString() => $"{Section}.{Key}";
}

/// <summary>What the .cfg says above a setting, and the values it may take.</summary>
public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }

    public AcceptableValueBase AcceptableValues { get; }
}

/// <summary>Limits on a setting's values: every value assigned is passed through Clamp.</summary>
public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }

    public abstract object Clamp(object value);

    /// <summary>The comment line Save writes above the setting.</summary>
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue.CompareTo(minValue) < 0)
            throw new ArgumentException("The maximum is below the minimum.", nameof(maxValue));
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }

    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        var typed = (T)value;
        return typed.CompareTo(MinValue) < 0 ? MinValue : typed.CompareTo(MaxValue) > 0 ? MaxValue : typed;
    }

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {ValueText.Write(MinValue)} to {ValueText.Write(MaxValue)}";
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

    public ConfigEntryBase ChangedSetting { get; }
}

/// <summary>One bound setting of a <see cref="ConfigFile"/>, whatever its type.</summary>
public abstract class ConfigEntryBase
{
    private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
                                      object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }

    public ConfigDefinition Definition { get; }

    public ConfigDescription Description { get; }

    public Type SettingType { get; }

    public object DefaultValue { get; }

    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => ValueText.Write(BoxedValue);

    /// <summary>Throws (FormatException, OverflowException or ArgumentException) on text that is
    /// not a value of <see cref="SettingType"/>; the value is then left as it was.</summary>
    public void SetSerializedValue(string value) => BoxedValue = ValueText.Read(value, SettingType);

    private protected object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

    internal abstract void RaiseSettingChanged();

    /// <summary>The comment lines Save writes above <c>Key = value</c>.</summary>
    internal void WriteComments(StringBuilder text)
    {
        if (Description.Description.Length > 0)
            foreach (var line in Description.Description.Split('\n'))
                text.Append("## ").AppendLine(line.TrimEnd('\r'));
        text.Append("# Setting type: ").AppendLine(SettingType.Name);
        text.Append("# Default value: ").AppendLine(ValueText.Write(DefaultValue));
        if (Description.AcceptableValues != null)
            text.AppendLine(Description.AcceptableValues.ToDescriptionString());
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _value = (T)Clamp(value);
    }

    /// <summary>Raised after the value changed, before the file's own SettingChanged.</summary>
    public event EventHandler SettingChanged;

    /// <summary>Clamped to the acceptable values; assigning the value it already has raises nothing.</summary>
    public T Value
    {
        get => _value;
        set
        {
            value = (T)Clamp(value);
            if (Equals(_value, value))
                return;
            _value = value;
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    internal override void RaiseSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>How each supported type is written in and read from a .cfg: invariant culture, and
/// strings escaped so a value stays on its line.</summary>
internal static class ValueText
{
    internal static bool Supports(Type type) =>
        type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type.IsEnum;

    internal static string Write(object value) => value switch
    {
        null => "",
        bool flag => flag ? "true" : "false",
        string text => text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    internal static object Read(string text, Type type)
    {
        if (type == typeof(string))
            return Unescape(text);
        if (type == typeof(bool))
            return bool.Parse(text);
        if (type == typeof(int))
            return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (type == typeof(float))
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        var value = Enum.Parse(type, text, ignoreCase: true);
        // A bare number parses to any enum; only flags may hold values that have no name.
        if (!type.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(type, value))
            throw new ArgumentException($"'{text}' is not a value of {type.Name}.");
        return value;
    }

    /// <summary>False on text Read can't parse, so a bad line in a file keeps the value as it is.</summary>
    internal static bool TryRead(string text, Type type, out object value)
    {
        try
        {
            value = Read(text, type);
            return true;
        }
        catch (Exception error) when (error is FormatException or OverflowException or ArgumentException)
        {
            value = null;
            return false;
        }
    }

    /// <summary>\\ \n \r \t back to their characters; any other backslash stays, so a hand-written
    /// Windows path like C:\Games reads as written.</summary>
    private static string Unescape(string text) =>
        Regex.Replace(text, @"\\([\\nrt])", match => match.Groups[1].Value switch
        {
            "n" => "\n",
            "r" => "\r",
            "t" => "\t",
            _ => "\\",
        });
}
