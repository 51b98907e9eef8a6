/*
 * Computes pick coordinates on sketch lines and arcs: a point on the segment near its middle, the
 * curve point nearest a reference point, raw endpoints, and a point just past the far end of a
 * line. COM calls are wrapped so that failure comes back as false or null rather than an
 * exception, except in ReadEndpointsMeters, which catches only COM interop errors.
 * TryGetMidpointMeters falls back to TryGetClosestPointOnSegment when no shape-specific rule
 * applies, and TryGetAlternateEndpointPick reads line endpoints through TryGetLineEndpointsMeters,
 * which reuses ReadEndpointsMeters.
 */
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Shared sketch segment geometry helpers used by preview highlighting and stable pick export.
/// </summary>
public static class SketchSegmentGeometry
{
    /// <summary>
    /// Both endpoints of a line or arc, as the X, Y and Z values read from its sketch points.
    /// </summary>
    public readonly record struct SegmentEndpoints(
        double StartX, double StartY, double StartZ,
        double EndX, double EndY, double EndZ);

    /// <summary>
    /// Returns a point lying on the segment: the average of the endpoints for a line, the start
    /// point for a full circle, the curve value at the middle parameter for an open arc (with an
    /// angle-based fallback), and for any other segment type the curve point nearest the origin.
    /// </summary>
    public static bool TryGetMidpointMeters(ISketchSegment segment, out double x, out double y, out double z)
    {
        x = y = z = 0;
        try
        {
            if (segment is ISketchLine line)
            {
                var s = line.GetStartPoint2() as ISketchPoint;
                var e = line.GetEndPoint2() as ISketchPoint;
                if (s is null || e is null) return false;
                x = (s.X + e.X) / 2.0;
                y = (s.Y + e.Y) / 2.0;
                z = (s.Z + e.Z) / 2.0;
                return true;
            }

            if (segment is ISketchArc arc)
            {
                // For a full circle the start point is returned, since it lies on the curve; the
                // center is read only to check that it exists.
                if (arc.IsCircle() != 0)
                {
                    var center = arc.GetCenterPoint2() as ISketchPoint;
                    var start = arc.GetStartPoint2() as ISketchPoint;
                    if (center is null || start is null) return false;
                    x = start.X; y = start.Y; z = start.Z;
                    return true;
                }

                try
                {
                    if (segment.GetCurve() is ICurve curve)
                    {
                        // The middle of the parameter range gives a point halfway along the arc's
                        // curve; if the curve or its evaluation fails, control drops to the
                        // angle-based computation below.
                        curve.GetEndParams(out var pStart, out var pEnd, out _, out _);
                        var pMid = (pStart + pEnd) / 2.0;
                        if (curve.Evaluate2(pMid, 0) is double[] pt && pt.Length >= 3)
                        {
                            x = pt[0]; y = pt[1]; z = pt[2];
                            return true;
                        }
                    }
                }
                catch { /* fall back */ }

                var s = arc.GetStartPoint2() as ISketchPoint;
                var e = arc.GetEndPoint2() as ISketchPoint;
                var c = arc.GetCenterPoint2() as ISketchPoint;
                if (s is null || e is null || c is null) return false;
                // The fallback works in the X-Y plane only. The end angle is lifted by
                // NormalizeAngle to within one turn at or above the start angle, so the midpoint
                // is halfway along the counterclockwise sweep. Example: a start angle of π/2 and
                // an end angle of 0 give an end of 2π and a mid angle of 5π/4. Z is taken from the
                // center.
                var sa = Math.Atan2(s.Y - c.Y, s.X - c.X);
                var ea = NormalizeAngle(Math.Atan2(e.Y - c.Y, e.X - c.X), sa);
                var mid = (sa + ea) / 2.0;
                var r = arc.GetRadius();
                x = c.X + r * Math.Cos(mid);
                y = c.Y + r * Math.Sin(mid);
                z = c.Z;
                return true;
            }

            // Segments that are neither lines nor arcs get the curve point nearest the origin.
            if (TryGetClosestPointOnSegment(segment, 0, 0, 0, out x, out y, out z)) return true;
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Projects a reference point onto the segment's curve. On failure the outputs keep the
    /// reference coordinates, so callers can still use them as a raw pick.
    /// </summary>
    public static bool TryGetClosestPointOnSegment(
        ISketchSegment segment,
        double refX,
        double refY,
        double refZ,
        out double pickX,
        out double pickY,
        out double pickZ)
    {
        pickX = refX;
        pickY = refY;
        pickZ = refZ;
        try
        {
            if (segment.GetCurve() is not ICurve curve) return false;
            if (curve.GetClosestPointOn(refX, refY, refZ) is not double[] pt || pt.Length < 3) return false;
            pickX = pt[0];
            pickY = pt[1];
            pickZ = pt[2];
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sketch segment name (e.g. <c>Line3</c>, <c>Arc1</c>) for selection-name fallbacks.
    /// </summary>
    public static string? TryGetSelectionName(ISketchSegment segment)
    {
        try
        {
            var name = segment.GetName();
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the start and end of a line or arc; other segment types or missing points give null.
    /// Only COM interop errors are caught, so any other exception reaches the caller.
    /// </summary>
    public static SegmentEndpoints? ReadEndpointsMeters(ISketchSegment segment)
    {
        try
        {
            var (startObj, endObj) = segment switch
            {
                ISketchLine line => (line.GetStartPoint2(), line.GetEndPoint2()),
                ISketchArc arc => (arc.GetStartPoint2(), arc.GetEndPoint2()),
                _ => ((object?)null, (object?)null),
            };

            if (startObj is not ISketchPoint start || endObj is not ISketchPoint end)
                return null;

            return new SegmentEndpoints(start.X, start.Y, start.Z, end.X, end.Y, end.Z);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
        catch (System.Runtime.InteropServices.InvalidComObjectException)
        {
            return null;
        }
    }

    public static bool TryGetLineEndpointsMeters(
        ISketchSegment segment,
        out double startX,
        out double startY,
        out double startZ,
        out double endX,
        out double endY,
        out double endZ)
    {
        // Arcs are rejected here even though ReadEndpointsMeters accepts them; on failure every
        // output is zero.
        var endpoints = segment is ISketchLine ? ReadEndpointsMeters(segment) : null;
        startX = endpoints?.StartX ?? 0;
        startY = endpoints?.StartY ?? 0;
        startZ = endpoints?.StartZ ?? 0;
        endX = endpoints?.EndX ?? 0;
        endY = endpoints?.EndY ?? 0;
        endZ = endpoints?.EndZ ?? 0;
        return endpoints is not null;
    }

    public static bool TryGetAlternateEndpointPick(
        ISketchSegment segment,
        double pickX,
        double pickY,
        double pickZ,
        out double altX,
        out double altY,
        out double altZ)
    {
        altX = altY = altZ = 0;
        if (!TryGetLineEndpointsMeters(segment, out var sx, out var sy, out var sz, out var ex, out var ey, out var ez))
            return false;

        return TryGetAlternateEndpointPickFromEndpoints(pickX, pickY, pickZ, sx, sy, sz, ex, ey, ez, out altX, out altY, out altZ);
    }

    public static bool TryGetAlternateEndpointPickFromEndpoints(
        double pickX,
        double pickY,
        double pickZ,
        double startX,
        double startY,
        double startZ,
        double endX,
        double endY,
        double endZ,
        out double altX,
        out double altY,
        out double altZ)
    {
        altX = altY = altZ = 0;

        // Squared distances are enough because they are only compared; a tie puts the alternate
        // past the end point.
        var distStart = DistSq(pickX, pickY, pickZ, startX, startY, startZ);
        var distEnd = DistSq(pickX, pickY, pickZ, endX, endY, endZ);

        var dx = endX - startX;
        var dy = endY - startY;
        var dz = endZ - startZ;
        var len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len < 1e-12) return false;

        var ux = dx / len;
        var uy = dy / len;
        var uz = dz / len;
        // The alternate sits 5% of the line length beyond the far endpoint, on the line's own
        // extension. Example: start (0,0,0), end (10,0,0), pick (2,0,0): distStart 4 is below
        // distEnd 64, so the result is (10.5,0,0).
        var offset = len * 0.05;

        if (distStart <= distEnd)
        {
            altX = endX + ux * offset;
            altY = endY + uy * offset;
            altZ = endZ + uz * offset;
        }
        else
        {
            altX = startX - ux * offset;
            altY = startY - uy * offset;
            altZ = startZ - uz * offset;
        }

        return true;
    }

    private static double DistSq(double ax, double ay, double az, double bx, double by, double bz)
    {
        var dx = ax - bx;
        var dy = ay - by;
        var dz = az - bz;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// Shifts the angle by whole turns until it lies between reference and reference plus 2π; the
    /// 1e-9 slack keeps an angle equal to either bound from being moved a full turn.
    /// </summary>
    private static double NormalizeAngle(double angle, double reference)
    {
        while (angle < reference - 1e-9) angle += Math.PI * 2.0;
        while (angle > reference + Math.PI * 2.0 + 1e-9) angle -= Math.PI * 2.0;
        return angle;
    }
}
