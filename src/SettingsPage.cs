using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace ModOptions;

/// <summary>
/// One row on a page. Created by the <c>Add...</c> methods, which return the row so you can change any
/// options afterwards with the fluent methods on the row itself. Rows appear on the page in the order they
/// were added.
/// </summary>
public abstract class SettingRow
{
    /// <summary>
    /// The runtime type is already the derived one here, so the check can single out buttons and
    /// sub-page rows. Those two may have an empty label, and a null label becomes an empty string.
    /// </summary>
    private protected SettingRow(SettingsPage page, string label, string? description)
    {
        if (string.IsNullOrWhiteSpace(label) && this is not ButtonRow and not SubPageRow)
        {
            throw new ArgumentException("A label is required.", nameof(label));
        }

        Page = page;
        Label = label ?? string.Empty;
        Description = description;
    }

    /// <summary>
    /// The text shown on the row.
    /// </summary>
    public string Label { get; }

    internal SettingsPage Page { get; }

    internal string? Description { get; }

    /// <summary>
    /// The config entry behind the row, for the rows bound to one.
    /// </summary>
    internal virtual ConfigEntryBase? Entry => null;

    /// <summary>
    /// The text the control's tooltip shows: the `description` you gave <c>Add...</c>, and when you don't, the
    /// entry's own description, so a slider or a dropdown explains itself with the words already written for
    /// the config file.
    /// </summary>
    internal string? Tooltip => string.IsNullOrWhiteSpace(Description)
        ? (Entry?.Description?.Description is { Length: > 0 } text ? text : null)
        : Description;

    /// <summary>
    /// Rows with no entry (headers, labels, buttons, sub-page rows) never need a restart. Otherwise
    /// an override wins, and without one a mod that has no hot reload needs a restart for every
    /// row.
    /// </summary>
    internal bool NeedsRestart => Entry != null && (RestartOverride ?? !Page.Mod.HotReload);

    /// <summary>
    /// Null means the row follows the mod's hot reload setting.
    /// </summary>
    private bool? RestartOverride { get; set; }

    /// <summary>
    /// Marks the row's change to only take effect after the game restarts, overriding a hot reload the mod has.
    /// </summary>
    public SettingRow RestartRequired()
    {
        RestartOverride = true;
        return this;
    }

    /// <summary>
    /// Marks the row's change to take effect right away, overriding the mod not supporting a hot reload. Only
    /// do this for a row that genuinely looks at the new value every frame; otherwise the game is right to say
    /// that a restart is needed.
    /// </summary>
    public SettingRow RestartNotRequired()
    {
        RestartOverride = false;
        return this;
    }
}

/// <summary>
/// A numeric setting: an int or a float with an AcceptableValueRange&lt;T&gt; on it.
/// </summary>
public sealed class SliderRow : SettingRow
{
    private Func<float, string>? _valueText;
    private bool _valueTextFailed;

    internal SliderRow(SettingsPage page, ConfigEntryBase entry, string label, string? description, float minimum, float maximum, float step, bool isInteger, SliderDisplay display)
        : base(page, label, description)
    {
        // Written as a negation so NaN bounds fail too; equal bounds are also refused.
        if (!(maximum > minimum))
        {
            throw new ArgumentException($"'{entry.Definition}' has an empty range ({minimum}..{maximum}).", nameof(entry));
        }

        Entry = entry;
        Minimum = minimum;
        Maximum = maximum;
        StepSize = step;
        IsInteger = isInteger;
        Display = display;
    }

    internal override ConfigEntryBase Entry { get; }

    internal float Minimum { get; }

    internal float Maximum { get; }

    /// <summary>
    /// 0 means no grid: float sliders start there, int sliders at 1.
    /// </summary>
    internal float StepSize { get; private set; }

    internal bool IsInteger { get; }

    internal SliderDisplay Display { get; }

    internal string UnitText { get; private set; } = string.Empty;

    internal bool HasValueText => _valueText != null;

    /// <summary>
    /// A suffix shown straight after the number by the default text: <c>.Unit("s")</c> turns 5 into "5s".
    /// </summary>
    public SliderRow Unit(string unit)
    {
        UnitText = unit ?? string.Empty;
        return this;
    }

