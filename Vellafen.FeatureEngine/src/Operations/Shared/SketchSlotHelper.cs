using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vellafen.FeatureEngine.Audit;
using Vellafen;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Operations.Sketches;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Shared geometry primitives for slot boundary construction.
/// Both <c>sketch_add_slots</c> and <c>create_slot</c> (XYZ variants) construct
/// stadium-shaped slots from these helpers.
/// </summary>
public static class SketchSlotHelper
{
    private const string SlotSegmentEndpointsUnreadable = "slot.segment-endpoints-unreadable";

    /// <summary>
    /// Draw a straight slot with rectangular mid-section and semicircular end caps.
    /// The four boundary entities are: two parallel lines along the slot axis,
    /// and two semicircular arcs bridging each end.
    /// </summary>
    public static void DrawStraightSlot(
        ISketchManager sketchMgr,
        double x1, double y1, double z1,
        double x2, double y2, double z2,
        double width,
        CaptureSegmentFn? capture)
    {
        // Canonical creation/report form: the SolidWorks creation dialog's Straight slot with
        // centerline (SketchSlot), native to the active sketch's plane.
        double arcX = (x1 + x2) / 2, arcY = (y1 + y2) / 2, arcZ = (z1 + z2) / 2;
        // Tries the native slot first; the midpoint fills the unused third point, and the arc
        // direction only matters for arc slot types.
        if (TryNativeSketchSlot(sketchMgr, capture, 0, 0, width,
            x1, y1, z1, x2, y2, z2, arcX, arcY, arcZ, DefaultArcDirection(x1, y1, x2, y2)))
        {
            return;
        }

        // Reached only when the native call failed, threw or returned a zero-size slot, so the
        // outline is drawn here from lines and arcs.
        DecomposeStraightSlot(sketchMgr, x1, y1, z1, x2, y2, z2, width, capture);
    }

    /// <summary>
    /// Draw a centerpoint straight slot: centre + cap centre define the axis,
    /// with rectangular mid-section and semicircular end caps.
    /// </summary>
    public static void DrawCenterpointStraightSlot(
        ISketchManager sketchMgr,
        double cx, double cy, double cz,
        double capX, double capY, double capZ,
        double width,
        CaptureSegmentFn? capture)
    {
        // The native centerpoint form needs a point on the slot's side, half the width off the cap
        // centre, perpendicular to the axis.
        WidthSidePoint(cx, cy, cz, capX, capY, capZ, width, out var wx, out var wy, out var wz);

        // Canonical creation/report form: the SolidWorks creation dialog's Centerpoint straight
        // slot seen from its short side (SketchSlot; width + centre + width point).
        if (TryNativeSketchSlot(sketchMgr, capture, 1, 0, width,
            cx, cy, cz, capX, capY, capZ, wx, wy, wz,
            DefaultArcDirection(cx, cy, capX, capY)))
        {
            return;
        }

        // Mirrors the cap centre through the centre, giving the far cap. Example: centre (0,0),
        // cap (2,1) gives (-2,-1), so the axis runs cap to cap.
        var opp2x = 2 * cx - capX;
        var opp2y = 2 * cy - capY;
        var opp2z = 2 * cz - capZ;

        DecomposeStraightSlot(sketchMgr, capX, capY, capZ, opp2x, opp2y, opp2z, width, capture);
    }

    /// <summary>
    /// Draw a three-point arc slot: arc centerline with three points,
    /// with rectangular mid-section (lines along arc curvature) and
    /// semicircular end caps.
    /// </summary>
    public static void DrawThreePointArcSlot(
        ISketchManager sketchMgr,
        double x1, double y1, double z1,
        double x2, double y2, double z2,
        double x3, double y3, double z3,
        double width,
        CaptureSegmentFn? capture)
    {
        // Canonical creation/report form: the SolidWorks creation dialog's Three point arc slot
        // (start / through / end + width direction).
        if (TryNativeSketchSlot(sketchMgr, capture, 3, 0, width,
            x1, y1, z1, x2, y2, z2, x3, y3, z3,
            ArcDirectionFromThreePoints(x1, y1, x2, y2, x3, y3)))
        {
            return;
        }

        DecomposeThreePointArcSlot(sketchMgr, x1, y1, z1, x2, y2, z2, x3, y3, z3, width, capture);
    }

