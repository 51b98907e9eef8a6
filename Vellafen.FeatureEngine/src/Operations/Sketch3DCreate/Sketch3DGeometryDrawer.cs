/*
 * Turns entity specs into sketch-manager calls on the active 3D sketch. Draw switches on Kind and
 * uses API calls directly or local helpers that derive geometry, such as the mirrored start of a
 * midline or a circle through three points. Kinds drawn as separate curves add each segment and
 * its endpoints to a caller-owned list. ApplyCornerModifier later searches that list for two
 * segments ending at a vertex, selects both, and creates a fillet or chamfer. A corner modifier
 * can therefore only reach segments drawn earlier that went through Capture. Shapes made by a
 * single aggregate call, and circles, ellipses, splines and text, are never added to the list.
 */
using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Operations.Sketches;

namespace Vellafen.FeatureEngine.Operations.Sketch3DCreate
{
    // Draws one entity into the current 3D sketch and returns the created segment (or null
    // for aggregate / non-segment outputs like rectangle+slot+sketch-text).
    internal static class Sketch3DGeometryDrawer
    {
        /// <summary>
        /// Returns the created segment for single-curve kinds. It returns null for multi-curve
        /// shapes, points, text and unhandled kinds, and callers must not treat that null as a
        /// failure. The captured list grows as a side effect.
        /// </summary>
        public static ISketchSegment? Draw(IModelDoc2 doc, ISketchManager sketchMgr, Sketch3DEntitySpec e, List<CapturedSegment3D> captured)
        {
            switch (e.Kind)
            {
                // Line captures the input endpoints, so the segment can later be found by either
                // end.
                case SketchEntityKind.Line:
                {
                    var line = sketchMgr.CreateLine(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2);
                    Capture(captured, line, e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2);
                    return line;
                }
                case SketchEntityKind.Centerline:
                {
                    var centerline = sketchMgr.CreateCenterLine(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2);
                    Capture(captured, centerline, e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2);
                    return centerline;
                }
                // For Midline, point 1 is the midpoint and point 2 is one end; the helper mirrors
                // point 2 to get the other end.
                case SketchEntityKind.Midline:
                    return DrawMidline3D(captured, sketchMgr, e);
                case SketchEntityKind.Rectangle:
                    // Drawn as four separate lines, all captured, so their corners can later take
                    // a fillet or chamfer.
                    return DrawRect3D(captured, sketchMgr, e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2);
                // The remaining rectangle kinds and Parallelogram are made by a single API call
                // and nothing is captured, so their corners cannot be found by
                // ApplyCornerModifier.
                case SketchEntityKind.CenterRectangle:
                    return DrawCenterRect3D(captured, sketchMgr, e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2);
                case SketchEntityKind.ThreePointCornerRectangle:
                    return DrawThreePointCornerRect3D(captured, sketchMgr, e);
                case SketchEntityKind.ThreePointCenterRectangle:
                    return DrawThreePointCenterRect3D(captured, sketchMgr, e);
                case SketchEntityKind.Parallelogram:
                    return DrawParallelogram3D(captured, sketchMgr, e);
                // The second point is placed Radius along +X from the centre. For example, centre
                // (1,2,3) with radius 0.5 gives (1.5,2,3).
                case SketchEntityKind.Circle:
                    return sketchMgr.CreateCircle(e.X1, e.Y1, e.Z1, e.X1 + e.Radius, e.Y1, e.Z1);
                case SketchEntityKind.PerimeterCircle:
                    return DrawPerimeter3(sketchMgr, e);
                case SketchEntityKind.CenterArc:
                    return DrawCenterArc3D(captured, sketchMgr, e);
                case SketchEntityKind.ThreePointArc:
                    return DrawThreePointArc3D(captured, sketchMgr, e);
                // Point 2 is the start and point 3 the end; point 1 is not read for this kind.
                case SketchEntityKind.TangentArc:
                {
                    var arc = sketchMgr.CreateTangentArc(e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3, e.Direction);
                    Capture(captured, arc, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3);
                    return arc;
                }
                // Slot helpers report each segment they create through a callback that captures
                // it, then null is returned because a slot has no single segment.
                case SketchEntityKind.StraightSlot:
                    DrawStraightSlot3D(captured, sketchMgr, e);
                    return null;
                case SketchEntityKind.CenterpointStraightSlot:
                    DrawCenterpointStraightSlot3D(captured, sketchMgr, e);
                    return null;
                case SketchEntityKind.ThreePointArcSlot:
                    DrawThreePointArcSlot3D(captured, sketchMgr, e);
                    return null;
                case SketchEntityKind.CenterpointArcSlot:
                    DrawCenterpointArcSlot3D(captured, sketchMgr, e);
                    return null;
                case SketchEntityKind.Polygon:
                    return DrawPolygonArgs(doc, sketchMgr, e);
                // After the ellipse is created, its construction lines are deleted. The ellipse
                // itself is not captured.
                case SketchEntityKind.Ellipse:
                {
                    var ellipse = sketchMgr.CreateEllipse(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3);
                    SketchEllipseHelper.DeleteEllipseConstructionLines(doc, sketchMgr);
                    return ellipse;
                }
                case SketchEntityKind.PartialEllipse:
                    return DrawPartialEllipseS(doc, sketchMgr, e, captured);
                // Not captured, so an equation curve never takes part in a corner lookup.
                case SketchEntityKind.EquationDrivenCurve:
                    return (ISketchSegment)sketchMgr.CreateEquationSpline2(
                        e.XExpression ?? "", e.YExpression ?? "", e.ZExpression ?? "",
                        e.RangeStart ?? "0", e.RangeEnd ?? "1", e.IsAngleRange,
                        UnitConvert.DegreesToRadians(e.RotationAngleDeg), e.XOffset, e.YOffset,
                        e.LockStart, e.LockEnd);
                // Returns null because text is not a sketch segment.
                case SketchEntityKind.SketchText:
                    return DrawSketchText(doc, e);
                case SketchEntityKind.Parabola:
                    return sketchMgr.CreateParabola(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3, e.X4, e.Y4, e.Z4);
                case SketchEntityKind.Conic:
                    return sketchMgr.CreateConic(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3, e.X4, e.Y4, e.Z4);
                // The spline is returned but not captured.
                case SketchEntityKind.Spline:
                    return DrawSplineFlat(sketchMgr, e, captured);
                case SketchEntityKind.SketchPoint:
                    DrawPoint3(sketchMgr, e);
                    return null;
                // Any other kind, including Fillet and Chamfer, draws nothing here; those kinds
                // are handled by ApplyCornerModifier.
                default:
                    return null;
            }
        }