    /// <summary>
    /// Snaps the value to whole steps above the minimum.
    /// </summary>
    public SliderRow Step(float step)
    {
        // Zero, negative, NaN and infinite steps are refused.
        if (float.IsNaN(step) || float.IsInfinity(step) || step <= 0f)
        {
            throw new ArgumentException($"'{Entry.Definition}': the step must be a number above 0.", nameof(step));
        }

        // An int slider takes 1, 2, 5 and so on; 0.5 or 2.5 are refused.
        if (IsInteger && (step < 1f || step != MathF.Floor(step)))
        {
            throw new ArgumentException($"'{Entry.Definition}': an int slider's step must be a whole number of at least 1.", nameof(step));
        }

        StepSize = step;
        return this;
    }

    /// <summary>
    /// Text formatter for your own number formats, overriding the default display.
    /// </summary>
    public SliderRow ValueText(Func<float, string> format)
    {
        _valueText = format;
        // A new formatter gets its own one-time warning.
        _valueTextFailed = false;
        return this;
    }

    /// <inheritdoc />
    public new SliderRow RestartRequired()
    {
        base.RestartRequired();
        return this;
    }

    /// <inheritdoc />
    public new SliderRow RestartNotRequired()
    {
        base.RestartNotRequired();
        return this;
    }

    internal float Read()
    {
        // Convert takes the boxed int of an int slider as well as a boxed float.
        return Convert.ToSingle(Entry.BoxedValue);
    }

    /// <summary>
    /// Snaps the value to the row's grid and writes it; writing the value the entry already holds is not a
    /// change.
    /// </summary>
    internal void Write(float value)
    {
        float snapped = Round(value);
        if (IsInteger)
        {
            // Written as a boxed int to match the entry's type. Equals on two boxes compares their
            // values, so rewriting the value already held is skipped.
            int whole = (int)Math.Round(snapped);
            if (!Equals(Entry.BoxedValue, whole))
            {
                Entry.BoxedValue = whole;
            }
        }
        else if (!Equals(Entry.BoxedValue, snapped))
        {
            Entry.BoxedValue = snapped;
        }
    }

    /// <summary>
    /// The grid point the slider snaps to: the minimum plus whole steps, clamped to the range. A value closer to
    /// the maximum than to its grid point is the maximum, so the maximum stays reachable when it isn't on the
    /// grid. Without a step, two decimal places, or one or none depending on the display.
    /// </summary>
    internal float Round(float value)
    {
        // Clamped first, so a value outside the range snaps from the nearest end.
        value = Math.Clamp(value, Minimum, Maximum);
        if (StepSize > 0f)
        {
            // Worked in double to keep step error small. Math.Round sends an exact midpoint to the
            // even step count: with step 4 from 0, 2 snaps to 0 and 6 snaps to 8.
            double steps = Math.Round(((double)value - Minimum) / StepSize);
            // The nearest step can lie past the end: range 0..10, step 6 and value 10 give 12,
            // which is clamped to 10.
            double point = Math.Clamp(Minimum + steps * StepSize, Minimum, Maximum);
            // Range 0..10, step 3: 9.6 is 0.4 from 10 and 0.6 from 9, so it becomes 10. 8 is 2
            // from 10 and 1 from 9, so it snaps to 9.
            if (Maximum - value < Math.Abs(point - value))
            {
                return Maximum;
            }
            // Six decimals trim the double noise of steps like 0.1. An int slider's grid points
            // are already whole.
            return IsInteger ? (float)point : (float)Math.Clamp(Math.Round(point, 6), Minimum, Maximum);
        }

        // Only float sliders without a step get here, since an int slider always has one. A
        // percent slider holds fractions, so two decimals are whole percents: 0.537 becomes 0.54,
        // shown as 54%.
        int decimals = Display switch
        {
            SliderDisplay.Percent => 2,
            SliderDisplay.Integer => 0,
            SliderDisplay.OneDecimal => 1,
            _ => 2
        };
        return Math.Clamp((float)Math.Round(value, decimals), Minimum, Maximum);
    }

