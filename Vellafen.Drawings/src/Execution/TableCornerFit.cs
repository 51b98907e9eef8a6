using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// How much of a table fits clear of what a corner already prints — the number that lets a corner be
/// ruled out instead of worked with when it is taken up.
///
/// Whether a box fits at a corner is fixed by the whole of what it would meet, so this gives the
/// largest size that clears every obstacle the box overlaps, computed in the frame the corner
/// anchors in.
/// </summary>
internal static class TableCornerFit
{
    /// <summary>The whole table.</summary>
    public const double Whole = 1.0;

    /// <summary>Not one bit of it.</summary>
    private const double Nothing = 0.0;

    /// <summary>Overlaps and overhangs no larger than this are treated as touching, not crossing.</summary>
    private const double TouchingMetres = 250e-6;

    /// <summary>The smallest text a table may be reduced to — the sheet format's own limit.</summary>
    public static readonly double SmallestLegibleCharHeightMetres =
        UnitConvert.MmToMeters(DimensionTextMetrics.MinLegibleCharHeightMm);

    /// <summary>
    /// True for a box that reaches past an edge of the rectangle it was asked to fit in.
    /// </summary>
    public static bool Leaves(double[] box, double[] bounds)
        => box[0] < bounds[0] - TouchingMetres
            || box[1] < bounds[1] - TouchingMetres
            || box[2] > bounds[2] + TouchingMetres
            || box[3] > bounds[3] + TouchingMetres;

    /// <summary>True for a box that reaches into any obstacle at all.</summary>
    public static bool PrintsOver(double[] box, IReadOnlyList<double[]> obstacles)
        => (obstacles ?? Array.Empty<double[]>()).Any(obstacle =>
            obstacle is { Length: >= 4 } && Overlaps(box, obstacle));

    /// <summary>
    /// The largest fraction of <paramref name="box"/> (a [minX,minY,maxX,maxY] rectangle, the table's
    /// own outline) that still leaves <paramref name="corner"/> free to anchor into its clear
    /// region. 1 when nothing overlaps it there.
    ///
    /// Measured in the frame the corner anchors in: each overlapping obstacle caps the size by the
    /// better of the two axes along which shrinking toward the corner clears it. The tightest
    /// obstacle is the binding cap.
    /// </summary>
    public static double ScaleThatClears(
        double[] box, TableAnchorCorner corner, IReadOnlyList<double[]> obstacles)
    {
        // The whole overlapping set at once, not one obstacle at a time: the size that survives is
        // the tightest requirement across them.
        return (obstacles ?? Array.Empty<double[]>())
            .Where(obstacle => obstacle is { Length: >= 4 } && Overlaps(box, obstacle))
            .Select(obstacle => System.Math.Max(
                Clearing(box[0], box[2], obstacle[0], obstacle[2], corner.Right),
                Clearing(box[1], box[3], obstacle[1], obstacle[3], corner.Top)))
            .DefaultIfEmpty(Whole)
            .Min();
    }

    /// <summary>
    /// The same reading turned against a sheet rather than against the rivals: the largest fraction
    /// of the table that stays inside the rectangle the corner may reach.
    /// </summary>
    public static double ScaleThatStaysInside(
        double[] box, TableAnchorCorner corner, double[] bounds)
        => System.Math.Min(
            Staying(box[0], box[2], bounds[0], bounds[2], corner.Right),
            Staying(box[1], box[3], bounds[1], bounds[3], corner.Top));

    /// <summary>
    /// The reduction that makes text of <paramref name="charHeightMetres"/> print at
    /// <paramref name="smallestTextMetres"/>; infinite when the text has no measured height.
    /// </summary>
    public static double SmallestScale(double charHeightMetres, double smallestTextMetres)
        => charHeightMetres > 0 ? smallestTextMetres / charHeightMetres : double.PositiveInfinity;

    /// <summary>
    /// The placement rectangle after the table is drawn <paramref name="scale"/> smaller while
    /// still hung from the corner the caller chose.
    /// </summary>
    public static double[] Scaled(double[] box, TableAnchorCorner corner, double scale)
    {
        // The anchor point is the box's own corner on the chosen side, so the shrunk box keeps
        // that corner fixed and pulls in from the opposite edges.
        var corner2 = new[] { corner.Right ? box[2] : box[0], corner.Top ? box[3] : box[1] };
        return corner.BoxHanging(
            corner2,
            (box[2] - box[0]) * scale,
            (box[3] - box[1]) * scale);
    }

    /// <summary>
    /// Both axes must overlap by more than the touching tolerance; boxes that only share an edge or
    /// cross by a hair do not count.
    /// </summary>
    private static bool Overlaps(double[] box, double[] obstacle)
        => System.Math.Min(box[2], obstacle[2]) - System.Math.Max(box[0], obstacle[0]) > TouchingMetres
            && System.Math.Min(box[3], obstacle[3]) - System.Math.Max(box[1], obstacle[1]) > TouchingMetres;

    /// <summary>How much of one axis may be kept while shrinking toward the corner clears the
    /// obstacle on it.</summary>
    private static double Clearing(
        double low, double high, double obstacleLow, double obstacleHigh, bool hangsFromHigh)
    {
        // Span is the table's full extent on this axis, the denominator that turns a cut into a
        // fraction.
        var span = high - low;
        // A flat axis cannot be shrunk clear of anything, so it offers nothing and leaves the
        // other axis to decide.
        if (span <= 0) return Nothing;
        // Hung from the high edge, the kept part must end above the obstacle's top; hung from the
        // low edge, it must stop before the obstacle's start. E.g. box 0..0.2 hung low with an
        // obstacle starting at 0.05 keeps 0.25.
        var cut = hangsFromHigh ? high - obstacleHigh : obstacleLow - low;
        // A negative cut means the obstacle reaches past the anchor itself, so this axis cannot
        // clear it and gives 0; a cut beyond the span gives the whole table.
        return System.Math.Clamp(cut / span, Nothing, Whole);
    }

    /// <summary>How much of one axis may be kept while the table stays inside the bounds.</summary>
    private static double Staying(
        double low, double high, double boundLow, double boundHigh, bool hangsFromHigh)
    {
        var span = high - low;
        // A flat axis takes no room, so it never limits the size and must not drag the minimum
        // toward zero.
        if (span <= 0) return Whole;
        // The free room runs from the anchored edge to the far bound. E.g. box 0.1..0.5 hung low
        // inside a bound ending at 0.3 keeps 0.5 of it.
        var free = hangsFromHigh ? high - boundLow : boundHigh - low;
        return System.Math.Clamp(free / span, Nothing, Whole);
    }
}
