namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// How a check is run: overlap tolerance, the sheet margin, the minimum
/// text height and the other thresholds the gates measure against.
/// </summary>
public sealed class CheckOptions
{
    /// <summary>
    /// One shared instance; the init-only properties keep it from being changed after construction.
    /// </summary>
    public static CheckOptions Default { get; } = new();

    /// <summary>Where text comes from (<see cref="TextFloor"/>).</summary>
    public TextFloor? TextFloor { get; init; }

    /// <summary>0.3 millimetre: boxes this close touch by rounding, not by collision.</summary>
    public double OverlapToleranceM { get; init; } = 0.0003;

    /// <summary>Content and balloons keep this much from the sheet border.</summary>
    public double SheetMarginM { get; init; } = 0.01;

    /// <summary>The smallest legible text height.</summary>
    public double MinimumTextHeightM { get; init; } = 0.0025;

    /// <summary>A five per cent difference is rounding, not a copy measured at the wrong size.</summary>
    public double TextHeightToleranceFraction { get; init; } = 0.05;

    /// <summary>The fraction used when judging whether text is buried in line geometry.</summary>
    public double BuriedTextFraction { get; init; } = 0.2;

    /// <summary>
    /// Whether an active border inside the stock margin counts as touching real
    /// content. Off by default.
    /// </summary>
    public bool UnreadBorderAtTheStockMargin { get; init; }
}