        // Fillet / Chamfer apply a modifier between two existing curves sharing a vertex.
        public static bool ApplyCornerModifier(IModelDoc2 doc, ISketchManager sketchMgr, Sketch3DEntitySpec e, List<CapturedSegment3D> captured)
        {
            // The result is null when fewer than two captured segments have an end near the
            // vertex; the method then returns false without touching the selection.
            var pair = FindSegmentsAtVertex(captured, e.VertexX, e.VertexY, e.VertexZ);
            if (pair is null) return false;

            // The selection is cleared first so that only the two curves are selected. The second
            // Select2 passes true to add to the first selection instead of replacing it.
            doc.ClearSelection2(true);
            var s1 = pair.Value.Item1.Segment.Select2(false, 0);
            var s2 = pair.Value.Item2.Segment.Select2(true, 0);
            // If either curve cannot be selected, the partial selection is cleared and no corner
            // is created.
            if (!s1 || !s2)
            {
                doc.ClearSelection2(true);
                return false;
            }
            if (e.Kind == SketchEntityKind.Fillet)
            {
                sketchMgr.CreateFillet(e.FilletRadius, 0);
            }
            else
            {
                // A positive angle picks the distance and angle form, with the angle converted to
                // radians. Zero or a negative angle picks the two-distance form.
                if (e.ChamferAngleDeg > 0)
                    sketchMgr.CreateChamfer(0, e.ChamferDistance, UnitConvert.DegreesToRadians(e.ChamferAngleDeg));
                else
                    sketchMgr.CreateChamfer(1, e.ChamferDistance, e.ChamferDistance2);
            }
            // The selection is cleared afterwards. True is returned without checking what the
            // create call produced.
            doc.ClearSelection2(true);
            return true;
        }