    internal string Format(float value)
    {
        Func<float, string>? formatter = _valueText;
        if (formatter != null)
        {
            try
            {
                // A null result falls back to the default text just like a throw, but is not
                // logged.
                if (formatter(value) is { } formatted)
                {
                    return formatted;
                }
            }
            catch (Exception exception)
            {
                // Logged only the first time this formatter throws; later failures fall back
                // without a message.
                if (!_valueTextFailed)
                {
                    _valueTextFailed = true;
                    Plugin.Log.LogWarning($"Slider '{Label}' ({Entry.Definition}): ValueText threw for {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}; showing the default text (reported once). {exception}");
                }
            }
        }

        // Invariant culture keeps a dot as the decimal mark on every locale. Percent shows an int
        // value as it is and a float times 100, so 0.25 is "25%". The unit goes after the % sign.
        string number = Display switch
        {
            SliderDisplay.Percent => IsInteger
                ? Math.Round(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%"
                : Math.Round(value * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%",
            SliderDisplay.Integer => Math.Round(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            SliderDisplay.OneDecimal => value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
        };
        return number + UnitText;
    }
}

/// <summary>
/// A setting that holds a path to a file on the disk, with a button that opens a file browser to pick one.
/// </summary>
public sealed class FilePickerRow : SettingRow
{
    private readonly ConfigEntry<string> _entry;
    private readonly List<(string, string)> _filters = [];

    internal FilePickerRow(SettingsPage page, ConfigEntry<string> entry, string label, string? description, string? baseFolder)
        : base(page, label, description)
    {
        _entry = entry;
        // A blank base folder counts as none.
        BaseFolder = string.IsNullOrWhiteSpace(baseFolder) ? null : baseFolder;
    }

    internal override ConfigEntry<string> Entry => _entry;

    internal string? BaseFolder { get; }

    internal IReadOnlyList<(string Name, string Patterns)> Filters => _filters;

    internal string? Title { get; private set; }

    internal string? InitialFolder { get; private set; }

    internal Action? SameFilePicked { get; private set; }

    /// <summary>
    /// Adds a file type the dialog can choose.
    /// </summary>
    /// <param name="name">The type's name: "Text file".</param>
    /// <param name="patterns">Its file masks, ;-separated: "*.txt;*.json".</param>
    public FilePickerRow Filter(string name, string patterns)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A filter name is required.", nameof(name));
        }

        if (string.IsNullOrWhiteSpace(patterns))
        {
            throw new ArgumentException("At least one pattern is required.", nameof(patterns));
        }

        // Spaces are dropped: "*.txt; *.json" is stored as "*.txt;*.json".
        _filters.Add((name, patterns.Replace(" ", string.Empty)));
        return this;
    }

    /// <summary>
    /// The title of the dialog window. The default names the row: "Select file: Blueprint file".
    /// </summary>
    public FilePickerRow DialogTitle(string title)
    {
        Title = title;
        return this;
    }

    /// <summary>
    /// Where the dialog opens when the option doesn't hold a valid path already.
    /// </summary>
    public FilePickerRow StartFolder(string folder)
    {
        InitialFolder = folder;
        return this;
    }

    /// <summary>
    /// What the picker does when the file it gets back is the one the option already holds (so nothing changed).
    /// The default does nothing.
    /// </summary>
    public FilePickerRow OnSameFilePicked(Action action)
    {
        SameFilePicked = action;
        return this;
    }

    /// <summary>
    /// Marks the row's change to only take effect after the game restarts, overriding a hot reload the mod has.
    /// </summary>
    public new FilePickerRow RestartRequired()
    {
        base.RestartRequired();
        return this;
    }

    /// <summary>
    /// Marks the row's change to take effect right away, overriding the mod not supporting a hot reload.
    /// </summary>
    public new FilePickerRow RestartNotRequired()
    {
        base.RestartNotRequired();
        return this;
    }

    /// <summary>
    /// The absolute path the option points at, or null when it's empty or can't be read as a path.
    /// </summary>
    public string? FullPath
    {
        get
        {
            // Surrounding whitespace and quotes are dropped, so a path pasted in quotes still
            // resolves.
            string value = _entry.Value.Trim().Trim('"');
            if (value.Length == 0)
            {
                return null;
            }

            try
            {
                // A rooted path ignores the base folder. A relative one with no base folder
                // resolves against the process's current directory. A path GetFullPath can't take
                // gives null rather than an exception.
                return Path.IsPathRooted(value) || BaseFolder == null
                    ? Path.GetFullPath(value)
                    : Path.GetFullPath(Path.Combine(BaseFolder, value));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    internal void Browse()
    {
        // The dialog opens at the current path, else the start folder, else the base folder; it
        // may get null.
        string? folder = FullPath ?? InitialFolder ?? BaseFolder;
        FileDialog.PickFile(Title ?? $"Select file: {Label}", folder, _filters, picked =>
        {
            string stored = ToStoredPath(picked);
            // Ordinal, so a change only in case is still written. Picking the stored file again
            // writes nothing and runs SameFilePicked instead.
            if (!string.Equals(_entry.Value, stored, StringComparison.Ordinal))
            {
                _entry.Value = stored;
                return;
            }

            // An exception from the mod's action is logged rather than thrown out of the dialog's
            // callback.
            try
            {
                SameFilePicked?.Invoke();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"'{Label}': the action for picking the same file failed: {exception}");
            }
        });
    }

    private string ToStoredPath(string fullPath)
    {
        string path = Path.GetFullPath(fullPath);
        if (BaseFolder != null)
        {
            // Exactly one trailing separator, so "C:\Mods" and "C:\Mods\" both match and
            // "C:\ModsOld\a.txt" does not count as inside. With base C:\Mods, picking
            // C:\Mods\cfg\a.txt stores "cfg/a.txt".
            string baseFolder = Path.GetFullPath(BaseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (path.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                path = path[baseFolder.Length..];
            }
        }

        return ConfigSafe(path);
    }

    /// <summary>
    /// Prepares a path for the config file: a plain drive-letter path is kept as it is; any other path, such as a
    /// relative one or a UNC share, gets forward slashes.
    /// </summary>
    private static string ConfigSafe(string path)
    {
        // "C:\Games\a.txt" stays as it is. "cfg\a.txt" becomes "cfg/a.txt" and "\\srv\share\a.txt"
        // becomes "//srv/share/a.txt". A drive path holding a doubled backslash is converted too.
        return path.Length > 2 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\' && !path.Contains("\\\\")
            ? path
            : path.Replace('\\', '/');
    }
}

/// <summary>
/// A non-interactive heading that groups the rows that follow it.
/// </summary>
public sealed class HeaderRow : SettingRow
{
    internal HeaderRow(SettingsPage page, string text)
        : base(page, text, null)
    {
    }
}

/// <summary>
/// A setting that's either on or off.
/// </summary>
public sealed class ToggleRow : SettingRow
{
    private readonly ConfigEntry<bool> _entry;

    internal ToggleRow(SettingsPage page, ConfigEntry<bool> entry, string label, string? description)
        : base(page, label, description)
    {
        _entry = entry;
    }

    internal override ConfigEntry<bool> Entry => _entry;

    /// <inheritdoc />
    public new ToggleRow RestartRequired()
    {
        base.RestartRequired();
        return this;
    }

    /// <inheritdoc />
    public new ToggleRow RestartNotRequired()
    {
        base.RestartNotRequired();
        return this;
    }
}

/// <summary>
/// A setting that holds one of a fixed list of values (an enum).
/// </summary>
public sealed class DropdownRow : SettingRow
{
    internal DropdownRow(SettingsPage page, ConfigEntryBase entry, Type enumType, string label, string? description, Func<object, string> format)
        : base(page, label, description)
    {
        Entry = entry;
        EnumType = enumType;
        // Format takes the boxed enum value; AddDropdown wraps the mod's typed formatter around
        // it.
        Format = format;
    }

    internal override ConfigEntryBase Entry { get; }

    internal Type EnumType { get; }

    internal Func<object, string> Format { get; }

    /// <inheritdoc />
    public new DropdownRow RestartRequired()
    {
        base.RestartRequired();
        return this;
    }

    /// <inheritdoc />
    public new DropdownRow RestartNotRequired()
    {
        base.RestartNotRequired();
        return this;
    }
}

/// <summary>
/// A setting that holds a piece of text, edited with an input field on the page.
/// </summary>
public sealed class TextRow : SettingRow
{
    internal const int MaximumLength = 260;

    private readonly ConfigEntry<string> _entry;

    internal TextRow(SettingsPage page, ConfigEntry<string> entry, string label, string? description, string? emptyText)
        : base(page, label, description)
    {
        _entry = entry;
        // Null becomes empty.
        EmptyText = emptyText ?? string.Empty;
    }

    internal override ConfigEntry<string> Entry => _entry;

    internal string EmptyText { get; }

    /// <inheritdoc />
    public new TextRow RestartRequired()
    {
        base.RestartRequired();
        return this;
    }

    /// <inheritdoc />
    public new TextRow RestartNotRequired()
    {
        base.RestartNotRequired();
        return this;
    }
}

/// <summary>
/// A line of text on a page: a name, a value, a remark. The text itself is the row.
/// </summary>
public sealed class LabelRow : SettingRow
{
    internal LabelRow(SettingsPage page, string text, string? description)
        : base(page, text, description)
    {
    }
}

/// <summary>
/// A row with a button on it.
/// </summary>
public sealed class ButtonRow : SettingRow
{
    internal ButtonRow(SettingsPage page, string label, string buttonText, Action onClick, string? description)
        : base(page, label, description)
    {
        ButtonText = buttonText;
        OnClick = onClick;
    }

    internal string ButtonText { get; }

    internal Action OnClick { get; }
}

/// <summary>
/// Opens another settings page when its row is clicked.
/// </summary>
internal sealed class SubPageRow : SettingRow
{
    internal SubPageRow(SettingsPage page, SettingsPage target)
        : base(page, target.Title, target.Description)
    {
        Target = target;
    }

    internal SettingsPage Target { get; }
}

/// <summary>
/// One page of settings: a heading and a list of rows a mod adds with the methods below, or one there's a
/// sub-page out of, on a row of its own. The mod's own page is the ModPage it got from ModOptionsApi.Register; a
/// sub-page is only ever reached through a SubPageRow.
/// </summary>
public class SettingsPage
{
    private readonly List<SettingRow> _rows = [];

    /// <summary>
    /// Private protected, so only ModPage derives; sub-pages come from the private constructor
    /// below.
    /// </summary>
    private protected SettingsPage(string title, string? description)
    {
        Title = title;
        Description = description;
    }

    private SettingsPage(ModPage mod, SettingsPage parent, string title, string? description)
        : this(title, description)
    {
        // OwnerMod stays null on a ModPage, which is how Mod tells a mod's own page from a
        // sub-page.
        OwnerMod = mod;
        Parent = parent;
    }

    /// <summary>
    /// The page's title.
    /// </summary>
    public string Title { get; }

    public string? Description { get; }

    /// <summary>
    /// The mod that owns this page: this page itself for a ModPage, and the same one for every page reached
    /// behind it.
    /// </summary>
    internal ModPage Mod => OwnerMod ?? (ModPage)this;

    /// <summary>
    /// The page whose sub-page row leads here. Null on a mod's own page.
    /// </summary>
    internal SettingsPage? Parent { get; }

    internal IReadOnlyList<SettingRow> Rows => _rows;

    private ModPage? OwnerMod { get; }

    /// <summary>
    /// Adds a row that leads the player to a new page of settings, and returns that page so rows can be added
    /// to it.
    /// </summary>
    public SettingsPage AddSubPage(string title, string? description = null)
    {
        // Checked here because a SubPageRow is exempt from the label check and takes its label
        // from this title.
        RequireText(title, "title");
        // Mod is passed, not this page, so sub-pages at any depth share the mod's hot reload and
        // other settings.
        var sub = new SettingsPage(Mod, this, title, description);
        Add(new SubPageRow(this, sub));
        return sub;
    }

    /// <summary>
    /// A non-interactive heading grouping the rows below it.
    /// </summary>
    public HeaderRow AddHeader(string text)
    {
        RequireText(text, nameof(text));
        return Add(new HeaderRow(this, text));
    }

    /// <summary>
    /// An on-off switch bound to a <see cref="ConfigEntry{T}"/> you created yourself with
    /// Bind(section, key, defaultValue, description).
    /// </summary>
    public ToggleRow AddToggle(ConfigEntry<bool> entry, string label, string? description = null)
    {
        return Add(new ToggleRow(this, Require(entry), label, description));
    }

    /// <summary>
    /// A picker for a <see cref="ConfigEntry{T}"/> whose type is an enum.
    /// </summary>
    /// <param name="format">Turns a value into the text shown on the row; defaults to the value's own name.</param>
    public DropdownRow AddDropdown<TEnum>(ConfigEntry<TEnum> entry, string label, Func<TEnum, string>? format = null, string? description = null)
        where TEnum : struct, Enum
    {
        // The default shows the member name; a value with no named member shows as its number.
        Func<TEnum, string> text = format ?? (value => value.ToString());
        // The boxed value is cast back to TEnum before the mod's formatter sees it.
        return Add(new DropdownRow(this, Require(entry), typeof(TEnum), label, description, value => text((TEnum)value)));
    }

    /// <summary>
    /// A slider for a float <see cref="ConfigEntry{T}"/> bound with an <see cref="AcceptableValueRange{T}"/>;
    /// its range is the slider's range.
    /// </summary>
    public SliderRow AddSlider(ConfigEntry<float> entry, string label, SliderDisplay display = SliderDisplay.Percent, string? description = null)
    {
        // Checked before Description is read, so a null entry gives ArgumentNullException.
        Require(entry);
        // The slider's ends come from the entry's own range, so it offers no value outside that
        // range.
        if (entry.Description.AcceptableValues is not AcceptableValueRange<float> range)
        {
            throw new ArgumentException($"'{entry.Definition}' needs an AcceptableValueRange<float> to be shown as a slider.", nameof(entry));
        }

        // Step 0 means no grid until Step is called; rounding then falls back to the display's
        // decimals.
        return Add(new SliderRow(this, entry, label, description, range.MinValue, range.MaxValue, 0f, false, display));
    }

    /// <summary>
    /// A slider for an int <see cref="ConfigEntry{T}"/> bound with an <see cref="AcceptableValueRange{T}"/>.
    /// One step is one whole number; the default display shows the number itself.
    /// </summary>
    public SliderRow AddSlider(ConfigEntry<int> entry, string label, SliderDisplay display = SliderDisplay.Integer, string? description = null)
    {
        Require(entry);
        if (entry.Description.AcceptableValues is not AcceptableValueRange<int> range)
        {
            throw new ArgumentException($"'{entry.Definition}' needs an AcceptableValueRange<int> to be shown as a slider.", nameof(entry));
        }

        // Step 1 and the int flag make every written value a whole number.
        return Add(new SliderRow(this, entry, label, description, range.MinValue, range.MaxValue, 1f, true, display));
    }

    /// <summary>
    /// An input field bound to a <see cref="ConfigEntry{T}"/> of string.
    /// </summary>
    public TextRow AddText(ConfigEntry<string> entry, string label, string? emptyText = null, string? description = null)
    {
        return Add(new TextRow(this, Require(entry), label, description, emptyText));
    }

    /// <summary>
    /// A path bound to a <see cref="ConfigEntry{T}"/> of string, with a button that opens a file browser.
    /// A path under the base folder is written relative to it.
    /// </summary>
    /// <param name="baseFolder">The mod's own folder; where a relative path starts, and where the dialog opens first.</param>
    public FilePickerRow AddFilePicker(ConfigEntry<string> entry, string label, string? baseFolder = null, string? description = null)
    {
        return Add(new FilePickerRow(this, Require(entry), label, description, baseFolder));
    }

    /// <summary>
    /// A row with a button of its own text: <c>label</c> names the row, <c>buttonText</c> is the word on the
    /// button. Whatever it does is up to the mod.
    /// </summary>
    public ButtonRow AddButton(string label, string buttonText, Action onClick, string? description = null)
    {
        return Add(CreateButton(this, label, buttonText, onClick, description));
    }

    /// <summary>
    /// Some text on its own, for a remark, a name or a value to read.
    /// </summary>
    public LabelRow AddLabel(string text, string? description = null)
    {
        return Add(CreateLabel(this, text, description));
    }

    /// <summary>
    /// A row that opens a web page in the browser.
    /// </summary>
    /// <param name="url">Has to be http:// or https://, so a mod can't get the game to open its own files or another program.</param>
    public ButtonRow AddLink(string label, string buttonText, string url, string? description = null)
    {
        return Add(CreateLink(this, label, buttonText, url, description));
    }

    /// <summary>
    /// What AddLink registers: the same one row that a ModPage's Info section can take.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="url"/> is not an http:// or https:// address.</exception>
    internal static ButtonRow CreateLink(SettingsPage page, string label, string buttonText, string url, string? description)
    {
        RequireText(buttonText, nameof(buttonText));
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException($"'{url}' is not an http:// or https:// address.", nameof(url));
        }

        // The normalized address is what opens and, when no description is given, what the tooltip
        // shows.
        string target = uri.AbsoluteUri;
        return new ButtonRow(page, label, buttonText, () => UnityEngine.Application.OpenURL(target), description ?? target);
    }

    internal static ButtonRow CreateButton(SettingsPage page, string label, string buttonText, Action onClick, string? description)
    {
        RequireText(buttonText, nameof(buttonText));
        // A null action is refused here; the label may still be empty, as button rows allow.
        return new ButtonRow(page, label, buttonText, onClick ?? throw new ArgumentNullException(nameof(onClick)), description);
    }

    internal static LabelRow CreateLabel(SettingsPage page, string text, string? description)
    {
        RequireText(text, nameof(text));
        return new LabelRow(page, text, description);
    }

    /// <summary>
    /// Stores the row before reporting it, and returns it for the fluent calls.
    /// </summary>
    private T Add<T>(T row) where T : SettingRow
    {
        _rows.Add(row);
        Registry.OnRowAdded(row);
        return row;
    }

    private static ConfigEntry<T> Require<T>(ConfigEntry<T> entry)
    {
        return entry ?? throw new ArgumentNullException(nameof(entry));
    }

    private static void RequireText(string text, string name)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Text is required.", name);
        }
    }
}

/// <summary>
/// A mod's own page of settings. One per registered GUID; sub-pages come from SettingsPage.AddSubPage.
/// </summary>
public sealed class ModPage : SettingsPage
{
    internal bool ShowsInfo { get; private set; } = true;

