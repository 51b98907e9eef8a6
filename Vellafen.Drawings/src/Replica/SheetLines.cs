using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Tests for a line in the sheet against the one wanted there, for checking what is on a readable sheet without calling it taken from it.
/// </summary>
internal static class SheetLines
{
    /// <summary>
    /// Tolerance in metres, 0.1 mm, used both for the distance off the axis and for the overlap at
    /// its ends.
    /// </summary>
    public const double SameEndM = 1e-4;

    /// <summary>The line lies along the one wanted, wherever along it.</summary>
    public static bool Along(DisplayLine drawn, DisplayLine axis)
    {
        var off = OffTheAxis(drawn, axis);
        // A line lying on the axis's extension but wholly past its ends does not count as along
        // it.
        return off is { } offTheAxis && offTheAxis <= SameEndM && Overlaps(drawn, axis);
    }

    /// <summary>How far the line strays from the one wanted, end on end, or <see langword="null"/> where there is no axis to keep to.</summary>
    public static double? OffTheAxis(DisplayLine drawn, DisplayLine axis)
    {
        var length = Distance(axis.Start, axis.End);
        // An axis shorter than the tolerance has no direction, and dividing by its length would
        // blow up, so null is returned instead.
        return length > SameEndM
            ? Math.Max(FromTheAxis(drawn.Start, axis, length), FromTheAxis(drawn.End, axis, length))
            : null;
    }

    /// <summary>
    /// How far each end of the line is from an end of the one wanted, matched the way round whose farther end lies nearer.
    /// </summary>
    public static (double Start, double End) EndsApart(DisplayLine drawn, DisplayLine wanted)
    {
        var aligned = (Start: Distance(drawn.Start, wanted.Start), End: Distance(drawn.End, wanted.End));
        var reversed = (Start: Distance(drawn.End, wanted.Start), End: Distance(drawn.Start, wanted.End));
        // Picks the end pairing with the smaller worst end, so a reversed line is not reported as
        // far off. E.g. drawn (0,0)-(1,0) and wanted (1,0)-(0,0) give 0 reversed against 1
        // aligned.
        return Math.Max(aligned.Start, aligned.End) <= Math.Max(reversed.Start, reversed.End) ? aligned : reversed;
    }

    /// <summary>How far the line is from the one wanted as a whole, each end kept on its own and the farther of them being what is true.</summary>
    public static double Apart(DisplayLine drawn, DisplayLine wanted)
    {
        var (start, end) = EndsApart(drawn, wanted);
        return Math.Max(start, end);
    }

    private static bool Overlaps(DisplayLine drawn, DisplayLine axis)
    {
        var length = Distance(axis.Start, axis.End);
        var toward = AlongTheAxis(drawn.Start, axis, length);
        var away = AlongTheAxis(drawn.End, axis, length);
        // The projections of the two ends must span some part of 0..length, with tolerance at both
        // ends, in either order.
        return Math.Max(toward, away) >= -SameEndM && Math.Min(toward, away) <= length + SameEndM;
    }

    private static double FromTheAxis(double[] point, DisplayLine axis, double length)
        => Math.Abs((axis.EndX - axis.StartX) * (axis.StartY - point[1]) - (axis.StartX - point[0]) * (axis.EndY - axis.StartY)) / length;

    private static double AlongTheAxis(double[] point, DisplayLine axis, double length)
        => ((point[0] - axis.StartX) * (axis.EndX - axis.StartX) + (point[1] - axis.StartY) * (axis.EndY - axis.StartY)) / length;

    private static double Distance(double[] a, double[] b) => double.Hypot(a[0] - b[0], a[1] - b[1]);
}
