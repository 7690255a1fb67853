// The start: does BepInEx's and the game's part of running ModOptions, driven by commands on standard input.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using GameData;
using TMPro;
using UnityEngine;

namespace Example;

/// <summary>
/// Loads the plugins, sets up the game's settings page, then runs frames; each line read from standard input is
/// a command run between two frames (see <see cref="Help"/>).
/// </summary>
internal static class Program
{
    private const string Help =
        "Commands: show | press TEXT | type TEXT | enter | click | drag TEXT 0.25 | language NAME | wait MS | quit";

    /// <summary>The assembly of the stand-ins, which holds TheArchive's plugin as well.</summary>
    private static readonly Assembly Stubs = typeof(CM_PageSettings).Assembly;

    private static CM_PageSettings _page;

    private static DateTime _waitUntil = DateTime.MinValue;

    private static int Main(string[] args)
    {
        var rootAt = Array.IndexOf(args, "--root");
        Paths.SetRoot(Path.GetFullPath(rootAt >= 0 && rootAt + 1 < args.Length ? args[rootAt + 1] : "BepInEx"));

        // BepInEx's part: the plugins, TheArchive only when it is said to be installed.
        var assemblies = new List<Assembly> { typeof(ModOptions.ModOptionsApi).Assembly, typeof(Program).Assembly };
        if (args.Contains("--thearchive"))
            assemblies.Add(Stubs);

        IL2CPPChainloader.Instance.Load(assemblies);
        IL2CPPChainloader.Instance.Finish();

        // The game's part: its data, its settings page, then frames.
        GameDataInit.Initialize();
        _page = new GameObject("CM_PageSettings").AddComponent<CM_PageSettings>();
        _page.Setup();

        var commands = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line)
                commands.Enqueue(line);
            commands.Enqueue("quit");
        }) { IsBackground = true }.Start();

        Console.WriteLine(Help);
        while (true)
        {
            if (DateTime.UtcNow >= _waitUntil && commands.TryDequeue(out var line) && !string.IsNullOrWhiteSpace(line))
            {
                Console.WriteLine("> " + line);
                if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase))
                    break;
                try
                {
                    Run(line.Trim());
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"'{line}' failed: {ex}");
                }
            }

            Frames.Run();
            Thread.Sleep(16);
        }

        Frames.Quit();
        foreach (var plugin in IL2CPPChainloader.Instance.Plugins.Values)
            plugin.Instance?.Unload();
        return 0;
    }

    private static void Run(string line)
    {
        var space = line.IndexOf(' ');
        var command = (space < 0 ? line : line[..space]).ToLowerInvariant();
        var rest = space < 0 ? string.Empty : line[(space + 1)..].Trim();
        switch (command)
        {
            case "show":
                Show();
                break;
            case "press":
                Press(rest);
                break;
            case "type" or "enter":
                var field = _page.GetComponentsInChildren<CM_SettingsInputField>(true).FirstOrDefault(f => f.m_readingActive);
                if (field == null)
                    Console.WriteLine("No text field is being edited (press one first).");
                else if (command == "type")
                    field.Type(rest);
                else
                    field.Enter();
                break;
            case "click":
                _page.Press(null);
                break;
            case "drag":
                Drag(rest);
                break;
            case "language":
                Language(rest);
                break;
            case "wait":
                _waitUntil = DateTime.UtcNow.AddMilliseconds(int.Parse(rest, CultureInfo.InvariantCulture));
                break;
            default:
                Console.WriteLine($"Unknown command '{command}'. {Help}");
                break;
        }
    }

    /// <summary>The tabs, the shown window's header and rows (title and control), and an open popup's entries.</summary>
    private static void Show()
    {
        Console.WriteLine("Tabs: " + string.Join(" | ", Tabs().Select(Text)));
        var window = _page.ShownWindow;
        if (window == null || !window.gameObject.activeInHierarchy)
            Console.WriteLine("No settings window is open.");
        else
        {
            Console.WriteLine($"== {Text(window.m_header)} ==");
            foreach (var row in Rows())
            {
                var control = string.Join(" ", row.m_inputAlign.GetComponentsInChildren<TextMeshPro>()
                    .Select(Text).Where(text => text.Length > 0));
                // A text field shows a caret while it is being edited.
                var field = row.m_inputAlign.GetComponentInChildren<CM_SettingsInputField>();
                control += field != null && field.m_readingActive ? "_" : string.Empty;
                var hasControl = control.Length > 0 || row.m_inputAlign.childCount > 0;
                Console.WriteLine($"  {Text(row.m_title)}" + (hasControl ? $"  [{control}]" : string.Empty));
            }
        }

        if (Popup().ToList() is { Count: > 0 } entries)
        {
            Console.WriteLine($"Popup: {Text(_page.m_popupWindow.m_header)}");
            foreach (var entry in entries)
                Console.WriteLine("  - " + Text(entry));
        }
    }

    /// <summary>
    /// Presses the first visible thing whose text is TEXT (any case, tags ignored), else the first that contains it.
    /// Looked through in this order: an open popup's entries, the controls of the shown window's rows, the tabs,
    /// then the rows' titles (a row found by its title has its control pressed).
    /// </summary>
    private static void Press(string query)
    {
        var candidates = Popup().Select(entry => (Text(entry), entry))
            .Concat(Rows().SelectMany(Controls).Select(control => (Text(control), control)))
            .Concat(Tabs().Select(tab => (Text(tab), tab)))
            .Concat(Rows().Select(row => (Text(row.m_title), Controls(row).FirstOrDefault() ?? row)))
            .Select(candidate => (Plain: Plain(candidate.Item1), Item: candidate.Item2))
            .ToList();
        var found = candidates.FirstOrDefault(c => c.Plain.Equals(query, StringComparison.OrdinalIgnoreCase)).Item
                    ?? candidates.FirstOrDefault(c => c.Plain.Contains(query, StringComparison.OrdinalIgnoreCase)).Item;
        if (found == null)
            Console.WriteLine($"Nothing visible matches '{query}'.");
        else
            _page.Press(found);
    }

    /// <summary>"drag TEXT 0.25": the slider of the first row whose title contains TEXT, pressed then dragged.</summary>
    private static void Drag(string rest)
    {
        var space = rest.LastIndexOf(' ');
        if (space < 0 || !float.TryParse(rest[(space + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var position))
        {
            Console.WriteLine("Usage: drag TEXT 0.25");
            return;
        }

        var title = rest[..space];
        var row = Rows().FirstOrDefault(r => Plain(Text(r.m_title)).Contains(title, StringComparison.OrdinalIgnoreCase)
                                             && r.GetComponentInChildren<CM_SettingScrollReceiver>() != null);
        if (row == null)
        {
            Console.WriteLine($"No visible slider row matches '{title}'.");
            return;
        }

        _page.Press(row);
        row.GetComponentInChildren<CM_SettingScrollReceiver>().Drag(position);
    }

    /// <summary>TheArchive's language switch, reached by reflection so the start builds without it.</summary>
    private static void Language(string name)
    {
        var installed = IL2CPPChainloader.Instance.Plugins.Values.Any(p => p.Instance?.GetType().Assembly == Stubs);
        var method = Stubs.GetTypes().FirstOrDefault(type => type.Name == "ModLanguage")?.GetMethod("TrySetLanguage");
        if (!installed || method == null)
        {
            Console.WriteLine("TheArchive is not installed (start with --thearchive).");
            return;
        }

        var language = Enum.Parse(method.GetParameters()[0].ParameterType, name, true);
        Console.WriteLine($"Language {language}: {method.Invoke(null, [language])}");
    }

    private static IEnumerable<CM_Item> Tabs() => _page.Tabs.Where(tab => tab != null && tab.gameObject.activeInHierarchy);

    private static IEnumerable<CM_SettingsItem> Rows() => Items(_page.ShownWindow).OfType<CM_SettingsItem>();

    private static IEnumerable<CM_Item> Popup() => Items(_page.m_popupWindow);

    /// <summary>The visible items a window lists.</summary>
    private static IEnumerable<CM_Item> Items(CM_ScrollWindow window) =>
        window == null || !window.gameObject.activeInHierarchy
            ? []
            : window.ContentItems.Select(content => Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.Resolve(content.Pointer))
                .OfType<CM_Item>().Where(item => item != null && item.gameObject.activeInHierarchy);

    private static IEnumerable<CM_Item> Controls(CM_SettingsItem row) =>
        row.m_inputAlign == null ? [] : row.m_inputAlign.GetComponentsInChildren<CM_Item>();

    private static string Text(CM_Item item) =>
        string.Join(" ", item.GetComponentsInChildren<TextMeshPro>().Select(Text).Where(text => text.Length > 0));

    /// <summary>The text as set, rich text included, in capitals outside the tags when its style says so.</summary>
    private static string Text(TextMeshPro text)
    {
        var value = text == null ? string.Empty : text.text ?? string.Empty;
        return text != null && (text.fontStyle & FontStyles.UpperCase) != 0
            ? Regex.Replace(value, "(?<=^|>)[^<]+", match => match.Value.ToUpperInvariant())
            : value;
    }

    private static string Plain(string text) => Regex.Replace(text, "<[^>]*>", string.Empty);
}
