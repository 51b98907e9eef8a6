/*
 * Turns one sketch-entity request into SolidWorks sketch geometry through the sketch manager. Most
 * drawn segments are recorded in a DrawnProfile next to the geometry that was asked for, so the
 * sketch can later be checked against the request. DrawGeometry dispatches on the entity kind. The
 * three-point rectangles, parallelogram, polygon, ellipse, equation curve, parabola, conic and
 * spline return their segments unrecorded. ApplyCornerModifier runs later on the already recorded
 * profile: it finds the two segments meeting at a vertex, fillets or chamfers them, and trims the
 * record. Rounded rectangles are built as four lines plus four fillets and recorded against
 * RoundedRectangleOutline, which must list segments in the same order.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Operations.Sketches;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

internal static class SketchEntityDrawing
{
    /// <summary>
    /// Draws one entity and returns the API sketch segments it created (null slots dropped).
    /// Every segment is recorded in <paramref name="profile"/> as it is drawn, with its
    /// requested geometry, so the sketch can be proven against the request before any feature
    /// consumes it. Arcs carry their circle geometry when the tool fixes it (tangent arcs do
    /// not, and the API's returned angles cannot be trusted for them).
    /// </summary>
    internal static IReadOnlyList<ISketchSegment> DrawGeometry(IModelDoc2 doc, ISketchManager sketchMgr,
        SketchEntitySpec e, int entity, DrawnProfile profile)
    {
        // Any kind without a case here, including Fillet and Chamfer, reaches the default and
        // draws nothing.
        switch (e.Kind)
        {
            case SketchEntityKind.Line:
            {
                var line = sketchMgr.CreateLine(e.X1, e.Y1, 0, e.X2, e.Y2, 0)!;
                // The request repeats the exact coordinates passed to CreateLine, so the record
                // holds what was asked for, whatever SolidWorks actually placed.
                profile.Capture(line, RequestedSegment.Line(entity, e.X1, e.Y1, e.X2, e.Y2));
                return One(line);
            }

            case SketchEntityKind.Centerline:
            {
                var line = sketchMgr.CreateCenterLine(e.X1, e.Y1, 0, e.X2, e.Y2, 0)!;
                // Recorded with the same line request as a solid line.
                profile.Capture(line, RequestedSegment.Line(entity, e.X1, e.Y1, e.X2, e.Y2));
                return One(line);
            }

            case SketchEntityKind.Midline:
            {
                // (X1,Y1) is the midpoint, so the start is (X2,Y2) mirrored through it: midpoint
                // (0,0) and end (3,1) give a line from (-3,-1) to (3,1).
                var mx = 2 * e.X1 - e.X2;
                var my = 2 * e.Y1 - e.Y2;
                var line = sketchMgr.CreateLine(mx, my, 0, e.X2, e.Y2, 0)!;
                profile.Capture(line, RequestedSegment.Line(entity, mx, my, e.X2, e.Y2));
                return One(line);
            }

            case SketchEntityKind.Rectangle:
            {
                // Counting recorded segments first lets SegmentsCapturedSince return exactly this
                // rectangle's segments, whichever branch draws them.
                var before = profile.CapturedCount;
                if (e.CornerRadius > 0)
                {
                    // Only a positive CornerRadius rounds the corners; zero or a negative value
                    // draws sharp corners.
                    DrawRoundedRectangle(sketchMgr, profile, doc, entity,
                        e.X1, e.Y1, e.X2, e.Y2, e.CornerRadius);
                }
                else
                {
                    // Sharp corners are drawn as four separate lines, each recorded with its
                    // matching side from RectangleSides.
                    foreach (var side in RectangleSides(entity, e.X1, e.Y1, e.X2, e.Y2))
                        profile.Capture(sketchMgr.CreateLine(side.Start.XM, side.Start.YM, 0,
                            side.End.XM, side.End.YM, 0)!, side);
                }
                return profile.SegmentsCapturedSince(before);
            }

            case SketchEntityKind.CenterRectangle:
            {
                // (X1,Y1) is the centre and (X2,Y2) a corner, so the opposite corner mirrors it:
                // centre (1,1) and corner (3,2) give (-1,0).
                var cornerBx = 2 * e.X1 - e.X2;
                var cornerBy = 2 * e.Y1 - e.Y2;
                IReadOnlyList<ISketchSegment> centerRect;
                if (e.CornerRadius > 0)
                {
                    var before = profile.CapturedCount;
                    // The rounded form reuses the corner-rectangle routine with the mirrored
                    // corner and the given one.
                    DrawRoundedRectangle(sketchMgr, profile, doc, entity,
                        cornerBx, cornerBy, e.X2, e.Y2, e.CornerRadius);
                    return profile.SegmentsCapturedSince(before);
                }
                // The segments from CreateCenterRectangle are returned but not recorded one by
                // one. The four expected sides are only requested, and only if the API returned at
                // least one segment.
                centerRect = Many(sketchMgr.CreateCenterRectangle(e.X1, e.Y1, 0, e.X2, e.Y2, 0));
                if (centerRect.Count > 0)
                    foreach (var side in RectangleSides(entity, cornerBx, cornerBy, e.X2, e.Y2))
                        profile.Request(side);
                return centerRect;
            }

            case SketchEntityKind.ThreePointCornerRectangle:
                // This and the parallelogram and polygon cases pass the API result through Many
                // without recording anything in the profile.
                return Many(sketchMgr.Create3PointCornerRectangle(
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0));

            case SketchEntityKind.ThreePointCenterRectangle:
                return Many(sketchMgr.Create3PointCenterRectangle(
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0));

            case SketchEntityKind.Parallelogram:
                return Many(sketchMgr.CreateParallelogram(
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0));

            case SketchEntityKind.Circle:
            {
                // CreateCircle takes the centre and a point on the circle; that point is placed
                // Radius to the right of the centre.
                var circle = sketchMgr.CreateCircle(e.X1, e.Y1, 0, e.X1 + e.Radius, e.Y1, 0)!;
                profile.Capture(circle, RequestedSegment.FullCircle(entity, e.X1, e.Y1, e.Radius));
                return One(circle);
            }

            case SketchEntityKind.PerimeterCircle:
            {
                // The circle through the three perimeter points is computed first, then drawn by
                // centre and radius and recorded as that computed circle.
                var (ccx, ccy, r) = CircumscribedCircle(e.X1, e.Y1, e.X2, e.Y2, e.X3, e.Y3);
                var perimeter = sketchMgr.CreateCircle(ccx, ccy, 0, ccx + r, ccy, 0)!;
                profile.Capture(perimeter, RequestedSegment.FullCircle(entity, ccx, ccy, r));
                return One(perimeter);
            }

            case SketchEntityKind.CenterArc:
            {
                ISketchSegment seg;
                CircleGeometry? geometry = null;
                if (e.TangentToPrevious)
                {
                    // The tangent form passes only the end points (X2,Y2) and (X3,Y3) and
                    // Direction; the centre (X1,Y1) is not used.
                    seg = sketchMgr.CreateTangentArc(e.X2, e.Y2, 0, e.X3, e.Y3, 0, e.Direction)!;
                }
                else
                {
                    // Direction is narrowed to short for CreateArc. The recorded radius is the
                    // distance from the centre to the start point: centre (0,0) and start (3,4)
                    // give 5.
                    seg = sketchMgr.CreateArc(
                        e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0, (short)e.Direction)!;
                    var centre = new SketchPointM(e.X1, e.Y1);
                    geometry = new CircleGeometry(centre, centre.DistanceTo(new SketchPointM(e.X2, e.Y2)));
                }

                profile.Capture(seg,
                    RequestedSegment.Arc(entity, e.X2, e.Y2, e.X3, e.Y3, geometry));
                return One(seg);
            }

            case SketchEntityKind.ThreePointArc:
            {
                ISketchSegment seg;
                CircleGeometry? geometry = null;
                if (e.TangentToPrevious)
                {
                    // The tangent form passes the first and last of the three points as start and
                    // end; the middle point is not used.
                    seg = sketchMgr.CreateTangentArc(e.X1, e.Y1, 0, e.X3, e.Y3, 0, e.Direction)!;
                }
                else
                {
                    seg = SketchArcApi.ThroughThreePoints(sketchMgr,
                        e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0)!;
                    // The circle is computed here from the same three points, independently of the
                    // segment SolidWorks returns.
                    var (cx, cy, r) = CircumscribedCircle(e.X1, e.Y1, e.X2, e.Y2, e.X3, e.Y3);
                    geometry = new CircleGeometry(new SketchPointM(cx, cy), r);
                }

                profile.Capture(seg,
                    RequestedSegment.Arc(entity, e.X1, e.Y1, e.X3, e.Y3, geometry));
                return One(seg);
            }

            case SketchEntityKind.TangentArc:
            {
                var seg = sketchMgr.CreateTangentArc(
                    e.X2, e.Y2, 0, e.X3, e.Y3, 0, e.Direction)!;
                // Recorded with no circle geometry, just as the tangent forms of the two arc kinds
                // above are.
                profile.Capture(seg,
                    RequestedSegment.Arc(entity, e.X2, e.Y2, e.X3, e.Y3,
                        circle: default(CircleGeometry?)));
                return One(seg);
            }

            case SketchEntityKind.StraightSlot:
            {
                var before = profile.CapturedCount;
                // The slot helper reports each line and arc through SlotCapture as it draws, and
                // the count taken just before picks out this slot's segments.
                SketchSlotHelper.DrawStraightSlot(sketchMgr,
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.Width, SlotCapture(profile, entity));
                return profile.SegmentsCapturedSince(before);
            }

            case SketchEntityKind.CenterpointStraightSlot:
            {
                var before = profile.CapturedCount;
                SketchSlotHelper.DrawCenterpointStraightSlot(sketchMgr,
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.Width, SlotCapture(profile, entity));
                return profile.SegmentsCapturedSince(before);
            }

            case SketchEntityKind.ThreePointArcSlot:
            {
                var before = profile.CapturedCount;
                SketchSlotHelper.DrawThreePointArcSlot(sketchMgr,
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0, e.Width,
                    SlotCapture(profile, entity));
                return profile.SegmentsCapturedSince(before);
            }

            case SketchEntityKind.CenterpointArcSlot:
            {
                var before = profile.CapturedCount;
                SketchSlotHelper.DrawCenterpointArcSlot(sketchMgr,
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0, e.Direction, e.Width,
                    SlotCapture(profile, entity));
                return profile.SegmentsCapturedSince(before);
            }

            case SketchEntityKind.Polygon:
                return Many(sketchMgr.CreatePolygon(
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.NumSides, e.Inscribed));

            case SketchEntityKind.Ellipse:
                // Ellipses are drawn by SketchEllipseHelper and returned without being recorded.
                return One(SketchEllipseHelper.CreateEllipse(doc, sketchMgr,
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0));

            case SketchEntityKind.PartialEllipse:
            {
                var arc = SketchEllipseHelper.CreatePartialEllipse(doc, sketchMgr,
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0,
                    e.StartAngleDeg, e.EndAngleDeg)!;
                // End points are computed separately from the same inputs and angles. The arc is
                // recorded with shape Other, so only its end points are requested.
                var pts = SketchEllipseHelper.ArcEndpoints(e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0,
                    e.StartAngleDeg, e.EndAngleDeg);
                profile.Capture(arc, new RequestedSegment(entity, SegmentShape.Other,
                    new SketchPointM(pts.StartX, pts.StartY), new SketchPointM(pts.EndX, pts.EndY)));
                return One(arc);
            }

            case SketchEntityKind.EquationDrivenCurve:
                // A missing expression becomes an empty string and a missing range defaults to "0"
                // to "1"; the rotation is converted from degrees to radians.
                return One(sketchMgr.CreateEquationSpline2(
                    e.XExpression ?? "", e.YExpression ?? "", e.ZExpression ?? "",
                    e.RangeStart ?? "0", e.RangeEnd ?? "1", e.IsAngleRange,
                    UnitConvert.DegreesToRadians(e.RotationAngleDeg), e.XOffset, e.YOffset,
                    e.LockStart, e.LockEnd)!);

            case SketchEntityKind.SketchText:
            {
                // Text is inserted through the document rather than the sketch manager. The cast
                // uses "as", so a result that is not sketch text leaves text null and skips the
                // height change.
                var text = doc.InsertSketchText(e.X1, e.Y1, 0, e.Text ?? "", e.Alignment, 0, 0,
                    e.WidthFactor, e.SpaceBetweenChars) as ISketchText;
                // A zero or negative CharHeight leaves the inserted text at its default format.
                if (text != null && e.CharHeight > 0)
                {
                    try
                    {
                        var fmt = text.GetTextFormat() as ITextFormat;
                        if (fmt != null)
                        {
                            fmt.CharHeight = e.CharHeight;
                            text.SetTextFormat(false, fmt);
                        }
                    }
                    catch
                    {
                        // Char height is cosmetic — keep the inserted text on any failure.
                    }
                }

                // Text yields no segments, which DrawsNoSegments reports for this kind.
                return NoSegments;
            }

            case SketchEntityKind.Parabola:
                return One(sketchMgr.CreateParabola(e.X1, e.Y1, 0, e.X2, e.Y2, 0,
                    e.X3, e.Y3, 0, e.X4, e.Y4, 0));

            case SketchEntityKind.Conic:
            {
                // The fourth point passed to CreateConic lies on the line from the chord midpoint
                // towards (X3,Y3), Rho of the way along, and Rho outside (0,1) becomes 0.5. For
                // ends (0,0) and (4,0), (X3,Y3) = (2,2) and Rho 0.5, the midpoint is (2,0) and the
                // point is (2,1).
                var mx = (e.X1 + e.X2) * 0.5;
                var my = (e.Y1 + e.Y2) * 0.5;
                var rho = e.Rho is > 0 and < 1 ? e.Rho : 0.5;
                var midX = mx + rho * (e.X3 - mx);
                var midY = my + rho * (e.Y3 - my);
                return One(sketchMgr.CreateConic(
                    e.X1, e.Y1, 0, e.X2, e.Y2, 0, e.X3, e.Y3, 0, midX, midY, 0));
            }

            case SketchEntityKind.Spline:
            {
                var pts = e.SplinePoints;
                // Each spline point becomes an x, y, 0 triple in one flat array. Only the first
                // two values of each point are read, so every point needs at least two.
                var arr = new double[pts.Count * 3];
                for (var p = 0; p < pts.Count; p++)
                {
                    arr[p * 3] = pts[p][0];
                    arr[p * 3 + 1] = pts[p][1];
                    arr[p * 3 + 2] = 0;
                }

                return One(sketchMgr.CreateSpline2(arr, e.SimulateNaturalEnds));
            }

            case SketchEntityKind.SketchPoint:
                // The point is created but not returned, so this kind yields no segments.
                sketchMgr.CreatePoint(e.X1, e.Y1, 0);
                return NoSegments;

            default:
                return NoSegments;
        }
    }

    /// <summary>
    /// True for exactly the two kinds whose DrawGeometry branch always returns no segments.
    /// </summary>
    internal static bool DrawsNoSegments(SketchEntityKind kind) =>
        kind is SketchEntityKind.SketchText or SketchEntityKind.SketchPoint;

    /// <summary>
    /// Wraps a possibly null segment as a list of zero or one items.
    /// </summary>
    internal static IReadOnlyList<ISketchSegment> One(ISketchSegment? seg) =>
        seg is null ? NoSegments : new[] { seg };

    /// <summary>
    /// Normalises an API result that may be an array of segments, a single segment or nothing.
    /// </summary>
    private static IReadOnlyList<ISketchSegment> Many(object? apiResult)
    {
        // An array result keeps only its ISketchSegment items, dropping nulls and other objects;
        // any other non-segment result gives an empty list.
        return apiResult switch
        {
            object[] objects => objects.OfType<ISketchSegment>().ToList(),
            ISketchSegment single => new[] { single },
            _ => NoSegments
        };
    }

    private static readonly IReadOnlyList<ISketchSegment> NoSegments = Array.Empty<ISketchSegment>();

    /// <summary>
    /// Names a construction entity that produced no segment to flag. Silent degradation here is
    /// the bug class this engine is built to end: a construction rectangle coming back as solid
    /// profile is a guaranteed useless revolute, and swallowing the failure hides why.
    /// </summary>
    internal static string ConstructionNotApplied(int index, SketchEntityKind kind)
        => $"Entity #{index + 1} ({kind}) requested constructionGeometry but SolidWorks returned no sketch " +
           "segment to mark, so it was drawn as SOLID profile geometry and WILL extrude as real material. " +
           "Re-draw it as individual line/arc entities with constructionGeometry:true if it must be reference geometry.";

    /// <summary>
    /// The four sides a SolidWorks rectangle is made of, in drawing order.
    /// </summary>
    internal static IEnumerable<RequestedSegment> RectangleSides(int entity, double x1, double y1, double x2, double y2)
    {
        // Each side starts where the previous one ends, closing the loop. For (0,0),(2,1) the path
        // is (0,0) to (2,0) to (2,1) to (0,1) and back to (0,0).
        yield return RequestedSegment.Line(entity, x1, y1, x2, y1);
        yield return RequestedSegment.Line(entity, x2, y1, x2, y2);
        yield return RequestedSegment.Line(entity, x2, y2, x1, y2);
        yield return RequestedSegment.Line(entity, x1, y2, x1, y1);
    }

    /// <summary>
    /// Captures each line and arc a slot helper draws, with its requested end points.
    /// Slot arcs carry no circle geometry.
    /// </summary>
    private static SketchSlotHelper.CaptureSegmentFn SlotCapture(DrawnProfile profile, int entity)
    {
        // The ignored arguments sit in the z positions and are not recorded.
        return (seg, sx, sy, _, ex, ey, _) =>
        {
            // The segment's runtime type decides the request: an ISketchArc is requested as an
            // arc, anything else as a line.
            profile.Capture(seg, seg is ISketchArc
                ? RequestedSegment.Arc(entity, sx, sy, ex, ey, circle: null)
                : RequestedSegment.Line(entity, sx, sy, ex, ey));
        };
    }

    /// <summary>
    /// Every segment <see cref="DrawRoundedRectangle"/> leaves in the sketch, in the outline's
    /// own order — four sides and four arcs.
    /// </summary>
    internal static IReadOnlyList<RequestedSegment> RoundedRectangleOutline(int entity,
        double x1, double y1, double x2, double y2, double r)
    {
        // Sorting the coordinates lets the two corners be given in any order.
        var left = Math.Min(x1, x2);
        var right = Math.Max(x1, x2);
        var bottom = Math.Min(y1, y2);
        var top = Math.Max(y1, y2);

        CircleGeometry Corner(double cx, double cy) => new(new SketchPointM(cx, cy), r);

        // Each side is shortened by r at both ends, and each arc links two sides around a centre r
        // in from the corner. For (0,0),(10,6) with r = 1, the bottom runs (1,0) to (9,0) and the
        // first arc runs (9,0) to (10,1) around (9,1).
        return new[]
        {
            RequestedSegment.Line(entity,   left + r,  bottom,        right - r,  bottom),
            RequestedSegment.Arc (entity,   right - r, bottom,        right,      bottom + r,
                Corner(right - r, bottom + r)),
            RequestedSegment.Line(entity,   right,     bottom + r,    right,      top - r),
            RequestedSegment.Arc (entity,   right,     top - r,       right - r,  top,
                Corner(right - r, top - r)),
            RequestedSegment.Line(entity,   right - r, top,           left + r,   top),
            RequestedSegment.Arc (entity,   left + r,  top,           left,       top - r,
                Corner(left + r, top - r)),
            RequestedSegment.Line(entity,   left,      top - r,       left,       bottom + r),
            RequestedSegment.Arc (entity,   left,      bottom + r,    left + r,   bottom,
                Corner(left + r, bottom + r))
        };
    }

    private static void DrawRoundedRectangle(ISketchManager sketchMgr, DrawnProfile profile,
        IModelDoc2 doc, int entity,
        double x1, double y1, double x2, double y2, double r)
    {
        var left = Math.Min(x1, x2);
        var right = Math.Max(x1, x2);
        var bottom = Math.Min(y1, y2);
        var top = Math.Max(y1, y2);

        // Four sides, then a fillet at each corner; every corner must round or the draw fails.
        ISketchSegment s1, s2, s3, s4;
        var corners = new ISketchSegment?[4];
        // All four lines and every fillet are created while the scope from
        // SketchDbCapture.AtExactCoordinates is open.
        using (SketchDbCapture.AtExactCoordinates(SwApplicationContext.Current, sketchMgr))
        {
            s1 = sketchMgr.CreateLine(left, bottom, 0, right, bottom, 0)!;
            s2 = sketchMgr.CreateLine(right, bottom, 0, right, top, 0)!;
            s3 = sketchMgr.CreateLine(right, top, 0, left, top, 0)!;
            s4 = sketchMgr.CreateLine(left, top, 0, left, bottom, 0)!;

            // Adjacent side pairs in the order bottom-right, top-right, top-left, bottom-left, the
            // same order RoundedRectangleCorners names.
            var pairs = new[] { (s1, s2), (s2, s3), (s3, s4), (s4, s1) };
            for (var i = 0; i < pairs.Length; i++)
            {
                var (a, b) = pairs[i];
                // Clearing before each pair means the fillet sees only these two lines: the first
                // Select4 replaces the selection and the second appends to it.
                doc.ClearSelection2(true);
                corners[i] = a != null && b != null
                                 && a.Select4(false, null) && b.Select4(true, null)
                    ? sketchMgr.CreateFillet(r, 0)
                    : null;
                // A refused corner throws at once. The sides and any earlier fillets stay in the
                // sketch, and nothing from this rectangle has yet been recorded in the profile.
                if (corners[i] is null)
                    throw new InvalidOperationException(RoundedCornerRefused(i, r));
            }
            doc.ClearSelection2(true);
        }

        // Lines are interleaved with the fillet that follows each one, so index i lines up with
        // entry i of RoundedRectangleOutline. They are recorded only after all four fillets exist.
        var drawnOutline = new ISketchSegment?[] { s1, corners[0], s2, corners[1], s3, corners[2], s4, corners[3] };
        // Passing the unsorted corners works because RoundedRectangleOutline sorts them the same
        // way as above.
        var expected = RoundedRectangleOutline(entity, x1, y1, x2, y2, r);
        for (var i = 0; i < drawnOutline.Length; i++)
            profile.Capture(drawnOutline[i], expected[i]);
    }

    /// <summary>
    /// Names the corner and radius that CreateFillet refused; the radius is formatted
    /// invariantly so the message reads the same on every machine.
    /// </summary>
    internal static string RoundedCornerRefused(int corner, double radiusM)
        => $"ISketchManager.CreateFillet returned no arc for the {RoundedRectangleCorners[corner]} corner at " +
           $"R{UnitConvert.MetersToMm(radiusM).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} mm, so the rectangle " +
           "would have kept a sharp corner it was asked to round";

    /// <summary>
    /// The corner order <see cref="DrawRoundedRectangle"/> draws the fillets in.
    /// </summary>
    private static readonly string[] RoundedRectangleCorners =
        { "bottom-right", "top-right", "top-left", "bottom-left" };

    private static (double cx, double cy, double r) CircumscribedCircle(
        double x1, double y1, double x2, double y2, double x3, double y3)
    {
        // The centre is solved relative to (x1,y1). denom is twice the cross product of the two
        // edge vectors, so it is zero for collinear points.
        var ax = x2 - x1;
        var ay = y2 - y1;
        var bx = x3 - x1;
        var by = y3 - y1;
        var denom = 2 * (ax * by - ay * bx);

        // Collinear or coincident points fall back to their centroid and its distance to the first
        // point, avoiding division by zero; (0,0),(1,1),(2,2) give centre (1,1) and radius √2.
        if (Math.Abs(denom) < 1e-12)
        {
            var lineCx = (x1 + x2 + x3) / 3.0;
            var lineCy = (y1 + y2 + y3) / 3.0;
            var lineR = Math.Sqrt((x1 - lineCx) * (x1 - lineCx) + (y1 - lineCy) * (y1 - lineCy));
            return (lineCx, lineCy, lineR);
        }

        // For (0,0),(2,0),(0,2): ax = 2, ay = 0, bx = 0, by = 2 and denom = 8, so ux = 8/8 = 1 and
        // uy = 8/8 = 1. That gives centre (1,1) and radius √2.
        var ux = (by * (ax * ax + ay * ay) - ay * (bx * bx + by * by)) / denom;
        var uy = (ax * (bx * bx + by * by) - bx * (ax * ax + ay * ay)) / denom;
        var cx = x1 + ux;
        var cy = y1 + uy;
        var radius = Math.Sqrt(ux * ux + uy * uy);

        return (cx, cy, radius);
    }

    // ------------------------------------------------------------ corner modifiers

    /// <summary>
    /// Applies a sketch fillet or chamfer at the corner where two captured segments meet,
    /// and trims the profile to match.
    /// </summary>
    internal static CornerModifierOutcome ApplyCornerModifier(IModelDoc2 doc,
        ISketchManager sketchMgr, SketchEntitySpec e, DrawnProfile profile,
        out ISketchSegment? created)
    {
        // Set first so every early return leaves it null.
        created = null;
        var vertex = new SketchPointM(e.VertexX, e.VertexY);

        // A null result means no pair of recorded segments meets at the vertex, so nothing is
        // selected or changed.
        if (profile.SegmentsMeetingAt(vertex) is not var (legA, legB))
            return CornerModifierOutcome.NoCornerAtVertex;

        doc.ClearSelection2(true);
        // Select2(false) replaces the selection with the first leg and Select2(true) appends the
        // second, so the fillet or chamfer acts on just these two.
        var selA = legA.Segment.Select2(false, 0);
        var selB = legB.Segment.Select2(true, 0);

        // A failed selection is reported as a missing corner, after clearing whatever part of it
        // was selected.
        if (!selA || !selB)
        {
            doc.ClearSelection2(true);
            return CornerModifierOutcome.NoCornerAtVertex;
        }

        if (e.Kind == SketchEntityKind.Fillet)
        {
            created = sketchMgr.CreateFillet(e.FilletRadius, 0);
        }
        else
        {
            // A positive ChamferAngleDeg chooses type 0, distance and angle, with the angle
            // converted to radians. Zero or negative chooses type 1, using ChamferDistance and
            // ChamferDistance2.
            var chamferType = e.ChamferAngleDeg > 0 ? 0 : 1;
            created = chamferType == 0
                          ? sketchMgr.CreateChamfer(chamferType, e.ChamferDistance,
                              UnitConvert.DegreesToRadians(e.ChamferAngleDeg))
                          : sketchMgr.CreateChamfer(chamferType, e.ChamferDistance, e.ChamferDistance2);
        }

        // The selection is cleared whether or not SolidWorks made the fillet or chamfer.
        doc.ClearSelection2(true);
        if (created is null) return CornerModifierOutcome.RefusedBySolidWorks;

        // The profile is trimmed only after success, so when SolidWorks refuses, the recorded legs
        // stay as drawn.
        profile.TrimAt(vertex, new[] { legA, legB });
        return CornerModifierOutcome.Applied;
    }
}