    /// <summary>
    /// Draw a centerpoint arc slot: centre + start + end with rectangular
    /// mid-section (concentric arcs) and semicircular end caps.
    /// </summary>
    public static void DrawCenterpointArcSlot(
        ISketchManager sketchMgr,
        double cx, double cy, double cz,
        double sx, double sy, double sz,
        double ex, double ey, double ez,
        int direction, // 0 = shortest, 1 = +Z plane, -1 = -Z plane
        double width,
        CaptureSegmentFn? capture)
    {
        // A direction of 0 is resolved here from the start/end cross product, so the native call
        // and the decomposition get the same sweep sense.
        var arcDirection = direction != 0 ? direction : ArcDirectionFromCenterArc(cx, cy, sx, sy, ex, ey);

        // Canonical creation/report form: the SolidWorks creation dialog's Centerpoint arc slot
        // (centre + start + end + width direction).
        if (TryNativeSketchSlot(sketchMgr, capture, 2, 0, width,
            cx, cy, cz, sx, sy, sz, ex, ey, ez, arcDirection))
        {
            return;
        }

        DecomposeCenterpointArcSlot(sketchMgr, cx, cy, cz, sx, sy, sz, ex, ey, ez, arcDirection, width, capture);
    }

    // ── Native SolidWorks slot creation (CreateSketchSlot) ──

    /// <summary>
    /// Draw one slot via SolidWorks' native <c>ISketchManager.CreateSketchSlot</c> — the same
    /// tool as the creation dialog's slot button(s), creating a full slot (straight, centerpoint
    /// straight or arc) native to the active sketch's plane. Parameters are in sketch work-plane
    /// metres. Any failure or a degenerate result falls back to the caller's decomposition.
    /// </summary>
    /// <param name="creationType">0 Straight, 1 Straight (centerpoint), 2 Arc (centerpoint), 3 Arc (three-point) — swSketchSlotCreationType.</param>
    /// <param name="lengthType">0 By centerline length, 1 By centerline and overall width (lengthValue arg).</param>
    /// <param name="width">Overall width = diameter: both end semicircles included. Must be positive.</param>
    /// <param name="arcDirection">For arc slots: 0 shortest, 1 anticlockwise, -1 clockwise.</param>
    private static bool TryNativeSketchSlot(
        ISketchManager sketchMgr,
        CaptureSegmentFn? capture,
        int creationType, int lengthType, double width,
        double x1, double y1, double z1,
        double x2, double y2, double z2,
        double x3, double y3, double z3,
        int arcDirection)
    {
        // A zero or negative width can never give a valid slot, so this goes straight to the
        // decomposition without calling the API.
        if (width <= 0) return false;
        try
        {
            var sketch = sketchMgr.ActiveSketch;
            // The segment ids are taken before creation so only the segments the slot adds are
            // captured afterwards; this must run before CreateSketchSlot.
            var existing = SegmentIds(sketch);

            var slot = sketchMgr.CreateSketchSlot(
                creationType, lengthType, width,
                x1, y1, z1, x2, y2, z2, x3, y3, z3,
                arcDirection, false);
            // A slot object with zero width or length counts as a failure, so the caller draws the
            // outline itself instead of keeping a collapsed slot.
            if (slot is null || slot.Width <= 0 || slot.Length <= 0)
                return false;

            if (capture is not null)
            {
                foreach (var seg in Segments(sketch))
                {
                    var id = SketchEntityId.KeyOf(seg);
                    // Segments with no readable key can't be told apart from existing ones, so
                    // they are never captured.
                    if (id is not null && !existing.Contains(id))
                        CaptureSegmentEndpoints(seg, capture);
                }
            }

            return true;
        }
        catch
        {
            // Any COM or API exception means falling back to the decomposition; errors are not
            // passed on from here.
            return false;
        }
    }

