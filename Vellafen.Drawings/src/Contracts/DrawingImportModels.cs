using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Null-tolerant on purpose: it is called on a possibly null plan and returns an empty list in that
/// case.
/// </summary>
public static class DimensionImportPlanExtensions
{
    /// <summary>The plan's model extents in millimeters, or none when the plan or its extents are absent.</summary>
    public static IReadOnlyList<double> ExtentsMm(this DimensionImportPlan plan)
        => plan?.ModelExtentsMm ?? Array.Empty<double>();
}

/// <summary>
/// The bounds apply to digits after the decimal point; 0 shows whole numbers only.
/// </summary>
public static class DrawingDimensionPrecision
{
    /// <summary>The range of decimal places a dimension may display.</summary>
    public const int MinDecimals = 0;
    /// <summary>
    /// A request asking for 9 or more decimal places is rejected by IsValid.
    /// </summary>
    public const int MaxDecimals = 8;

    /// <summary>
    /// Whether a requested number of decimals lies within the allowed range;
    /// null is not valid.
    /// </summary>
    public static bool IsValid(int? decimals) => decimals is >= MinDecimals and <= MaxDecimals;
}
