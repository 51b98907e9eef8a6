namespace Vellafen.FeatureEngine.Context;

using Vellafen.FeatureEngine.Base;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

/// <summary>
/// A sketch's bounding box and how much of the geometry bounded it: none
/// (<see cref="SketchExtentState.Empty"/>), all
/// (<see cref="SketchExtentState.Measured"/>), or some where the size is only a floor.
/// </summary>
public sealed record SketchExtentMeasurement(
    SketchExtentState State,
    double? WidthMm,
    double? HeightMm,
    int MeasuredSegments,
    int UnmeasuredSegments,
    IReadOnlyList<string> UnmeasuredKinds)
{
    /// <summary>Every segment, bounded or not: the headline counts both so a partial measurement is never confused with a whole one.</summary>
    public int TotalSegments => MeasuredSegments + UnmeasuredSegments;

    /// <summary>The measurement of nothing: no geometry, nothing bounded.</summary>
    public static SketchExtentMeasurement None { get; } = new(
        SketchExtentState.Empty, null, null, 0, 0, Array.Empty<string>());
}

/// <summary>
/// The caution a DXF/DWG import gives the user about the sketch's measured size, so the assumed
/// unit can be checked.
/// </summary>
public static class DxfImportExtentNarrative
{
    /// <summary>
    /// The clause that tells the user to check the size — total ONLY when every segment was
    /// measured. <paramref name="unitsToken"/> is the unit the import assumed and
    /// <paramref name="reimportToolName"/> is named verbatim so the instruction is runnable.
    /// </summary>
    public static string Clause(SketchExtentMeasurement extent, string unitsToken, string reimportToolName)
    {
        // A size is stated as the true extent only when every segment was bounded and both
        // dimensions exist; any other combination falls through.
        if (extent.State == SketchExtentState.Measured && extent.WidthMm is { } measuredWidth
            && extent.HeightMm is { } measuredHeight)
        {
            // F2 rounds to two decimals, so 12.345 by 6.7 mm prints as 12.35 x 6.70 mm.
            return $"Sketch extent {measuredWidth:F2} x {measuredHeight:F2} mm, measured from every segment. If that is the wrong size, " +
                $"the file is not in {unitsToken} — re-run {reimportToolName} with importUnits set to the " +
                $"right one. ";
        }

        // Partial with both dimensions means some segments were bounded, so the box is only a
        // floor on the real size.
        if (extent.State == SketchExtentState.Partial && extent.WidthMm is { } floorWidth
            && extent.HeightMm is { } floorHeight)
        {
            // Total counts both kinds, so 3 unbounded of 10 reads as "3 of 10" rather than hiding
            // the measured seven.
            return $"Sketch extent is AT LEAST {floorWidth:F2} x {floorHeight:F2} mm — a LOWER BOUND, not the size: {extent.UnmeasuredSegments} of {extent.TotalSegments} segments " +
                $"({string.Join(", ", extent.UnmeasuredKinds)}) could not be bounded, so the real profile is " +
                $"that size or larger. Check it against a known dimension before you accept {unitsToken}. ";
        }

        // Partial without dimensions means no segment could be bounded; every other state,
        // including Empty or Measured lacking a dimension, gets the no-geometry text.
        return extent.State == SketchExtentState.Partial
            ? $"The extent could NOT be measured: all {extent.UnmeasuredSegments} segments " +
                $"({string.Join(", ", extent.UnmeasuredKinds)}) are kinds this host cannot bound. Do not " +
                $"assume the file is in {unitsToken} and do not report a size — get a known dimension from " +
                "the user or the drawing first. "
            : "The sketch carries no measurable geometry, so there is no extent to check the unit against. ";
    }
}

/// <summary>What one real import produced: the fresh part, its sketches, and why it stopped if it did.</summary>
/// <param name="SketchNames">The sketches written, in file order.</param>
/// <param name="Extent">The whole geometry's extent in millimetres, for the one unit caution at the end.</param>
/// <param name="Failure">Why the import refused, or null when <paramref name="Document"/> is the answer.</param>
public sealed record DxfDwgImportOutcome(
    IModelDoc2? Document,
    IReadOnlyList<string> SketchNames,
    SketchExtentMeasurement Extent,
    int Errors,
    string? Failure)
{
    /// <summary>The last sketch written, or null when none was.</summary>
    public string? PrimarySketchName => SketchNames.Count > 0 ? SketchNames[^1] : null;
}

/// <summary>
/// A unit a DXF/DWG import may be asked to assume: its canonical token and the document length
/// unit that denotes it. <see cref="DxfImportUnits.TryResolve"/> builds it from
/// <see cref="LinearUnits"/> and <see cref="DocumentUnitSystem.LengthUnitOf"/>.
/// </summary>
public readonly record struct DxfImportUnit(string Token, swLengthUnit_e Unit);

/// <summary>See <see cref="DxfImportUnit"/> — the table every import path shares, canonical token first.</summary>
public static class DxfImportUnits
{
    /// <summary>The unit an import assumes when the file names none.</summary>
    public const LinearUnit DefaultUnit = LinearUnit.Millimeters;

    /// <summary>The token a run assumes: what answers <c>importUnits</c> when the caller did not.</summary>
    public static string DefaultToken => LinearUnits.CanonicalToken(DefaultUnit);

    /// <summary>Every unit a run may assume, canonical tokens — the schema's enum is this list, once.</summary>
    public static IReadOnlyList<string> Tokens => LinearUnits.CanonicalTokens;

    /// <summary>Resolves a name to its unit and its document unit, or returns false.</summary>
    public static bool TryResolve(string token, out DxfImportUnit resolved)
    {
        if (!LinearUnits.TryParse(token, out var unit))
        {
            // The out value must be assigned on every path; default carries a null token and must
            // not be used when false is returned.
            resolved = default;
            return false;
        }

        // TryParse succeeded, so the nullable is known to hold a value here.
        var linear = unit.GetValueOrDefault();
        // The canonical token replaces the caller's spelling, so any accepted alias reports the
        // same token downstream.
        resolved = new DxfImportUnit(LinearUnits.CanonicalToken(linear), DocumentUnitSystem.LengthUnitOf(linear));
        return true;
    }
}