    private static HashSet<string> SegmentIds(ISketch? sketch)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var seg in Segments(sketch))
        {
            var id = SketchEntityId.KeyOf(seg);
            if (id is not null) set.Add(id);
        }

        return set;
    }

    private static IEnumerable<ISketchSegment> Segments(ISketch? sketch)
    {
        var segs = sketch?.GetSketchSegments() as object[];
        // An empty or unreadable segment list becomes an empty sequence, so the callers need no
        // null checks.
        if (segs is null) return Array.Empty<ISketchSegment>();
        return segs.OfType<ISketchSegment>();
    }

    /// <summary>
    /// Invoke the caller's endpoint capture for a segment, or emit
    /// slot.segment-endpoints-unreadable and skip it: outline matching only ever reads
    /// live endpoints out of these captures (TryCaptureGeometry -> TryReadGeometry), so a
    /// fabricated (0,0,0)-(0,0,0) stand-in could match nothing and produced no row
    /// at all - a silent drop. Skipping the segment is what the outline matcher already
    /// does for an unreadable endpoint; the diagnostic makes the case observable. A
    /// degenerate-but-readable zero-length segment is still captured, unchanged.
    /// </summary>
    private static void CaptureSegmentEndpoints(ISketchSegment seg, CaptureSegmentFn? capture)
    {
        if (seg is null) return;
        var ep = SketchSegmentGeometry.ReadEndpointsMeters(seg);
        if (ep is null)
        {
            BuildDiagnostics.Log(SlotSegmentEndpointsUnreadable, new JsonObject
            {
                ["segment"] = SketchSegmentGeometry.TryGetSelectionName(seg)
            });
            return;
        }

        // Callers pass a non-null capture, since TryNativeSketchSlot checks it before looping.
        capture!(seg, ep.Value.StartX, ep.Value.StartY, ep.Value.StartZ, ep.Value.EndX, ep.Value.EndY, ep.Value.EndZ);
    }

    // ── Decomposition of SketchSlot (mirror dialog outline arc direction) ──

    private static void WidthSidePoint(
        double ax, double ay, double az,
        double bx, double by, double bz,
        double width,
        out double px, out double py, out double pz)
    {
        double dx = bx - ax, dy = by - ay, dz = bz - az;
        UnitPerpendicular(dx, dy, dz, out var ux, out var uy, out var uz);
        double halfWidth = width / 2;
        px = bx + ux * halfWidth;
        py = by + uy * halfWidth;
        pz = bz + uz * halfWidth;
    }

    /// <summary>
    /// Picks +1 for slots that run mostly along X and -1 for mostly along Y; an exactly diagonal
    /// axis counts as X.
    /// </summary>
    private static int DefaultArcDirection(double x1, double y1, double x2, double y2) =>
        Math.Abs(x2 - x1) >= Math.Abs(y2 - y1) ? +1 : -1;

    private static int ArcDirectionFromThreePoints(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        // +1 counterclockwise when (p2−p1)×(p3−p1) ≥ 0 in XY.
        double cross = (x2 - x1) * (y3 - y1) - (y2 - y1) * (x3 - x1);
        // Collinear points (cross = 0) count as anticlockwise.
        return cross >= 0 ? +1 : -1;
    }

    private static int ArcDirectionFromCenterArc(double cx, double cy, double sx, double sy, double ex, double ey)
    {
        double cross = (sx - cx) * (ey - cy) - (sy - cy) * (ex - cx);
        return cross >= 0 ? +1 : -1;
    }

    private static void DecomposeStraightSlot(
        ISketchManager sketchMgr,
        double x1, double y1, double z1,
        double x2, double y2, double z2,
        double width,
        CaptureSegmentFn? capture)
    {
        double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
        double axisLen = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // A zero-length axis has no direction to offset from, so nothing is drawn and nothing is
        // captured.
        if (axisLen < 1e-9) return;

        UnitPerpendicular(dx, dy, dz, out var ux, out var uy, out var uz);
        double halfWidth = width / 2;

        // Each end gets two side points at ±halfWidth along the perpendicular. Example: axis
        // (0,0)-(10,0), width 4 gives (0,2),(0,-2),(10,2),(10,-2).
        double pLeftEnd1X = x1 + ux * halfWidth, pLeftEnd1Y = y1 + uy * halfWidth, pLeftEnd1Z = z1 + uz * halfWidth;
        double pLeftEnd2X = x1 - ux * halfWidth, pLeftEnd2Y = y1 - uy * halfWidth, pLeftEnd2Z = z1 - uz * halfWidth;

        double pRightEnd1X = x2 + ux * halfWidth, pRightEnd1Y = y2 + uy * halfWidth, pRightEnd1Z = z2 + uz * halfWidth;
        double pRightEnd2X = x2 - ux * halfWidth, pRightEnd2Y = y2 - uy * halfWidth, pRightEnd2Z = z2 - uz * halfWidth;

        {
            var l2 = sketchMgr.CreateLine(pLeftEnd1X, pLeftEnd1Y, pLeftEnd1Z, pRightEnd1X, pRightEnd1Y, pRightEnd1Z);
            capture?.Invoke(l2, pLeftEnd1X, pLeftEnd1Y, pLeftEnd1Z, pRightEnd1X, pRightEnd1Y, pRightEnd1Z);
        }

        {
            var l4 = sketchMgr.CreateLine(pRightEnd2X, pRightEnd2Y, pRightEnd2Z, pLeftEnd2X, pLeftEnd2Y, pLeftEnd2Z);
            capture?.Invoke(l4, pRightEnd2X, pRightEnd2Y, pRightEnd2Z, pLeftEnd2X, pLeftEnd2Y, pLeftEnd2Z);
        }

        // Both caps are drawn clockwise (-1). The start and end orders are swapped between the two
        // caps so each cap bulges outward.
        int dir = -1;
        {
            var a1 = sketchMgr.CreateArc(x2, y2, z2, pRightEnd1X, pRightEnd1Y, pRightEnd1Z, pRightEnd2X, pRightEnd2Y, pRightEnd2Z, (short)dir);
            capture?.Invoke(a1, pRightEnd1X, pRightEnd1Y, pRightEnd1Z, pRightEnd2X, pRightEnd2Y, pRightEnd2Z);
        }

        {
            var a3 = sketchMgr.CreateArc(x1, y1, z1, pLeftEnd2X, pLeftEnd2Y, pLeftEnd2Z, pLeftEnd1X, pLeftEnd1Y, pLeftEnd1Z, (short)dir);
            capture?.Invoke(a3, pLeftEnd2X, pLeftEnd2Y, pLeftEnd2Z, pLeftEnd1X, pLeftEnd1Y, pLeftEnd1Z);
        }
    }

    private static void DecomposeThreePointArcSlot(
        ISketchManager sketchMgr,
        double x1, double y1, double z1,
        double x2, double y2, double z2,
        double x3, double y3, double z3,
        double width,
        CaptureSegmentFn? capture)
    {
        double halfWidth = width / 2;

        // The centreline circle is fitted in XY only. Z is averaged, so all four boundary arcs lie
        // at one height even when the inputs differ in Z.
        var (cx, cy, r) = CircumscribedCircle2D(x1, y1, x2, y2, x3, y3);
        double az = (z1 + z2 + z3) / 3;

        // A zero radius can only come from the collinear fallback with coincident points; nothing
        // is drawn then.
        if (r < 1e-12) return;

        double p1ux = (x1 - cx) / r, p1uy = (y1 - cy) / r;
        double p3ux = (x3 - cx) / r, p3uy = (y3 - cy) / r;
        double p2ux = (x2 - cx) / r, p2uy = (y2 - cy) / r;

        // The outer points sit at r+halfWidth and the inner points at r-halfWidth along each
        // radius. A halfWidth of r or more puts the inner points on or past the centre.
        double lOuterEnd1X = cx + p1ux * (r + halfWidth), lOuterEnd1Y = cy + p1uy * (r + halfWidth);
        double lOuterEnd2X = cx + p1ux * (r - halfWidth), lOuterEnd2Y = cy + p1uy * (r - halfWidth);
        double rOuterEnd1X = cx + p3ux * (r + halfWidth), rOuterEnd1Y = cy + p3uy * (r + halfWidth);
        double rOuterEnd2X = cx + p3ux * (r - halfWidth), rOuterEnd2Y = cy + p3uy * (r - halfWidth);

        // Point 2's radial offsets give the through-points that keep both side arcs on the same
        // side as the centreline's bulge.
        double midOuterX = cx + p2ux * (r + halfWidth), midOuterY = cy + p2uy * (r + halfWidth);
        double midOuterX2 = cx + p2ux * (r - halfWidth), midOuterY2 = cy + p2uy * (r - halfWidth);

        if (capture is not null)
        {
            var a1 = SketchArcApi.ThroughThreePoints(sketchMgr, lOuterEnd1X, lOuterEnd1Y, az, midOuterX, midOuterY, az, rOuterEnd1X, rOuterEnd1Y, az);
            capture(a1, lOuterEnd1X, lOuterEnd1Y, az, rOuterEnd1X, rOuterEnd1Y, az);
        }

        if (capture is not null)
        {
            var a2 = SketchArcApi.ThroughThreePoints(sketchMgr, rOuterEnd2X, rOuterEnd2Y, az, midOuterX2, midOuterY2, az, lOuterEnd2X, lOuterEnd2Y, az);
            capture(a2, rOuterEnd2X, rOuterEnd2Y, az, lOuterEnd2X, lOuterEnd2Y, az);
        }

        if (capture is not null)
        {
            var a3 = sketchMgr.CreateArc(x1, y1, z1, lOuterEnd2X, lOuterEnd2Y, az, lOuterEnd1X, lOuterEnd1Y, az, -1);
            capture(a3, lOuterEnd2X, lOuterEnd2Y, az, lOuterEnd1X, lOuterEnd1Y, az);
        }

        if (capture is not null)
        {
            var a4 = sketchMgr.CreateArc(x3, y3, z3, rOuterEnd1X, rOuterEnd1Y, az, rOuterEnd2X, rOuterEnd2Y, az, -1);
            capture(a4, rOuterEnd1X, rOuterEnd1Y, az, rOuterEnd2X, rOuterEnd2Y, az);
        }
    }

    private static void DecomposeCenterpointArcSlot(
        ISketchManager sketchMgr,
        double cx, double cy, double cz,
        double sx, double sy, double sz,
        double ex, double ey, double ez,
        int direction,
        double width,
        CaptureSegmentFn? capture)
    {
        // The radius comes from the start point only; the end point is used just for its
        // direction, so an end point at another distance still lands on this radius.
        double r = Math.Sqrt((sx - cx) * (sx - cx) + (sy - cy) * (sy - cy) + (sz - cz) * (sz - cz));
        double halfWidth = width / 2;

        // A start point on the centre gives no radial direction, so the slot is skipped.
        if (r < 1e-9) return;

        double p1ux = (sx - cx) / r, p1uy = (sy - cy) / r, p1uz = (sz - cz) / r;
        double re = Math.Sqrt((ex - cx) * (ex - cx) + (ey - cy) * (ey - cy) + (ez - cz) * (ez - cz));
        double p2ux = (ex - cx) / re, p2uy = (ey - cy) / re, p2uz = (ez - cz) / re;

        double lOuterEnd1X = cx + p1ux * (r + halfWidth), lOuterEnd1Y = cy + p1uy * (r + halfWidth), lOuterEnd1Z = cz + p1uz * (r + halfWidth);
        double lOuterEnd2X = cx + p1ux * (r - halfWidth), lOuterEnd2Y = cy + p1uy * (r - halfWidth), lOuterEnd2Z = cz + p1uz * (r - halfWidth);
        double rOuterEnd1X = cx + p2ux * (r + halfWidth), rOuterEnd1Y = cy + p2uy * (r + halfWidth), rOuterEnd1Z = cz + p2uz * (r + halfWidth);
        double rOuterEnd2X = cx + p2ux * (r - halfWidth), rOuterEnd2Y = cy + p2uy * (r - halfWidth), rOuterEnd2Z = cz + p2uz * (r - halfWidth);

        if (capture is not null)
        {
            var a1 = sketchMgr.CreateArc(cx, cy, cz, lOuterEnd1X, lOuterEnd1Y, lOuterEnd1Z, rOuterEnd1X, rOuterEnd1Y, rOuterEnd1Z, (short)direction);
            capture(a1, lOuterEnd1X, lOuterEnd1Y, lOuterEnd1Z, rOuterEnd1X, rOuterEnd1Y, rOuterEnd1Z);
        }

        if (capture is not null)
        {
            var a2 = sketchMgr.CreateArc(cx, cy, cz, rOuterEnd2X, rOuterEnd2Y, rOuterEnd2Z, lOuterEnd2X, lOuterEnd2Y, lOuterEnd2Z, (short)(-direction));
            capture(a2, rOuterEnd2X, rOuterEnd2Y, rOuterEnd2Z, lOuterEnd2X, lOuterEnd2Y, lOuterEnd2Z);
        }

        if (capture is not null)
        {
            // The start cap is swept in the opposite sense to the others, so it closes outward at
            // the start end.
            var a3 = sketchMgr.CreateArc(sx, sy, sz, lOuterEnd2X, lOuterEnd2Y, lOuterEnd2Z, lOuterEnd1X, lOuterEnd1Y, lOuterEnd1Z, (short)(-direction));
            capture(a3, lOuterEnd2X, lOuterEnd2Y, lOuterEnd2Z, lOuterEnd1X, lOuterEnd1Y, lOuterEnd1Z);
        }

        if (capture is not null)
        {
            var a4 = sketchMgr.CreateArc(cx + p2ux * r, cy + p2uy * r, cz + p2uz * r, rOuterEnd1X, rOuterEnd1Y, rOuterEnd1Z, rOuterEnd2X, rOuterEnd2Y, rOuterEnd2Z, (short)direction);
            capture(a4, rOuterEnd1X, rOuterEnd1Y, rOuterEnd1Z, rOuterEnd2X, rOuterEnd2Y, rOuterEnd2Z);
        }
    }

    /// <summary>
    /// Unit vector in 3D perpendicular to (dx,dy,dz), in the XY plane when possible.
    /// </summary>
    internal static void UnitPerpendicular(double dx, double dy, double dz, out double nx, out double ny, out double nz)
    {
        nz = 0;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // An axis along Z has no XY perpendicular, so +X is used. The result always has z = 0.
        if (len < 1e-12)
        {
            nx = 1; ny = 0;
            return;
        }
        nx = -dy / len;
        ny = dx / len;
    }

    /// <summary>
    /// Circumscribed circle of three points in XY plane.
    /// Returns (cx, cy, radius). If the points are collinear, falls back to
    /// the centroid + distance to the first point.
    /// </summary>
    private static (double cx, double cy, double r) CircumscribedCircle2D(
        double x1, double y1, double x2, double y2, double x3, double y3)
    {
        double dx1 = x2 - x1, dy1 = y2 - y1;
        double dx2 = x3 - x1, dy2 = y3 - y1;

        double d = 2 * (dx1 * dy2 - dy1 * dx2);
        // For collinear points the circumcircle is undefined (d ≈ 0), so the centroid and the
        // distance to point 1 stand in.
        if (Math.Abs(d) < 1e-12)
        {
            // Collinear: use centroid of three points as center, distance to the first point as radius
            double midX = (x1 + x2 + x3) / 3, midY = (y1 + y2 + y3) / 3;
            double r = Math.Sqrt((x1 - midX) * (x1 - midX) + (y1 - midY) * (y1 - midY));
            return (midX, midY, r);
        }

        double cx = (dy2 * (dx1 * dx1 + dy1 * dy1) - dy1 * (dx2 * dx2 + dy2 * dy2)) / d;
        double cy = (dx1 * (dx2 * dx2 + dy2 * dy2) - dx2 * (dx1 * dx1 + dy1 * dy1)) / d;

        // cx and cy were solved relative to point 1, so they are shifted back here; the radius is
        // their distance from point 1.
        double px = x1 + cx, py = y1 + cy;
        var radius = Math.Sqrt(cx * cx + cy * cy);
        return (px, py, radius);
    }

    /// <summary>Receives one created boundary segment with its start and end points.</summary>
    public delegate void CaptureSegmentFn(ISketchSegment seg, double sx, double sy, double sz, double ex, double ey, double ez);
}
