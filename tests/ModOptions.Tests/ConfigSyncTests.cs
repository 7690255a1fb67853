/*
 * Tests how the config files behind registered rows are saved and reloaded. Each test boots,
 * creates sync.cfg with NewFile, binds entries and registers them on a page; from then on writes
 * are held back and grouped, and UnityEngine.Frames.Run or Boot.RunUntil pumps the frames that act
 * on them. The checks cover the delayed save, outside edits (with bad values rejected), one
 * Changed event per batch, section order, handing the file back, and quitting.
 */
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using Xunit;

namespace ModOptions.Tests;

/// <summary>The config files behind registered rows, driven by the Driver's frames.</summary>
public class ConfigSyncTests
{
    private static (ConfigFile File, string Path) NewFile()
    {
        var path = System.IO.Path.Combine(Paths.ConfigPath, "sync.cfg");
        // With saveOnInit true, BepInEx writes the file at once, so it can be read before any
        // change.
        return (new ConfigFile(path, true), path);
    }

    [Fact]
    public void AChange_IsSavedHalfASecondLater_AndAnOutsideEditIsApplied()
    {
        Boot.Start();
        var (file, path) = NewFile();
        var flag = file.Bind("Main", "Flag", true, "");
        var name = file.Bind("Main", "Name", "a", "");
        var page = ModOptionsApi.Register("Test.Sync", "Sync");
        page.AddToggle(flag, "Flag");
        page.AddText(name, "Name");

        var clock = Stopwatch.StartNew();
        flag.Value = false;
        // Right after the set the file still holds the old value, because a registered file no
        // longer saves on every set.
        Assert.Contains("Flag = true", File.ReadAllText(path));
        Assert.True(Boot.RunUntil(() => File.ReadAllText(path).Contains("Flag = false")));
        // The window allows slack around the half-second delay for slow frames.
        Assert.InRange(clock.ElapsedMilliseconds, 450, 2500);

        var log = Boot.Log(() =>
        {
            // An outside edit changes Name to a valid b and Flag to an invalid value: Name is
            // applied, Flag is reported and keeps false.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Name = a", "Name = b").Replace("Flag = false", "Flag = maybe"));
            Assert.True(Boot.RunUntil(() => name.Value == "b"));
        });
        Assert.False(flag.Value);
        Assert.Contains("invalid value 'maybe'", log);
        Assert.Contains("1 value(s) applied", log);
    }

    [Fact]
    public void Changed_IsRaisedOncePerBatch_AndWithNullForAReload()
    {
        Boot.Start();
        var (file, _) = NewFile();
        var a = file.Bind("Main", "A", 1, "");
        var b = file.Bind("Main", "B", 1, "");
        var page = ModOptionsApi.Register("Test.Batch", "Batch");
        page.AddText(file.Bind("Main", "C", "", ""), "C");
        var batches = new List<HashSet<ConfigEntryBase>>();
        // Each batch is copied into a new set; a null batch is recorded as null.
        ConfigSync.Changed += changed => batches.Add(changed == null ? null : [.. changed]);

        a.Value = 2;
        b.Value = 2;
        // Two sets in one frame make a single batch; the second Run, with nothing pending, adds
        // none.
        UnityEngine.Frames.Run();
        UnityEngine.Frames.Run();
        // A reload is reported as one null batch rather than a list of entries.
        file.Reload();
        UnityEngine.Frames.Run();

        Assert.Equal(2, batches.Count);
        Assert.Equal([a, b], batches[0].OrderBy(entry => entry.Definition.Key));
        Assert.Null(batches[1]);
    }

    [Fact]
    public void SectionsFollowTheMenu_ForModsThatAsk()
    {
        Boot.Start();
        var (file, path) = NewFile();
        file.Bind("First", "X", 1, "");
        file.Bind("Second", "Y", 1, "");
        file.Bind("Third", "Z", 1, "");
        // Third is never put in the menu, so it stays after the two sections that are.
        var page = ModOptionsApi.Register("Test.Order", "Order").ConfigSectionsInMenuOrder();

        // Second is added to the menu before First, so it must come first in the saved file.
        page.AddText(file.Bind("Second", "Text", "", ""), "Text");
        page.AddText(file.Bind("First", "Text", "", ""), "Text");

        var text = File.ReadAllText(path);
        Assert.True(text.IndexOf("[Second]") < text.IndexOf("[First]") && text.IndexOf("[First]") < text.IndexOf("[Third]"), text);
    }

    [Fact]
    public void ManagingTheFileYourself_SavesWhatIsPending_AndGivesTheFileBack()
    {
        Boot.Start();
        var (file, path) = NewFile();
        var flag = file.Bind("Main", "Flag", true, "");
        var page = ModOptionsApi.Register("Test.Own", "Own");
        page.AddToggle(flag, "Flag");
        flag.Value = false;
        UnityEngine.Frames.Run();
        // While ModOptions handles the file, the per-set save is off and the change waits.
        Assert.False(file.SaveOnConfigSet);

        // Handing the file back writes the pending change at once and turns the per-set save on
        // again.
        page.ManageConfigFileYourself();

        Assert.Contains("Flag = false", File.ReadAllText(path));
        Assert.True(file.SaveOnConfigSet);
    }

    [Fact]
    public void Quit_SavesAPendingChangeAtOnce()
    {
        Boot.Start();
        var (file, path) = NewFile();
        var flag = file.Bind("Main", "Flag", true, "");
        ModOptionsApi.Register("Test.Quit", "Quit").AddToggle(flag, "Flag");
        flag.Value = false;
        UnityEngine.Frames.Run();

        // Quitting writes a pending change without waiting for the delay.
        UnityEngine.Frames.Quit();

        Assert.Contains("Flag = false", File.ReadAllText(path));
    }
}
