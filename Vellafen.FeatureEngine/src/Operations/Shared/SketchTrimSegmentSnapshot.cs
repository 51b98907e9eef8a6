using System;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Snapshot of a sketch segment's end-point coordinates, used to verify
/// that a <c>SketchManager.SketchTrim(...)</c> call actually changed
/// geometry when SolidWorks returned <c>true</c> silently (the boolean
/// success signal lies in some scenarios — the sketch trim may succeed at
/// the API level but leave the segment unchanged because the trim
/// primitive didn't find a matching cutter, or the trim was applied to
/// something that doesn't accept the chosen mode).
/// </summary>
public readonly struct SketchTrimSegmentSnapshot
{
    public bool IsFullCircle { get; init; }

    public double StartX { get; init; }
    public double StartY { get; init; }
    public double StartZ { get; init; }

    public double EndX { get; init; }
    public double EndY { get; init; }
    public double EndZ { get; init; }

    /// <summary>
    /// Captures the pre/post-trim signature for a sketch segment. Lines and
    /// arcs report their endpoints; for unknown segment types we still
    /// return a snapshot (with zeros) so the wrapper can at least compare
    /// "did anything change".
    /// </summary>
    public static SketchTrimSegmentSnapshot Capture(ISketchSegment segment)
    {
        try
        {
            if (segment is ISketchArc arc)
            {
                bool isCircle = false;
                // IsCircle reports through an int, so any non-zero value counts as a full circle;
                // a throw is taken as "not a circle" so the end points are still captured.
                try { isCircle = arc.IsCircle() != 0; } catch { isCircle = false; }

                // A point that fails the cast leaves its coordinates at zero rather than aborting
                // the capture.
                var start = arc.GetStartPoint2() as ISketchPoint;
                var end = arc.GetEndPoint2() as ISketchPoint;

                return new SketchTrimSegmentSnapshot
                {
                    IsFullCircle = isCircle,
                    StartX = start?.X ?? 0d,
                    StartY = start?.Y ?? 0d,
                    StartZ = start?.Z ?? 0d,
                    EndX = end?.X ?? 0d,
                    EndY = end?.Y ?? 0d,
                    EndZ = end?.Z ?? 0d
                };
            }

            if (segment is ISketchLine line)
            {
                var start = line.GetStartPoint2() as ISketchPoint;
                var end = line.GetEndPoint2() as ISketchPoint;

                return new SketchTrimSegmentSnapshot
                {
                    StartX = start?.X ?? 0d,
                    StartY = start?.Y ?? 0d,
                    StartZ = start?.Z ?? 0d,
                    EndX = end?.X ?? 0d,
                    EndY = end?.Y ?? 0d,
                    EndZ = end?.Z ?? 0d
                };
            }

            // Lines and arcs have already returned, so both casts here yield null and this path
            // always produces an all-zero snapshot.
            var startCast = segment as ISketchLine;
            var startPoint = (startCast?.GetStartPoint2() as ISketchPoint) 
                ?? ((segment as ISketchArc)?.GetStartPoint2() as ISketchPoint);

            var endCast = segment as ISketchLine;
            var endPoint = (endCast?.GetEndPoint2() as ISketchPoint) 
                ?? ((segment as ISketchArc)?.GetEndPoint2() as ISketchPoint);

            return new SketchTrimSegmentSnapshot
            {
                StartX = startPoint?.X ?? 0d,
                StartY = startPoint?.Y ?? 0d,
                StartZ = startPoint?.Z ?? 0d,
                EndX = endPoint?.X ?? 0d,
                EndY = endPoint?.Y ?? 0d,
                EndZ = endPoint?.Z ?? 0d
            };
        }
        catch
        {
            // Any COM failure yields the all-zero snapshot, so two failed captures compare as
            // unchanged.
            return new SketchTrimSegmentSnapshot();
        }
    }

    /// <summary>
    /// Returns <c>true</c> if any of the captured coordinates differ between
    /// this snapshot and <paramref name="other"/>. Uses a small tolerance
    /// (1e-9 m, well below any sketch precision concern).
    /// </summary>
    public bool HasGeometryChanged(SketchTrimSegmentSnapshot other)
    {
        // Only a circle that stopped being a full circle counts here; the reverse change falls
        // through to the coordinate comparison.
        if (IsFullCircle && !other.IsFullCircle) return true;

        // Coordinates are in meters, so 1e-9 is a nanometre; a move of 2e-9 on any axis reports a
        // change.
        const double tol = 1e-9;

        return !NearlyEqual(StartX, other.StartX, tol)
            || !NearlyEqual(StartY, other.StartY, tol)
            || !NearlyEqual(StartZ, other.StartZ, tol)
            || !NearlyEqual(EndX, other.EndX, tol)
            || !NearlyEqual(EndY, other.EndY, tol)
            || !NearlyEqual(EndZ, other.EndZ, tol);
    }

    /// <summary>
    /// Inclusive bound: a difference of exactly tol still counts as equal.
    /// </summary>
    private static bool NearlyEqual(double a, double b, double tol)
        => Math.Abs(a - b) <= tol;
}