    internal ModPage(string guid, string title, string? description)
        : base(title, description)
    {
        Guid = guid;
        // Info gets this page, so its rows count as this mod's rows for restart marks.
        Info = new InfoSection(this);
    }

    /// <summary>
    /// The info section of the page, plus whatever you add to it with
    /// <see cref="InfoSection.AddLabel"/>, <see cref="InfoSection.AddLink"/> and
    /// <see cref="InfoSection.AddButton"/>.
    /// </summary>
    public InfoSection Info { get; }

    public string Guid { get; }

    /// <summary>
    /// Off by default, so every bound row needs a restart unless it overrides that.
    /// </summary>
    internal bool HotReload { get; private set; }

    internal bool ManagesOwnConfigFile { get; private set; }

    internal bool SectionsInMenuOrder { get; private set; }

    internal string? AuthorName { get; private set; }

    /// <summary>
    /// Turns on a hot reload: ON means rows without an override apply the moment they are changed.
    /// </summary>
    public ModPage HotReloadSupported(bool supported)
    {
        HotReload = supported;
        return this;
    }

    /// <summary>
    /// Marks the mod's config file as managed by the mod itself rather than by ModOptions.
    /// </summary>
    public ModPage ManageConfigFileYourself()
    {
        ManagesOwnConfigFile = true;
        Registry.OnConfigOptOut(this);
        return this;
    }

    /// <summary>
    /// Keeps the config sections in the order the page's rows use them.
    /// </summary>
    public ModPage ConfigSectionsInMenuOrder()
    {
        SectionsInMenuOrder = true;
        return this;
    }

    /// <summary>
    /// Shows the page's info section, or not.
    /// </summary>
    public ModPage ShowInfo(bool show)
    {
        ShowsInfo = show;
        return this;
    }

    /// <summary>
    /// The name of the mod's author, shown on the page.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="name"/> is empty.</exception>
    public ModPage Author(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("The author name can't be empty.", nameof(name));
        }

        // Stored trimmed; a name of only spaces was refused above.
        AuthorName = name.Trim();
        return this;
    }
}
