namespace Vellafen.FeatureEngine.Operations.SketchTrimCorner;

/// <summary>
/// A model-space point on a straight sketch line.
/// </summary>
/// <param name="X">Model X coordinate in meters.</param>
/// <param name="Y">Model Y coordinate in meters.</param>
/// <param name="Z">Model Z coordinate in meters.</param>
public readonly record struct SketchTrimCornerPoint(double X, double Y, double Z);

/// <summary>
/// A straight sketch segment described by its two model-space endpoints.
/// </summary>
/// <param name="Start">Model-space start point.</param>
/// <param name="End">Model-space end point.</param>
public readonly record struct SketchTrimCornerLine(
    SketchTrimCornerPoint Start,
    SketchTrimCornerPoint End);

/// <summary>
/// The world coordinates SolidWorks uses to pick a trim-corner operation.
/// </summary>
/// <param name="Corner">Selection point on the true two-line intersection.</param>
/// <param name="KeepSide1">Selection point on the durable side kept from the first line.</param>
/// <param name="KeepSide2">Selection point on the durable side kept from the second line.</param>
public readonly record struct SketchTrimCornerPicks(
    SketchTrimCornerPoint Corner,
    SketchTrimCornerPoint KeepSide1,
    SketchTrimCornerPoint KeepSide2);

/// <summary>
/// Geometry that computes the corner and keep-side pick points of two sketch lines.
/// </summary>
public static class SketchTrimCornerGeometry
{
    /// <summary>Normalized parameter used for a point well inside a segment.</summary>
    private const double SegmentMidParameter = 0.5;

    /// <summary>The minimum perpendicular/parallel ratio used to reject near-parallel lines.</summary>
    private const double MinimumCornerSine = 1e-6;

    /// <summary>
    /// Resolves the physical intersection and deterministic durable sides of two lines.
    /// Degenerate, non-intersecting and near-parallel inputs return <c>false</c>.
    /// </summary>
    /// <param name="line1">First straight sketch segment in model coordinates.</param>
    /// <param name="line2">Second straight sketch segment in model coordinates.</param>
    /// <param name="picks">Computed world pick coordinates.</param>
    /// <returns><c>true</c> when both lines meet at a finite non-parallel point.</returns>
    public static bool TryResolveKeepSidePicks(
        SketchTrimCornerLine line1,
        SketchTrimCornerLine line2,
        out SketchTrimCornerPicks picks)
    {
        // Stays default on every false return, so callers must check the result before reading
        // picks.
        picks = default;

        // Directions are not normalized, so t0 and t1 below are fractions of each segment: 0 at
        // Start, 1 at End.
        var d1 = Direction(line1);
        var d2 = Direction(line2);
        var length1 = Length(d1);
        var length2 = Length(d2);
        // A zero-length segment has no direction; any segment shorter than 1e-12 is rejected
        // before dividing.
        if (length1 <= 1e-12 || length2 <= 1e-12)
        {
            return false;
        }

        // This is the full 3D cross product, so the lines may lie in any sketch plane.
        var cross = Cross(d1, d2);
        var crossLength = Length(cross);
        var denominator = crossLength * crossLength;
        // Scaling by both lengths makes the test compare the sine of the angle, so it holds for
        // any segment size; for example, lengths 2 and 3 reject when |cross| <= 6e-6.
        if (crossLength <= MinimumCornerSine * length1 * length2)
        {
            return false;
        }

        var startDelta = (
            X: line2.Start.X - line1.Start.X,
            Y: line2.Start.Y - line1.Start.Y,
            Z: line2.Start.Z - line1.Start.Z);

        // t0 and t1 may fall outside [0,1] when the corner lies beyond a segment end, which is the
        // extend case.
        var t0 = Dot(Cross(startDelta, d2), cross) / denominator;
        var t1 = Dot(Cross(startDelta, d1), cross) / denominator;
        var corner = PointAt(line1, t0);
        var otherCorner = PointAt(line2, t1);
        // Both parameters give the closest points of the two lines, so skew lines leave a gap; a
        // gap over 1e-4 means the lines do not truly meet.
        if (Distance(corner, otherCorner) > 1e-4)
        {
            return false;
        }

        picks = new SketchTrimCornerPicks(
            corner,
            PointAt(line1, KeepSideParameter(t0)),
            PointAt(line2, KeepSideParameter(t1)));
        return true;
    }

    /// <summary>
    /// Picks the middle of the longer normalized interval: [t,1] when the intersection
    /// lies at or before the segment midpoint, otherwise [0,t].
    /// </summary>
    private static double KeepSideParameter(double cornerParameter)
    {
        // Clamping keeps the pick on the segment when the corner lies beyond an end; the unclamped
        // value still picks the branch.
        var clampedParameter = Math.Clamp(cornerParameter, 0.0, 1.0);
        // With t = 0.3 the pick is (1 + 0.3) * 0.5 = 0.65, the middle of [0.3,1]; with t = 0.8 it
        // is 0.4, the middle of [0,0.8]; with t = 1.7 it clamps to 1 and gives 0.5.
        return cornerParameter > SegmentMidParameter
            ? clampedParameter * SegmentMidParameter
            : (1.0 + clampedParameter) * 0.5;
    }

    private static SketchTrimCornerPoint PointAt(
        SketchTrimCornerLine line,
        double parameter)
    {
        var d = Direction(line);
        return new SketchTrimCornerPoint(
            line.Start.X + d.X * parameter,
            line.Start.Y + d.Y * parameter,
            line.Start.Z + d.Z * parameter);
    }

    private static (double X, double Y, double Z) Direction(
        SketchTrimCornerLine line) =>
        (line.End.X - line.Start.X,
         line.End.Y - line.Start.Y,
         line.End.Z - line.Start.Z);

    private static double Length((double X, double Y, double Z) vector) =>
        Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);

    private static (double X, double Y, double Z) Cross(
        (double X, double Y, double Z) a,
        (double X, double Y, double Z) b) =>
        (a.Y * b.Z - a.Z * b.Y,
         a.Z * b.X - a.X * b.Z,
         a.X * b.Y - a.Y * b.X);

    private static double Dot(
        (double X, double Y, double Z) a,
        (double X, double Y, double Z) b) =>
        a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static double Distance(
        SketchTrimCornerPoint a,
        SketchTrimCornerPoint b) =>
        Length((a.X - b.X, a.Y - b.Y, a.Z - b.Z));
}
