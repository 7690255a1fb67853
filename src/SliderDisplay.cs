namespace ModOptions;

/// <summary>
/// How a slider shows its number: the default text, and the decimals a float slider without a step rounds to.
/// </summary>
public enum SliderDisplay
{
    /// <summary>
    /// A float as a share of 100 (0.25 shows "25%"); an int as it is, with a % sign.
    /// </summary>
    Percent,

    /// <summary>
    /// A whole number.
    /// </summary>
    Integer,

    /// <summary>
    /// One decimal place: "2.5".
    /// </summary>
    OneDecimal,

    /// <summary>
    /// Two decimal places: "2.50".
    /// </summary>
    TwoDecimals,
}
