// SketchEllipseHelper — exact-ellipse COM entity. CreateEllipse + CreateEllipticalArc are ISketchSegment writers,
// giving exact analytic curves at every sample angle.

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Builds a single <see cref="ISketchSegment"/> for a sketch ellipse from a
/// (centre, major-axis endpoint, minor-axis endpoint) triple. The axis arguments are <i>points</i> —
/// SolidWorks' <c>CreateEllipse</c> wants their absolute coordinates, not centre-relative vectors.
/// </summary>
public static class SketchEllipseHelper
{
    /// <summary>
    /// Parametric point on the ellipse at <paramref name="angleDeg"/>: centre + cos(a)·U + sin(a)·M, where U/M are the
    /// (centre→major) and (centre→minor) axis vectors. U–M are orthogonal for an ellipse, so this is exact for both
    /// partial-arc endpoints.
    /// </summary>
    public static (double X, double Y, double Z) PointAtAngle(
        double cx, double cy, double cz,
        double majX, double majY, double majZ,
        double minX, double minY, double minZ,
        double angleDeg)
    {
        // U and V are the axis vectors from the centre to the given axis points, so the semi-axis
        // lengths are their magnitudes.
        double ux = majX - cx, uy = majY - cy, uz = majZ - cz;
        double vx = minX - cx, vy = minY - cy, vz = minZ - cz;
        double uLen = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        double vLen = Math.Sqrt(vx * vx + vy * vy + vz * vz);
        // A zero-length axis has no direction, so fall back to the major-axis endpoint.
        if (uLen < 1e-15 || vLen < 1e-15)
            return (majX, majY, majZ);
        // Normalising and then scaling by the length again gives cx + cos(a)·U + sin(a)·V; for
        // example, a centre at the origin with major point (2,0,0), minor point (0,1,0) and an
        // angle of 90° gives about (0,1,0).
        ux /= uLen; uy /= uLen; uz /= uLen;
        vx /= vLen; vy /= vLen; vz /= vLen;

        double a = UnitConvert.DegreesToRadians(angleDeg);
        double c = Math.Cos(a), s = Math.Sin(a);
        return (cx + uLen * c * ux + vLen * s * vx,
                cy + uLen * c * uy + vLen * s * vy,
                cz + uLen * c * uz + vLen * s * vz);
    }

    /// <summary>
    /// Start + end points of the ellipse arc swept from <paramref name="startAngleDeg"/> to <paramref name="endAngleDeg"/>, via
    /// <see cref="PointAtAngle"/>.
    /// </summary>
    public static (double StartX, double StartY, double StartZ, double EndX, double EndY, double EndZ) ArcEndpoints(
        double cx, double cy, double cz,
        double majX, double majY, double majZ,
        double minX, double minY, double minZ,
        double startAngleDeg, double endAngleDeg)
    {
        var (sx, sy, sz) = PointAtAngle(cx, cy, cz, majX, majY, majZ, minX, minY, minZ, startAngleDeg);
        var (ex, ey, ez) = PointAtAngle(cx, cy, cz, majX, majY, majZ, minX, minY, minZ, endAngleDeg);
        return (sx, sy, sz, ex, ey, ez);
    }

    /// <summary>
    /// Partial ellipse arc — <c>CreateEllipticalArc(centre, major point, minor point, start point, end point, direction)</c>
    /// with direction <c>1</c>. The endpoints come from <see cref="PointAtAngle"/>, so the arc is exact at ANY sample angle.
    /// </summary>
    public static ISketchSegment CreatePartialEllipse(
        IModelDoc2 doc, ISketchManager sketchMgr,
        double cx, double cy, double cz,
        double majX, double majY, double majZ,
        double minX, double minY, double minZ,
        double startAngleDeg, double endAngleDeg)
    {
        // The start and end points are computed from angles so they lie on the ellipse that the
        // centre and axis points define.
        var (sx, sy, sz, ex, ey, ez) = ArcEndpoints(cx, cy, cz, majX, majY, majZ,
                                                   minX, minY, minZ,
                                                   startAngleDeg, endAngleDeg);
        // The last argument (1) is the sweep direction passed to CreateEllipticalArc; endpoints
        // are always passed as start then end.
        return sketchMgr.CreateEllipticalArc(cx, cy, cz, majX, majY, majZ, minX, minY, minZ,
                                             sx, sy, sz, ex, ey, ez, (short)1);
    }

