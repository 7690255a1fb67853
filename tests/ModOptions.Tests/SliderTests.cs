/*
 * Tests SliderRow's value math on its own, without opening a menu. Float and Int register a page
 * with a unique GUID and bind a new key limited by AcceptableValueRange, so every row has its own
 * entry. Round, Write, Read, Format and ValueText are then called directly.
 */
using BepInEx;
using BepInEx.Configuration;
using Xunit;

namespace ModOptions.Tests;

/// <summary>Slider values snap, write and read as the row says.</summary>
public class SliderTests
{
    private static SliderRow Float(float min, float max, SliderDisplay display = SliderDisplay.Percent, float value = 0f)
    {
        // saveOnInit false: the file is not written when it is created.
        var file = new ConfigFile(Path.Combine(Paths.ConfigPath, "slider.cfg"), false);
        var page = ModOptionsApi.Register("Test.Slider." + Guid.NewGuid(), "Slider");
        return page.AddSlider(file.Bind("S", "F" + Guid.NewGuid().ToString("N"), value, new ConfigDescription("", new AcceptableValueRange<float>(min, max))), "Float", display);
    }

    private static SliderRow Int(int min, int max, SliderDisplay display = SliderDisplay.Integer)
    {
        var file = new ConfigFile(Path.Combine(Paths.ConfigPath, "slider.cfg"), false);
        var page = ModOptionsApi.Register("Test.Slider." + Guid.NewGuid(), "Slider");
        return page.AddSlider(file.Bind("S", "I" + Guid.NewGuid().ToString("N"), min, new ConfigDescription("", new AcceptableValueRange<int>(min, max))), "Int", display);
    }

    [Fact]
    public void AnIntSliderWithAStep_WritesItsGridPoint_AndShowsItWithItsUnit()
    {
        Boot.Start();
        var row = Int(0, 60).Step(2).Unit(" s");

        // With step 2 from 0, the grid points near 12.9 are 12 and 14; 12.9 is 0.9 from 12 and 1.1
        // from 14, so it writes 12.
        row.Write(12.9f);

        Assert.Equal(12, row.Entry.BoxedValue);
        Assert.Equal("12 s", row.Format(row.Read()));
    }

    [Fact]
    public void Round_SnapsFromTheMinimum_KeepsTheMaximumReachable_AndClamps()
    {
        Boot.Start();
        var grid = Float(1f, 10f).Step(3f);
        var even = Float(0f, 16f).Step(4f);

        // The grid runs from the minimum: 1, 4, 7, 10. So 5.4 goes to 4, 9.6 goes to the maximum
        // 10, 8 goes to 7, and -20 is held at 1.
        Assert.Equal(4f, grid.Round(5.4f));
        Assert.Equal(10f, grid.Round(9.6f));
        Assert.Equal(7f, grid.Round(8f));
        Assert.Equal(1f, grid.Round(-20f));
        // Halfway points go to the even step index: 2 is step 0.5 and gives 0, and 6 is step 1.5
        // and gives 8.
        Assert.Equal(0f, even.Round(2f));
        Assert.Equal(8f, even.Round(6f));
        // The result must equal 0.3f exactly, with no float drift from the step arithmetic.
        Assert.Equal(0.3f, Float(0f, 1f).Step(0.1f).Round(0.31f));
    }

    [Fact]
    public void Round_WithoutAStep_KeepsTheDisplaysDecimals()
    {
        Boot.Start();
        // With no step, Percent keeps two decimals of the raw value, which is a whole percent.
        Assert.Equal(0.54f, Float(0f, 1f).Round(0.537f));
        Assert.Equal(3f, Float(0f, 5f, SliderDisplay.Integer).Round(2.6f));
        Assert.Equal(2.6f, Float(0f, 5f, SliderDisplay.OneDecimal).Round(2.56f));
        Assert.Equal(2.56f, Float(0f, 5f, SliderDisplay.TwoDecimals).Round(2.5649f));
    }

    [Fact]
    public void Format_FollowsTheDisplay_PercentTimesAHundredForFloatsOnly()
    {
        Boot.Start();
        // Percent multiplies a float by 100, and the unit goes after the percent sign.
        Assert.Equal("25%x", Float(0f, 1f).Unit("x").Format(0.25f));
        // An int is not multiplied: 25 shows as 25%.
        Assert.Equal("25%", Int(0, 100, SliderDisplay.Percent).Format(25f));
        Assert.Equal("3", Float(0f, 5f, SliderDisplay.Integer).Format(2.6f));
        Assert.Equal("2.5", Float(0f, 5f, SliderDisplay.OneDecimal).Format(2.5f));
        Assert.Equal("2.50", Float(0f, 5f, SliderDisplay.TwoDecimals).Format(2.5f));
    }

    [Fact]
    public void ValueText_WinsUntilItFails_ThenTheDefaultShows_WarnedOnce()
    {
        Boot.Start();
        // Above 0.5 the callback throws, below 0.1 it returns null, which falls back to the
        // default text; otherwise it returns custom.
        var row = Float(0f, 1f).ValueText(value => value > 0.5f ? throw new InvalidOperationException("bad") : value < 0.1f ? null : "custom");

        Assert.Equal("custom", row.Format(0.3f));
        Assert.Equal("5%", row.Format(0.05f));
        var log = Boot.Log(() =>
        {
            Assert.Equal("90%", row.Format(0.9f));
            Assert.Equal("80%", row.Format(0.8f));
        });
        // Two failing calls, but only one warning line.
        Assert.Single(log.Split('\n'), line => line.Contains("ValueText threw"));
    }

    [Fact]
    public void Write_SkipsTheValueAlreadyHeld()
    {
        Boot.Start();
        var row = Float(0f, 1f, value: 0.5f);
        var changes = 0;
        ((ConfigEntry<float>)row.Entry).SettingChanged += (_, _) => changes++;

        // 0.501 rounds to 0.50, the value already held, so only the write of 0.7 raises
        // SettingChanged.
        row.Write(0.501f);
        row.Write(0.7f);

        Assert.Equal(1, changes);
        Assert.Equal(0.7f, row.Entry.BoxedValue);
    }
}