        // ----- per-kind helpers -----

        // Line from the mirror of the second point about the first point (the midpoint) to the second point.
        private static ISketchSegment? DrawMidline3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            // The start is found by mirroring point 2 about point 1. For example, midpoint (1,0,0)
            // and end (3,0,0) give a start of (-1,0,0).
            var sx = 2.0 * e.X1 - e.X2;
            var sy = 2.0 * e.Y1 - e.Y2;
            var sz = 2.0 * e.Z1 - e.Z2;
            var line = sketchMgr.CreateLine(sx, sy, sz, e.X2, e.Y2, e.Z2);
            Capture(captured, line, sx, sy, sz, e.X2, e.Y2, e.Z2);
            return line;
        }

        private static ISketchSegment? DrawRect3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, double x1, double y1, double z1, double x2, double y2, double z2)
        {
            // Points 1 and 2 are opposite corners. The y1 edge stays at z1 and the y2 edge at z2,
            // so the rectangle can tilt. For example, (0,0,0) to (2,1,1) walks (0,0,0), (2,0,0),
            // (2,1,1), (0,1,1). Adjacent edges share exact endpoints, which lets
            // FindSegmentsAtVertex match each corner.
            Capture(captured, sketchMgr.CreateLine(x1, y1, z1, x2, y1, z1), x1, y1, z1, x2, y1, z1);
            Capture(captured, sketchMgr.CreateLine(x2, y1, z1, x2, y2, z2), x2, y1, z1, x2, y2, z2);
            Capture(captured, sketchMgr.CreateLine(x2, y2, z2, x1, y2, z2), x2, y2, z2, x1, y2, z2);
            Capture(captured, sketchMgr.CreateLine(x1, y2, z2, x1, y1, z1), x1, y2, z2, x1, y1, z1);
            return null;
        }

        private static ISketchSegment? DrawCenterRect3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // The captured list is not used here; the whole rectangle comes from one API call.
            sketchMgr.CreateCenterRectangle(x0, y0, z0, x1, y1, z1);
            return null;
        }

        private static ISketchSegment? DrawThreePointCornerRect3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            sketchMgr.Create3PointCornerRectangle(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3);
            return null;
        }

        private static ISketchSegment? DrawThreePointCenterRect3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            sketchMgr.Create3PointCenterRectangle(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3);
            return null;
        }

        private static ISketchSegment? DrawParallelogram3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            sketchMgr.CreateParallelogram(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3);
            return null;
        }

        // Detects sketch-segments at a given vertex by querying segments whose start or end
        // sits within tol of the requested coordinates. Returns the two nearest segments.
        private static (CapturedSegment3D A, CapturedSegment3D B)? FindSegmentsAtVertex(List<CapturedSegment3D> captured, double vx, double vy, double vz)
        {
            // Tolerance in model units. Each segment is scored by whichever of its ends is nearer
            // to the vertex.
            const double tol = 0.002;
            static double Best(CapturedSegment3D c, double px, double py, double pz)
            {
                var d1 = Dist3(c.Sx, c.Sy, c.Sz, px, py, pz);
                var d2 = Dist3(c.Ex, c.Ey, c.Ez, px, py, pz);
                return Math.Min(d1, d2);
            }
            var cand = new List<(CapturedSegment3D Seg, double Best)>();
            foreach (var c in captured)
            {
                var b = Best(c, vx, vy, vz);
                // A segment counts at most once, even when both of its ends are inside the
                // tolerance.
                if (b <= tol) cand.Add((c, b));
            }
            // Candidates are sorted nearest first, and only the first two are used; any extra
            // segments meeting at the vertex are ignored.
            cand.Sort((a, b) => a.Best.CompareTo(b.Best));
            if (cand.Count < 2) return null;
            return (cand[0].Seg, cand[1].Seg);
        }

        private static double Dist3(double ax, double ay, double az, double bx, double by, double bz)
        {
            var dx = ax - bx;
            var dy = ay - by;
            var dz = az - bz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        private static ISketchSegment? DrawPerimeter3(ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            // Builds a circle through three points, using the circumscribed-circle helper below.
            var (cx, cy, cz, r) = CircumscribedCircle3D(
                e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3);
            // The radius point is placed at +X from the computed centre.
            return sketchMgr.CreateCircle(cx, cy, cz, cx + r, cy, cz);
        }

        // Circumscribed circle of the three points' XY projection; the center's Z is the
        // mean of the three input Z values.
        private static (double cx, double cy, double cz, double r) CircumscribedCircle3D(
            double x1, double y1, double z1,
            double x2, double y2, double z2,
            double x3, double y3, double z3)
        {
            // Only X and Y decide the centre and radius; Z is averaged. For example, (0,0,1),
            // (2,0,2), (0,2,3) give centre (1,1,2) and radius √2.
            var cc = CircumscribedCircle2D(x1, y1, x2, y2, x3, y3);
            var cz = (z1 + z2 + z3) / 3.0;
            return (cc.cx, cc.cy, cz, cc.r);
        }

        // 2D circumscribed circle. Falls back to centroid for collinear/degenerate inputs.
        private static (double cx, double cy, double r) CircumscribedCircle2D(
            double x1, double y1,
            double x2, double y2,
            double x3, double y3)
        {
            // Reduce to relative coords for numeric stability.
            var ax = x2 - x1; var ay = y2 - y1;
            var bx = x3 - x1; var by = y3 - y1;
            // d is twice the cross product of the two edge vectors. It is near zero when the three
            // points are collinear or coincide.
            var d = 2.0 * (ax * by - ay * bx);
            // Degenerate inputs use the centroid, with the distance to point 1 as the radius. For
            // example, (0,0), (1,0), (2,0) give centre (1,0) and radius 1.
            if (Math.Abs(d) < 1e-12)
            {
                var cx = (x1 + x2 + x3) / 3.0;
                var cy = (y1 + y2 + y3) / 3.0;
                var r = Math.Sqrt((x1 - cx) * (x1 - cx) + (y1 - cy) * (y1 - cy));
                return (cx, cy, r);
            }
            // (fx, fy) is the circumcentre's offset from point 1. In the example above, ax=2,
            // by=2, d=8, which gives fx = fy = 1.
            var fx = (by * (ax * ax + ay * ay) - ay * (bx * bx + by * by)) / d;
            var fy = (ax * (bx * bx + by * by) - bx * (ax * ax + ay * ay)) / d;
            var rx = x1 + fx;
            var ry = y1 + fy;
            var rr = Math.Sqrt(fx * fx + fy * fy);
            return (rx, ry, rr);
        }

        private static ISketchSegment? DrawCenterArc3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            // In the tangent branch the centre (point 1) is ignored, and the arc runs from point 2
            // to point 3 following the previous curve.
            ISketchSegment seg = e.TangentToPrevious
                ? sketchMgr.CreateTangentArc(e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3, e.Direction)
                : sketchMgr.CreateArc(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3, (short)e.Direction);
            // The captured ends are the input points 2 and 3, not positions read back from the
            // created arc.
            Capture(captured, seg, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3);
            return seg;
        }

        private static ISketchSegment? DrawThreePointArc3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            // In the tangent branch the middle point (point 2) is dropped, and the arc runs from
            // point 1 to point 3.
            ISketchSegment seg = e.TangentToPrevious
                ? sketchMgr.CreateTangentArc(e.X1, e.Y1, e.Z1, e.X3, e.Y3, e.Z3, e.Direction)
                : SketchArcApi.ThroughThreePoints(sketchMgr, e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3);
            Capture(captured, seg, e.X1, e.Y1, e.Z1, e.X3, e.Y3, e.Z3);
            return seg;
        }

        private static void DrawStraightSlot3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            // The helper calls the callback once for each segment it creates, and each one is
            // captured with the endpoints the helper supplies.
            SketchSlotHelper.DrawStraightSlot(sketchMgr, e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.Width,
                (seg, sx, sy, sz, ex, ey, ez) => Capture(captured, seg, sx, sy, sz, ex, ey, ez));
        }

        private static void DrawCenterpointStraightSlot3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            SketchSlotHelper.DrawCenterpointStraightSlot(sketchMgr, e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.Width,
                (seg, sx, sy, sz, ex, ey, ez) => Capture(captured, seg, sx, sy, sz, ex, ey, ez));
        }

        private static void DrawThreePointArcSlot3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            SketchSlotHelper.DrawThreePointArcSlot(sketchMgr, e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3, e.Width,
                (seg, sx, sy, sz, ex, ey, ez) => Capture(captured, seg, sx, sy, sz, ex, ey, ez));
        }

        private static void DrawCenterpointArcSlot3D(List<CapturedSegment3D> captured, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            SketchSlotHelper.DrawCenterpointArcSlot(sketchMgr,
                e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3, e.Direction, e.Width,
                (seg, sx, sy, sz, ex, ey, ez) => Capture(captured, seg, sx, sy, sz, ex, ey, ez));
        }

        private static ISketchSegment? DrawSplineFlat(ISketchManager sketchMgr, Sketch3DEntitySpec e, List<CapturedSegment3D> captured)
        {
            // Points must be non-null; the null-forgiving operator adds no check.
            var pts = e.Points!;
            foreach (var p in pts)
            {
                // Each control point is also created as a separate sketch point before the spline
                // is built. A point without a z value uses 0.
                sketchMgr.CreatePoint(p[0], p[1], p.Length > 2 ? p[2] : 0.0);
            }

            // Packs the points as x,y,z triples. For example, [[0,0],[1,2,3]] becomes
            // [0,0,0,1,2,3].
            var flat = new double[pts.Count * 3];
            for (int i = 0; i < pts.Count; i++)
            {
                flat[i * 3]     = pts[i][0];
                flat[i * 3 + 1] = pts[i][1];
                flat[i * 3 + 2] = pts[i].Length > 2 ? pts[i][2] : 0.0;
            }

            return sketchMgr.CreateSpline2(flat, e.SimulateNaturalEnds);
        }

        private static void DrawPoint3(ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            sketchMgr.CreatePoint(e.X1, e.Y1, e.Z1);
        }

        private static ISketchSegment? DrawPolygonArgs(IModelDoc2 doc, ISketchManager sketchMgr, Sketch3DEntitySpec e)
        {
            // NumSides and Inscribed are passed through unchanged. The polygon is neither returned
            // nor captured.
            sketchMgr.CreatePolygon(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.NumSides, e.Inscribed);
            return null;
        }

        private static ISketchSegment? DrawPartialEllipseS(IModelDoc2 doc, ISketchManager sketchMgr, Sketch3DEntitySpec e, List<CapturedSegment3D> captured)
        {
            // The endpoints are computed from the same inputs as the drawn arc, so the captured
            // ends line up with the curve.
            var seg = Vellafen.FeatureEngine.Operations.Shared.SketchEllipseHelper.CreatePartialEllipse(doc, sketchMgr,
                e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3, e.StartAngleDeg, e.EndAngleDeg);
            var (sx, sy, sz, ex, ey, ez) = Shared.SketchEllipseHelper.ArcEndpoints(
                e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3, e.StartAngleDeg, e.EndAngleDeg);
            Capture(captured, seg, sx, sy, sz, ex, ey, ez);
            return seg;
        }

        private static ISketchSegment? DrawSketchText(IModelDoc2 doc, Sketch3DEntitySpec e)
        {
            // The text is placed at point 1, and null text becomes an empty string.
            object res = doc.InsertSketchText(e.X1, e.Y1, e.Z1, e.Text ?? "", e.Alignment,
                0,
                0,
                e.WidthFactor,
                e.SpaceBetweenChars);

            // The height is changed only when the call returns sketch text and CharHeight is
            // positive. The format is read, edited, and written back.
            if (res is ISketchText st && e.CharHeight > 0)
            {
                try
                {
                    if (st.GetTextFormat() is ITextFormat tf)
                    {
                        tf.CharHeight = e.CharHeight;
                        st.SetTextFormat(false, tf);
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Null segments are skipped, so a failed create call leaves no entry. Entries keep
        /// creation order.
        /// </summary>
        private static void Capture(List<CapturedSegment3D> captured, ISketchSegment? seg, double sx, double sy, double sz, double ex, double ey, double ez)
        {
            if (seg is null) return;
            captured.Add(new CapturedSegment3D(seg, sx, sy, sz, ex, ey, ez));
        }
    }
}
