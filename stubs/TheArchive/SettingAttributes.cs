// Stand-in for TheArchive's setting attributes (TheArchive.Core.Attributes.Feature.Settings), for running ModOptions outside the game.
namespace TheArchive.Core.Attributes.Feature.Settings;

/// <summary>A section title shown above the setting.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FSHeader : Attribute
{
    public FSHeader(string title, bool bold = true)
    {
        Title = title;
        Bold = bold;
    }

    public string Title { get; }

    public bool Bold { get; }
}

/// <summary>The nested settings object opens in a window of its own.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FSUseDynamicSubmenu : Attribute
{
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class FSDisplayName : Attribute
{
    public FSDisplayName(string displayName) => DisplayName = displayName;

    public string DisplayName { get; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class FSDescription : Attribute
{
    public FSDescription(string description) => Description = description;

    public string Description { get; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class RequiresRestart : Attribute
{
}

/// <summary>The longest text a string setting's field takes.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FSMaxLength : Attribute
{
    public FSMaxLength(int maxLength) => MaxLength = maxLength;

    public int MaxLength { get; }
}

/// <summary>Shows a float setting as a slider over a range, rounding what the handle picks.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FSSlider : Attribute
{
    public enum SliderStyle
    {
        IntMinMax,
        FloatPercent,
        FloatOneDecimal,
        FloatTwoDecimal,
    }

    public enum RoundTo
    {
        NoDecimal,
        OneDecimal,
        TwoDecimal,
    }

    public FSSlider(float min, float max, SliderStyle style = SliderStyle.FloatTwoDecimal, RoundTo rounding = RoundTo.TwoDecimal)
    {
        Min = min;
        Max = max;
        Style = style;
        Rounding = rounding;
    }

    public float Min { get; }

    public float Max { get; }

    public SliderStyle Style { get; }

    public RoundTo Rounding { get; }

    /// <summary>NoDecimal is 0 digits, OneDecimal 1, TwoDecimal 2.</summary>
    public float Round(float value) => MathF.Round(value, (int)Rounding);
}