    /// <summary>
    /// Creates a 9-argument SolidWorks ellipse: centre, major-axis end point, minor-axis end point.
    /// <para>
    /// Snapshots the segment list, creates the ellipse, then selects and deletes (<c>ModelDoc2.DeleteSelection(false)</c>)
    /// every newly added segment that is construction geometry, so the axis construction lines do not remain.
    /// </para>
    /// </summary>
    public static ISketchSegment CreateEllipse(
        IModelDoc2 doc, ISketchManager sketchMgr,
        double cx, double cy, double cz,
        double majX, double majY, double majZ,
        double minX, double minY, double minZ)
    {
        // Must be taken before CreateEllipse, because the cleanup only deletes segments absent
        // from this snapshot.
        var existingSegments = SnapshotSegments(sketchMgr);
        var created = sketchMgr.CreateEllipse(cx, cy, cz, majX, majY, majZ, minX, minY, minZ);
        DeleteNewConstructionSegments(doc, sketchMgr, existingSegments);
        // CreateEllipse's result is returned without a null check; the cleanup runs even when it
        // returns null.
        return created!;
    }

    /// <summary>
    /// Deletes every construction segment in the active sketch (one select + delete per segment). Best-effort.
    /// </summary>
    public static void DeleteEllipseConstructionLines(IModelDoc2 doc, ISketchManager sketchMgr)
    {
        try
        {
            // Unlike DeleteNewConstructionSegments, this deletes every construction segment in the
            // sketch, including ones the caller flagged on purpose.
            if (sketchMgr.ActiveSketch is not { } sk)
                return;
            // Iterates a snapshot array, so deleting segments during the loop does not change the
            // sequence being walked.
            foreach (ISketchSegment seg in SnapshotSegments(sk))
            {
                try
                {
                    if (!seg.ConstructionGeometry)
                        continue;
                }
                catch
                {
                    continue;
                }

                try
                {
                    // Select2(false) replaces the selection, so each DeleteSelection removes only
                    // this segment.
                    seg.Select2(false, 0);
                    doc.DeleteSelection(false);
                }
                catch
                {
                    /* best-effort */
                }
            }
        }
        catch
        {
            /* best-effort */
        }
    }

    /// <summary>
    /// Deletes only segments added by <c>CreateEllipse</c> that are construction geometry, leaving pre-existing
    /// segments intact. Uses identity snapshots rather than count heuristics.
    /// Swallows errors — this is cleanup, not a creation seam.
    /// </summary>
    private static void DeleteNewConstructionSegments(IModelDoc2 doc, ISketchManager sketchMgr,
        IReadOnlyCollection<ISketchSegment> before)
    {
        try
        {
            if (sketchMgr.ActiveSketch is not { } sk)
                return;
            var after = SnapshotSegments(sk);
            var added = AddedByIdentity(before, after);
            foreach (ISketchSegment seg in added)
            {
                try
                {
                    // A segment whose flag cannot be read is kept, not deleted.
                    if (!seg.ConstructionGeometry)
                        continue;
                }
                catch
                {
                    continue;
                }

                try
                {
                    seg.Select2(false, 0);
                    doc.DeleteSelection(false);
                }
                catch
                {
                    /* best-effort */
                }
            }
        }
        catch
        {
            /* best-effort */
        }
    }

    /// <summary>Snapshots the active sketch's segment list (empty when no sketch is active).</summary>
    private static ISketchSegment[] SnapshotSegments(ISketchManager sketchMgr)
    {
        var sk = sketchMgr.ActiveSketch;
        return sk is not null ? SnapshotSegments(sk) : [];
    }

    /// <summary>Snapshots <paramref name="sketch"/>'s segment list via its (untyped) <c>GetSketchSegments</c>.</summary>
    private static ISketchSegment[] SnapshotSegments(ISketch sketch)
    {
        // SketchSegment[] is marshalled as object[] by the .NET COM interop layer.
        if (sketch.GetSketchSegments() is not object[] raw)
            return [];
        var segs = new List<ISketchSegment>(raw.Length);
        foreach (object item in raw)
        {
            if (item is ISketchSegment segment)
                segs.Add(segment);
        }

        return segs.ToArray();
    }

    /// <summary>
    /// Segments in <paramref name="after"/> that are not the same COM object as any in <paramref name="before"/> — the
    /// segments <c>CreateEllipse</c> just added. Identity, not count: a whole-list count pair cannot separate pre-existing
    /// segments from the new ellipse when both add the same number of segments.
    /// </summary>
    internal static List<T> AddedByIdentity<T>(IReadOnlyCollection<T> before, IReadOnlyCollection<T> after)
        where T : class
    {
        // Reference equality compares COM wrapper identity; a segment that comes back as a
        // different wrapper object would count as added.
        var seen = new HashSet<T>(before, ReferenceEqualityComparer.Instance);
        var added = new List<T>();
        foreach (T seg in after)
        {
            // Null entries in the after list are skipped, never reported as added.
            if (seg is not null && !seen.Contains(seg))
                added.Add(seg);
        }

        return added;
    }
}
