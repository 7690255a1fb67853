// Stand-in for BepInEx's configuration files (BepInEx.Configuration), for running ModOptions outside the game.
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// One .cfg file and the settings bound to it. Keys read from the file that nothing bound are
/// kept and written back, so a plugin that binds later (or not this run) keeps its values.
/// </summary>
public class ConfigFile
{
    /// <summary>Values may be set from any thread, so reads, writes and the tables share this lock.</summary>
    private readonly object _lock = new();

    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();

    /// <summary>Bound entries in the order they were bound: Save writes sections in this order.</summary>
    private readonly List<ConfigEntryBase> _order = new();

    private readonly Dictionary<ConfigDefinition, string> _orphans = new();

    /// <summary>True while Reload applies the file's values, which are not saved back over it.</summary>
    private volatile bool _reloading;

    /// <summary>An existing file is read now; a missing one is written only when saveOnInit.</summary>
    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath))
            Reload();
        else if (saveOnInit)
            Save();
    }

    public string ConfigFilePath { get; }

    /// <summary>Save after every change of a value and every Bind.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>Raised after any bound entry's value changed (after the entry's own event).</summary>
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public event EventHandler ConfigReloaded;

    /// <summary>The definitions of the bound entries, in bind order (a copy).</summary>
    public ICollection<ConfigDefinition> Keys
    {
        get
        {
            lock (_lock)
                return _order.Select(entry => entry.Definition).ToList();
        }
    }

    public ConfigEntryBase this[ConfigDefinition key]
    {
        get
        {
            lock (_lock)
                return _entries[key];
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description ?? ""));

    /// <summary>
    /// The entry under section and key, created on first call with the file's value when the file
    /// has a readable one, else the default. Binding again with the same type returns the same entry.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!ValueText.Supports(typeof(T)))
            throw new ArgumentException($"Settings of type {typeof(T).Name} are not supported.", nameof(defaultValue));
        var description = configDescription ?? new ConfigDescription("");
        if (description.AcceptableValues is { } acceptable && acceptable.ValueType != typeof(T))
            throw new ArgumentException($"Acceptable values of {acceptable.ValueType.Name} don't fit a {typeof(T).Name} setting.", nameof(configDescription));
        var definition = new ConfigDefinition(section, key);
        ConfigEntry<T> entry;
        lock (_lock)
        {
            if (_entries.TryGetValue(definition, out var existing))
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"'{definition}' is already bound as {existing.SettingType.Name}.");
            var value = defaultValue;
            if (_orphans.Remove(definition, out var text) && ValueText.TryRead(text, typeof(T), out var read))
                value = (T)read;
            entry = new ConfigEntry<T>(this, definition, defaultValue, value, description);
            _entries.Add(definition, entry);
            _order.Add(entry);
        }
        if (SaveOnConfigSet)
            Save();
        return entry;
    }

    /// <summary>
    /// Writes every section in the order its first entry was bound: per entry its ## description
    /// lines, type, default and range comments, then <c>Key = value</c>; unbound keys from the file
    /// follow in their sections as bare <c>Key = value</c> lines. UTF-8 without BOM.
    /// </summary>
    public void Save()
    {
        lock (_lock)
        {
            var items = _order.Select(entry => (entry.Definition, Entry: entry, Value: entry.GetSerializedValue()))
                              .Concat(_orphans.Select(orphan => (Definition: orphan.Key, Entry: (ConfigEntryBase)null, orphan.Value)));
            var text = new StringBuilder();
            foreach (var section in items.GroupBy(item => item.Definition.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var (definition, entry, value) in section)
                {
                    entry?.WriteComments(text);
                    text.Append(definition.Key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Reads the file again: bound entries take its values (each that changes raises its
    /// SettingChanged; a value that can't be read is skipped), other keys are kept as orphans.
    /// Then ConfigReloaded.
    /// </summary>
    public void Reload()
    {
        var found = new List<(ConfigEntryBase Entry, string Text)>();
        lock (_lock)
        {
            _orphans.Clear();
            foreach (var (definition, text) in Parse(File.ReadAllText(ConfigFilePath)))
            {
                if (_entries.TryGetValue(definition, out var entry))
                    found.Add((entry, text));
                else
                    _orphans[definition] = text;
            }
        }
        // Applied outside the lock, so SettingChanged handlers may use the file freely.
        _reloading = true;
        try
        {
            foreach (var (entry, text) in found)
                if (ValueText.TryRead(text, entry.SettingType, out var value))
                    entry.BoxedValue = value;
        }
        finally
        {
            _reloading = false;
        }
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        if (SaveOnConfigSet && !_reloading)
            Save();
        entry.RaiseSettingChanged();
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }

    /// <summary>Every <c>Key = value</c> in file order under its last [Section] header; comments,
    /// blank lines and names a definition refuses are skipped, and a repeated key keeps its last value.</summary>
    private static IEnumerable<(ConfigDefinition Definition, string Text)> Parse(string content)
    {
        var values = new Dictionary<ConfigDefinition, string>();
        var section = "";
        foreach (var raw in content.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('#'))
                continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            var separator = line.IndexOf('=');
            if (separator <= 0)
                continue;
            try
            {
                values[new ConfigDefinition(section, line[..separator].Trim())] = line[(separator + 1)..].Trim();
            }
            catch (ArgumentException)
            {
                // A name no setting could have.
            }
        }
        return values.Select(pair => (pair.Key, pair.Value));
    }
}
