using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>Keeps sketch dimension leaders outside the drawn geometry when labelPosition is omitted.</summary>
public static class SketchDimensionLabel
{
    /// <summary>Default breather (metres) between a dimension's label/baseline and the drawn geometry.</summary>
    public const double OffsetMeters = 0.02;

    /// <summary>
    /// Drive-dim label x/y for an omitted position: shift along the driven axis so the label clears the drawing,
    /// keeping the leader landing on the target — horizontal dims settle beneath, vertical ones to the left.
    /// </summary>
    public static (double X, double Y) Place(double midX, double midY, bool horizontal) =>
        horizontal ? (midX, midY - OffsetMeters) : (midX - OffsetMeters, midY);

    /// <summary>
    /// Centroid of planar sketch segments in the caller's sketch plane coordinates (temp origin still current).
    /// </summary>
    public static bool TryCentroid(
        IReadOnlyList<ISketchSegment> segments,
        out double x,
        out double y)
    {
        // Outputs stay at zero when this returns false, so callers must check the return value
        // before using x and y.
        x = 0;
        y = 0;
        int n = 0;
        foreach (var seg in segments)
        {
            if (!TrySegmentCentre(seg, out var vx, out var vy))
                continue;
            x += vx;
            y += vy;
            n++;
        }

        // Returns false when no segment yields a centre, which also covers an empty list, so there
        // is never a divide by zero.
        if (n == 0)
            return false;
        // Plain average of per-segment sample points, not length-weighted; for example, a line
        // centred at (0,0) and a point at (2,4) give (1,2).
        x /= n;
        y /= n;
        return true;
    }

    private static bool TrySegmentCentre(ISketchSegment seg, out double x, out double y)
    {
        x = 0;
        y = 0;
        try
        {
            // Only lines, arcs and points contribute; any other segment type falls through to
            // false and is left out of the centroid.
            if (seg is ISketchLine line)
            {
                if (line.GetStartPoint2() is not ISketchPoint sp ||
                    line.GetEndPoint2() is not ISketchPoint ep)
                    return false;
                x = (sp.X + ep.X) / 2.0;
                y = (sp.Y + ep.Y) / 2.0;
                return true;
            }

            if (seg is ISketchArc arc)
            {
                if (arc.GetCenterPoint2() is not ISketchPoint c)
                    return false;
                x = c.X;
                // Uses the arc circle's top point (centre plus radius in Y), not its centre; for
                // example, centre (1,1) with radius 0.5 gives (1,1.5), whatever the arc's sweep.
                y = c.Y + arc.GetRadius();
                return true;
            }

            if (seg is ISketchPoint pt)
            {
                x = pt.X;
                y = pt.Y;
                return true;
            }
        }
        catch
        {
            // skip malformed segment
        }

        return false;
    }
}
