/*
 * Computes sketch-space geometry for trim picks: the points where one segment crosses the other
 * segments of its sketch, and whether a pick lies near one of them. CollectIntersections reads
 * each segment's curve and endpoint bounds and splits a full circle into two halves at the point
 * opposite its start. It asks SolidWorks' curve intersection about every pairing of halves and
 * pools the hits through AddUniquePoint, so near-identical points collapse. IsNearIntersection
 * then tests a pick against that list. The ray-crossing and point-in-circle methods are standalone
 * 2-D predicates.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Geometry helpers for resolving sketch-space trim picks.
/// </summary>
public static class SketchTrimGeometry
{
        /// <summary>
        /// IsNearIntersection compares squared distance with the square of this value, so a pick up
        /// to 0.1 mm from a crossing counts as on it.
        /// </summary>
        public const double IntersectionToleranceMeters = 1e-4;

        /// <summary>
        /// Returns the requested trims as a new list, in the order they were given.
        /// </summary>
        public static List<SketchTrimPower.SketchTrimPick> NormalizeTrims(
            IReadOnlyList<SketchTrimPower.SketchTrimPick> trims)
        {
            // The spread copies the items into a fresh list, so the caller can change the result
            // without touching the input; nothing is sorted or de-duplicated.
            return [.. trims];
        }

    /// <summary>
    /// Collects every sketch-space intersection between <paramref name="segment" /> and the other
    /// segments in <paramref name="sketch" />, using <c>ICurve.IntersectCurve</c> between bounded
    /// segment instances so SolidWorks itself computes the crossing points.
    /// </summary>
    public static List<(double X, double Y, double Z)> CollectIntersections(ISketchSegment segment, ISketch sketch)
    {
        var output = new List<(double X, double Y, double Z)>();
        if (segment.GetCurve() is not ICurve curve)
            return output;

        // Only lines and arcs yield bounds, so any other kind of segment ends the search with an
        // empty list.
        if (!TryGetCurveBounds(segment, out var start, out var end))
            return output;

        // For full circles, start==end, so split into two halves for IntersectCurve.
        var isFullCircle = IsFullCircleSegment(segment);
        // A full circle starts and ends at the same point, so one bounded range would be empty. If
        // the antipodal point cannot be read, the circle keeps that single start-to-end range.
        double[]? antipodal = null;
        if (isFullCircle && segment is ISketchArc fullArc)
            antipodal = TryGetAntipodal(fullArc);

        var segments = sketch.GetSketchSegments() as object[];
        if (segments is null)
            return output;

        foreach (var obj in segments)
        {
            // ReferenceEquals skips the segment being trimmed, so it is never intersected with
            // itself.
            if (obj is not ISketchSegment candidate || ReferenceEquals(candidate, segment))
                continue;

            if (candidate.GetCurve() is not ICurve candCurve)
                continue;

            if (!TryGetCurveBounds(candidate, out var candStart, out var candEnd))
                continue;

            var candIsFullCircle = IsFullCircleSegment(candidate);
            double[]? candAntipodal = null;
            if (candIsFullCircle && candidate is ISketchArc candArc)
                candAntipodal = TryGetAntipodal(candArc);

            // Build bounded halves for each side.
            ValueTuple<double[], double[]>[] candHalves = candIsFullCircle && candAntipodal is not null
                ? [ (candStart, candAntipodal), (candAntipodal, candEnd) ]
                : [ (candStart, candEnd) ];

            // Two circles therefore cost four IntersectCurve calls, one for each pair of halves.
            ValueTuple<double[], double[]>[] selfHalves = isFullCircle && antipodal is not null
                ? [ (start, antipodal), (antipodal, end) ]
                : [ (start, end) ];

            foreach (var (candS, candE) in candHalves)
            {
                foreach (var (selfS, selfE) in selfHalves)
                {
                    // A failure here drops only this pair of halves; the other pairs and
                    // candidates are still tried.
                    try
                    {
                        var result = candCurve.IntersectCurve(curve, candS, candE, selfS, selfE) as double[];
                        if (result is null || result.Length < 3)
                            continue;

                        // The result is read as x,y,z triples, and the k + 2 bound ignores an
                        // incomplete trailing group. A crossing found by two half-pairs, such as
                        // one at a split point, is kept once.
                        for (var k = 0; k + 2 < result.Length; k += 3)
                            AddUniquePoint(output, result[k], result[k + 1], result[k + 2]);
                    }
                    catch
                    {
                        // Curve intersection failed — skip this candidate pair.
                    }
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Selected-entity name for a sketch segment, trimmed, or null when the name is empty or cannot
    /// be read.
    /// </summary>
    public static string? TryGetSegmentSelectionName(ISketchSegment segment)
    {
        try
        {
            var name = segment.GetName();
            // A name that is only whitespace becomes null, the same as an empty one.
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tests whether a pick lands within <paramref name="toleranceMeters" /> of any supplied
    /// intersection.
    /// </summary>
    public static bool IsNearIntersection(
        double pickX,
        double pickY,
        double pickZ,
        IReadOnlyList<(double X, double Y, double Z)> intersections,
        double toleranceMeters = IntersectionToleranceMeters)
    {
        foreach (var (x, y, z) in intersections)
        {
            var dx = pickX - x;
            var dy = pickY - y;
            var dz = pickZ - z;
            if (dx * dx + dy * dy + dz * dz <= toleranceMeters * toleranceMeters)
                return true;
        }

        return false;
    }

    /// <summary>Classic horizontal-ray casting test on a line segment.</summary>
    internal static int RayCrossingsLine(double px, double py, double x0, double y0, double x1, double y1)
    {
        // An edge counts only when its ends lie strictly on opposite sides of py. This means a
        // vertex at exactly py counts for just one of its edges, and a horizontal edge never
        // reaches the division below. Example: edge (0,0)-(2,2) with point (0,1) gives xCross = 1,
        // which is greater than 0, so the result is 1.
        if ((y0 > py) == (y1 > py))
            return 0;
        var xCross = x0 + (py - y0) * (x1 - x0) / (y1 - y0);
        return xCross > px ? 1 : 0;
    }

    internal static bool PointInsideCircle(double px, double py, double cx, double cy, double r)
    {
        var dx = px - cx;
        var dy = py - cy;
        // The comparison is strict, so a point exactly on the circle counts as outside.
        return dx * dx + dy * dy < r * r;
    }

    private static bool IsFullCircleSegment(ISketchSegment segment)
    {
        try
        {
            // IsCircle returns an int, and any nonzero value means the arc is a closed circle.
            return segment is ISketchArc arc
                   && arc.IsCircle() != 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetCurveBounds(ISketchSegment segment, out double[] start, out double[] end)
    {
        start = [];
        end = [];
        try
        {
            ISketchPoint? startPt = null;
            ISketchPoint? endPt = null;
            if (segment is ISketchLine line)
            {
                startPt = line.GetStartPoint2() as ISketchPoint;
                endPt = line.GetEndPoint2() as ISketchPoint;
            }
            else if (segment is ISketchArc arc)
            {
                startPt = arc.GetStartPoint2() as ISketchPoint;
                endPt = arc.GetEndPoint2() as ISketchPoint;
            }

            if (startPt is null || endPt is null)
                return false;

            // The points are copied into three-element arrays, which is the form passed as bounds
            // to IntersectCurve.
            start = [startPt.X, startPt.Y, startPt.Z];
            end = [endPt.X, endPt.Y, endPt.Z];
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static double[]? TryGetAntipodal(ISketchArc arc)
    {
        try
        {
            if (arc.GetStartPoint2() is not ISketchPoint startPt || arc.GetCenterPoint2() is not ISketchPoint center)
                return null;

            // The start is reflected through the center. For example, start (2,0,0) and center
            // (0,0,0) give (-2,0,0), the point halfway round.
            return [2.0 * center.X - startPt.X, 2.0 * center.Y - startPt.Y, 2.0 * center.Z - startPt.Z];
        }
        catch
        {
            return null;
        }
    }

    private static void AddUniquePoint(List<(double X, double Y, double Z)> points, double x, double y, double z)
    {
        // De-dup tolerance of 1e-4 (squared distance ≤ 1e-8).
        const double dupSq = 1e-8;

        // This is a linear scan over the list, and the first point within 1e-4 m wins. The
        // duplicate tolerance equals IntersectionToleranceMeters squared.
        foreach (var (px, py, pz) in points)
        {
            var dx = px - x;
            var dy = py - y;
            var dz = pz - z;
            if (dx * dx + dy * dy + dz * dz <= dupSq)
                return;
        }

        points.Add((x, y, z));
    }
}
