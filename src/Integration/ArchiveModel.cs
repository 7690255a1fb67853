using System.Reflection;
using BepInEx.Configuration;

namespace ModOptions.Integration;

// The generated pages and how each of their fields is read from and written to the config.
internal static class ArchiveModel
{
    // Pages by generated page type.
    internal static readonly Dictionary<Type, FeatureInfo> Features = [];

    // Pages by settings type; the instance hooks look a page's fields up through these.
    internal static readonly Dictionary<Type, List<Binding>> Bindings = [];

    // Named callbacks by key.
    internal static readonly Dictionary<string, (string Text, Action OnClick)> Buttons = [];

    // Per page: its config entries, so a change notification can be matched to it.
    internal sealed record FeatureInfo(
        ModPage Mod,
        PropertyInfo SettingsProperty)
    {
        /// <summary>
        /// Built once when the record is created. Rows without an entry are dropped.
        /// </summary>
        internal HashSet<ConfigEntryBase> Entries { get; } =
            [.. Registry.AllRows(Mod).Select(row => row.Entry).OfType<ConfigEntryBase>()];
    }

    // A settings property and the row it is bound to.
    internal sealed record Binding(PropertyInfo Property, SettingRow Row);

    /// <summary>
    /// The property is matched by name within its declaring type, and the first binding wins. The
    /// result is null when that type has no bindings.
    /// </summary>
    internal static SettingRow? RowOf(PropertyInfo property) =>
        property.DeclaringType is { } type &&
        Bindings.TryGetValue(type, out List<Binding>? bindings)
            ? bindings.Find(binding => binding.Property.Name == property.Name)?.Row
            : null;

    // Nested pages fill the sub-object instead of being overwritten, and a value that is absent
    // from the config keeps its field initialiser.
    internal static void CopyFromConfig(object model)
    {
        foreach (Binding binding in BindingsOf(model))
        {
            if (binding.Row is SubPageRow)
            {
                // A missing sub-object is created with its parameterless constructor and stored
                // before it is filled.
                object nested = binding.Property.GetValue(model) ?? Activator.CreateInstance(binding.Property.PropertyType)!;
                binding.Property.SetValue(model, nested);
                CopyFromConfig(nested);
                continue;
            }
            // A null config value keeps the field as it is. An equal value is not set again, so
            // the setter does not run for nothing.
            if (FromConfig(binding.Row) is { } value &&
                !Equals(binding.Property.GetValue(model), value))
            {
                binding.Property.SetValue(model, value);
            }
        }
    }

    internal static void CopyToConfig(object model)
    {
        foreach (Binding binding in BindingsOf(model))
        {
            object? value = binding.Property.GetValue(model);
            if (binding.Row is SubPageRow)
            {
                if (value is not null)
                {
                    CopyToConfig(value);
                }
                continue;
            }
            WriteToConfig(binding.Row, value);
        }
    }

    // Text is written trimmed of whitespace and surrounding quotes.
    internal static void WriteToConfig(SettingRow row, object? value)
    {
        switch (row)
        {
            // Each row accepts only its own value type. A null or mismatched value writes nothing.
            // Text, picker, toggle and dropdown rows are assumed to have an entry.
            case SliderRow slider when value is float number:
                slider.Write(number);
                break;
            case TextRow or FilePickerRow when value is string text:
                // Whitespace is trimmed before quotes. Example: `  "abc" ` is stored as `abc`.
                SetIfDifferent(row.Entry!, text.Trim().Trim('"'));
                break;
            case ToggleRow or DropdownRow when value is not null:
                SetIfDifferent(row.Entry!, value);
                break;
        }
    }

    internal static bool DiffersFromConfig(object model)
    {
        foreach (Binding binding in BindingsOf(model))
        {
            object? value = binding.Property.GetValue(model);
            if (binding.Row is SubPageRow)
            {
                // A null sub-object never counts as a difference.
                if (value is not null && DiffersFromConfig(value))
                {
                    return true;
                }
                continue;
            }
            if (!Equals(value, FromConfig(binding.Row)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A model type with no bindings copies nothing and never differs from the config.
    /// </summary>
    private static IEnumerable<Binding> BindingsOf(object model) =>
        Bindings.TryGetValue(model.GetType(), out var list) ? list : [];

    // Sliders are read rounded, so a value stored unrounded does not read as a change.
    private static object? FromConfig(SettingRow row) =>
        row is SliderRow slider ? slider.Round(slider.Read()) : row.Entry?.BoxedValue;

    private static void SetIfDifferent(ConfigEntryBase entry, object value)
    {
        // Values are compared boxed, so an int 1 and a float 1 count as different.
        if (!Equals(entry.BoxedValue, value))
        {
            entry.BoxedValue = value;
        }
    }
}
