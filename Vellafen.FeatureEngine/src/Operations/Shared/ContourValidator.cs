/*
 * Checks whether a batch of sketch entities forms closed, extrudable contours, and nudges
 * near-touching endpoints together so drawn loops close exactly. Validate splits entities into
 * path entities, which must chain end to start, and self-closed shapes, which count as contours
 * alone. It chains path entities in the given order first, and by endpoint adjacency only when
 * that fails. Evaluate then rejects, in order: gaps, corners revisited within one chain, crossing
 * chords, and contours whose outlines cross. SnapClosure reuses the adjacency chaining and
 * rewrites endpoints through WithStart and WithEnd, which copy specs via Clone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.SketchCreate;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Free-standing contour-closure validation and snapping.
///
/// Self-closed shapes form their own closed contour and are exempt from the chain test:
/// circles, ellipses, polygons and the rectangle/parallelogram/slot family. A batch of ONLY
/// self-closed shapes is closed.
/// </summary>
public static class ContourValidator
{
    /// <summary>
    /// Distance within which two endpoints count as one point, used by chaining, gap detection,
    /// snapping and corner clustering; 0.0001 m is 0.1 mm.
    /// </summary>
    public const double DefaultToleranceMeters = 0.0001;

    /// <summary>
    /// Kinds with a distinct start and end that must be chained with neighbours; closed shapes such
    /// as circles and rectangles are deliberately absent.
    /// </summary>
    public static bool IsPathEntity(SketchEntityKind kind)
    {
        return kind is SketchEntityKind.Line or SketchEntityKind.Centerline or SketchEntityKind.Midline
            or SketchEntityKind.CenterArc or SketchEntityKind.ThreePointArc or SketchEntityKind.TangentArc
            or SketchEntityKind.PartialEllipse or SketchEntityKind.EquationDrivenCurve or SketchEntityKind.Parabola
            or SketchEntityKind.Conic or SketchEntityKind.Spline;
    }

    /// <summary>
    /// A Centerline counts as construction whatever its ConstructionGeometry flag says, so it never
    /// joins a contour.
    /// </summary>
    public static bool IsConstruction(SketchEntitySpec e) =>
        e.Kind == SketchEntityKind.Centerline || e.ConstructionGeometry;

    /// <summary>
    /// Only non-construction path entities take part in chaining, snapping and gap checks; anything
    /// else is either a self-closed shape or ignored.
    /// </summary>
    public static bool IsContourEntity(SketchEntitySpec e) =>
        IsPathEntity(e.Kind) && !IsConstruction(e);

    /// <summary>True for shapes that form their own closed contour (not chained).</summary>
    public static bool IsClosedShape(SketchEntityKind kind) =>
        kind is SketchEntityKind.Circle or SketchEntityKind.PerimeterCircle or SketchEntityKind.Ellipse
            or SketchEntityKind.Rectangle or SketchEntityKind.CenterRectangle
            or SketchEntityKind.ThreePointCornerRectangle or SketchEntityKind.ThreePointCenterRectangle
            or SketchEntityKind.Parallelogram or SketchEntityKind.Polygon
            or SketchEntityKind.StraightSlot or SketchEntityKind.CenterpointStraightSlot
            or SketchEntityKind.ThreePointArcSlot or SketchEntityKind.CenterpointArcSlot;

    /// <summary>
    /// Start and end of an entity in the plane; Reversed swaps them so a chain can walk an entity
    /// backwards.
    /// </summary>
    private readonly struct Endpoints(double sx, double sy, double ex, double ey)
    {
        public readonly double Sx = sx, Sy = sy, Ex = ex, Ey = ey;
        public Endpoints Reversed() => new Endpoints(Ex, Ey, Sx, Sy);
    }

    /// <summary>
    /// One step of a chain: Index is the entity's position in the caller's list, and Ep already
    /// holds the endpoints in walking direction, swapped when Reversed is set.
    /// </summary>
    private readonly struct ChainEntry(int index, bool reversed, Endpoints ep)
    {
        public readonly int Index = index;
        public readonly bool Reversed = reversed;
        public readonly Endpoints Ep = ep;
    }

    // --- Endpoint extraction ------------------------------------------------

    private static Endpoints GetEndpoints(SketchEntitySpec e)
    {
        // Maps each kind's stored fields to its start and end; the Validate, SnapClosure and
        // WithStart/WithEnd paths all depend on this mapping matching the one used to write points
        // back.
        switch (e.Kind)
        {
            case SketchEntityKind.Line:
            case SketchEntityKind.Centerline:
                return new Endpoints(e.X1, e.Y1, e.X2, e.Y2);
            case SketchEntityKind.Midline:
                // Stored as center + end point; the start mirrors the end through the center.
                return new Endpoints(2 * e.X1 - e.X2, 2 * e.Y1 - e.Y2, e.X2, e.Y2);
            case SketchEntityKind.CenterArc:
                // Start and End points are explicit; Center is (X1, Y1).
                return new Endpoints(e.X2, e.Y2, e.X3, e.Y3);
            // A three-point arc starts at point 1 and ends at point 3; point 2 is not an endpoint.
            case SketchEntityKind.ThreePointArc:
                return new Endpoints(e.X1, e.Y1, e.X3, e.Y3);
            case SketchEntityKind.TangentArc:
                return new Endpoints(e.X2, e.Y2, e.X3, e.Y3);
            case SketchEntityKind.PartialEllipse:
                return PartialEllipseEndpoints(e);
            // A parabola's endpoints are its third and fourth points, not its first two.
            case SketchEntityKind.Parabola:
                return new Endpoints(e.X3, e.Y3, e.X4, e.Y4);
            case SketchEntityKind.Conic:
                return new Endpoints(e.X1, e.Y1, e.X2, e.Y2);
            case SketchEntityKind.Spline:
                return SplineEndpoints(e);
            // EquationDrivenCurve and any unlisted kind fall back to point 1 as start and point 2
            // as end.
            default:
                return new Endpoints(e.X1, e.Y1, e.X2, e.Y2);
        }
    }

    private static Endpoints PartialEllipseEndpoints(SketchEntitySpec e)
    {
        // The ellipse is evaluated at z = 0 and its start and end angles give the arc endpoints.
        var arc = SketchEllipseHelper.ArcEndpoints(
            e.X1, e.Y1, 0,
            e.X2, e.Y2, 0,
            e.X3, e.Y3, 0,
            e.StartAngleDeg, e.EndAngleDeg);
        return new Endpoints(arc.StartX, arc.StartY, arc.EndX, arc.EndY);
    }

    private static Endpoints SplineEndpoints(SketchEntitySpec e)
    {
        // With no spline points the stored X1/Y1 and X2/Y2 stand in as endpoints.
        if (e.SplinePoints == null || e.SplinePoints.Count == 0)
            return new Endpoints(e.X1, e.Y1, e.X2, e.Y2);

        // Each coordinate falls back on its own: a first point with only one value takes X from it
        // and Y from Y1.
        var first = e.SplinePoints[0];
        var last = e.SplinePoints[^1];
        return new Endpoints(
            first.Length > 0 ? first[0] : e.X1,
            first.Length > 1 ? first[1] : e.Y1,
            last.Length > 0 ? last[0] : e.X2,
            last.Length > 1 ? last[1] : e.Y2);
    }

    /// <summary>
    /// Public tuple form of GetEndpoints so callers outside this class get the same kind-specific
    /// endpoint mapping.
    /// </summary>
    public static (double sx, double sy, double ex, double ey) PathEndpoints(SketchEntitySpec e)
    {
        var ep = GetEndpoints(e);
        return (ep.Sx, ep.Sy, ep.Ex, ep.Ey);
    }

    /// <summary>
    /// Moves the start only for kinds WithStart handles; other kinds come back unchanged.
    /// </summary>
    public static SketchEntitySpec WithStartPoint(SketchEntitySpec e, double x, double y)
        => WithStart(e, x, y);

    private static double Dist(double ax, double ay, double bx, double by)
        => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

    // --- Closure snapping ---------------------------------------------------

    /// <summary>
    /// Nudge consecutive chained endpoints onto each other so a drawn loop closes exactly. Each
    /// component chains independently (shared <see cref="ContourChainOrdering"/>), so an endpoint
    /// is only ever snapped onto its neighbour within the same chain.
    /// </summary>
    public static List<SketchEntitySpec> SnapClosure(
        IReadOnlyList<SketchEntitySpec> entities, double toleranceMeters = DefaultToleranceMeters)
    {
        // Works on a copy of the list, so the caller's list is not modified; entities that are not
        // moved stay the same objects.
        var result = entities.ToList();
        if (result.Count == 0)
            return result;

        // Only contour entities are snapped; closed shapes and construction geometry pass through
        // untouched.
        var pathIndices = new List<int>();
        for (var i = 0; i < result.Count; i++)
        {
            if (!IsContourEntity(result[i])) continue;
            pathIndices.Add(i);
        }

        if (pathIndices.Count == 0)
            return result;

        // Endpoints are gathered per path entity, so the chain ordering's Index values point into
        // pathIndices, not into result.
        var pathEps = new List<(double, double, double, double)>(pathIndices.Count);
        foreach (var i in pathIndices)
        {
            var ep = GetEndpoints(result[i]);
            pathEps.Add((ep.Sx, ep.Sy, ep.Ex, ep.Ey));
        }

        // Each chain found by adjacency is snapped on its own, so an endpoint never moves onto an
        // entity from another chain.
        foreach (var comp in ContourChainOrdering.Order(pathEps, toleranceMeters))
        {
            // Prev is re-read from result, so a start moved in one step is the value the next step
            // compares against.
            for (var k = 1; k < comp.Count; k++)
            {
                var prev = ChainOriented(result[pathIndices[comp[k - 1].Index]], comp[k - 1].Reversed);
                var cur = ChainOriented(result[pathIndices[comp[k].Index]], comp[k].Reversed);
                // Joints farther apart than the tolerance are real gaps and stay as they are; only
                // near-misses are closed.
                if (Dist(prev.Ex, prev.Ey, cur.Sx, cur.Sy) > toleranceMeters) continue;
                result[pathIndices[comp[k].Index]] =
                    WithChainStart(result[pathIndices[comp[k].Index]], comp[k].Reversed, prev.Ex, prev.Ey);
            }

            // After the joints, the last entity's end is pulled onto the first entity's start,
            // which closes the loop when that distance is within tolerance.
            var first = ChainOriented(result[pathIndices[comp[0].Index]], comp[0].Reversed);
            var lastIndex = pathIndices[comp[^1].Index];
            var last = ChainOriented(result[lastIndex], comp[^1].Reversed);
            // A chain whose last end is not within tolerance of its first start is open and keeps
            // its ends.
            if (Dist(last.Ex, last.Ey, first.Sx, first.Sy) > toleranceMeters) continue;
            result[lastIndex] = WithChainEnd(result[lastIndex], comp[^1].Reversed, first.Sx, first.Sy);
        }

        return result;
    }

    /// <summary>
    /// Reads endpoints in chain direction, so a reversed entity's stored end is treated as its
    /// start.
    /// </summary>
    private static Endpoints ChainOriented(SketchEntitySpec e, bool reversed)
    {
        var ep = GetEndpoints(e);
        return reversed ? ep.Reversed() : ep;
    }

    /// <summary>
    /// For a reversed entity its chain start is its stored end, so the stored end is the field that
    /// moves.
    /// </summary>
    private static SketchEntitySpec WithChainStart(SketchEntitySpec e, bool reversed, double x, double y)
        => reversed ? WithEnd(e, x, y) : WithStart(e, x, y);

    /// <summary>
    /// Mirror of WithChainStart: a reversed entity's chain end is its stored start.
    /// </summary>
    private static SketchEntitySpec WithChainEnd(SketchEntitySpec e, bool reversed, double x, double y)
        => reversed ? WithStart(e, x, y) : WithEnd(e, x, y);

    // --- Validation ---------------------------------------------------------

    public static ContourValidationResult Validate(
        IReadOnlyList<SketchEntitySpec> entities, double toleranceMeters = DefaultToleranceMeters)
    {
        // Path entries keep the entity's index in entities so gaps and messages can name the
        // entity.
        var path = new List<(int I, Endpoints Ep)>();
        var closedShapes = 0;
        for (var i = 0; i < entities.Count; i++)
        {
            var kind = entities[i].Kind;
            if (IsContourEntity(entities[i]))
                path.Add((i, GetEndpoints(entities[i])));
            else if (IsClosedShape(kind))
                closedShapes++;
        }

        // Nothing to chain and no closed shape means there is no profile at all; construction-only
        // input ends here.
        if (path.Count == 0 && closedShapes == 0)
            return new ContourValidationResult
            {
                Closed = false,
                Rejection = ContourRejection.NoGeometry,
                Summary = "Open: no profile entities to form a contour.",
            };

        // Primary chaining follows the entity order; when it does not close, the adjacency
        // chaining is tried and used only if it closes.
        var decided = Evaluate(
            entities, path, closedShapes, PartitionChains(path, toleranceMeters), toleranceMeters);
        // With zero or one path entity adjacency chaining cannot find another order, so the first
        // result stands.
        if (decided.Closed || path.Count < 2)
            return decided;

        // The adjacency result replaces the first one only when it closes; otherwise gaps are
        // reported along the entity order.
        var overlap = Evaluate(
            entities, path, closedShapes, ChainByAdjacency(path, toleranceMeters), toleranceMeters);
        return overlap.Closed ? overlap : decided;
    }

    /// <summary>
    /// Judges one chain partition: gaps first, then per-chain topology and crossings, then
    /// interference between contours; the first failure is returned.
    /// </summary>
    private static ContourValidationResult Evaluate(
        IReadOnlyList<SketchEntitySpec> entities,
        IReadOnlyList<(int I, Endpoints Ep)> path,
        int closedShapes,
        IReadOnlyList<List<ContourValidator.ChainEntry>> components,
        double toleranceMeters)
    {
        var gaps = new List<ContourGap>();
        foreach (var comp in components)
            CollectGaps(comp, toleranceMeters, gaps);

        // Each chain is one contour and each self-closed shape another; for example, 2 chains and
        // 1 circle give 3 contours.
        var total = closedShapes + components.Count;

        // Any gap anywhere makes the whole batch open, and all gaps found are listed in the
        // summary.
        if (gaps.Count > 0)
            return new ContourValidationResult
            {
                Closed = false,
                PathEntityCount = path.Count,
                ClosedShapeCount = closedShapes,
                ContourCount = total,
                Gaps = gaps,
                Rejection = ContourRejection.OpenChain,
                Summary = BuildOpenSummary(gaps),
            };

        // The crossing test needs at least 4 entities: with 3 in a loop every pair is adjacent,
        // because the first and last are neighbours.
        foreach (var comp in components)
        {
            // Figure-eight / self-revisit topology: every corner of a simple closed outline is
            // shared by exactly two entity ends.
            if (!HasSimpleClosedTopology(comp, toleranceMeters))
                return new ContourValidationResult
                {
                    Closed = false,
                    PathEntityCount = path.Count,
                    ClosedShapeCount = closedShapes,
                    ContourCount = total,
                    Rejection = ContourRejection.SelfCrossing,
                    Summary =
                        "One chained outline revisits the same corner more than once (a figure-eight or a "
                        + "self-overlapping outline). Draw it as ONE simple closed loop; if you meant two "
                        + "separate regions, keep their outlines apart so they do not touch.",
                };

            // Self-intersection: a chain whose non-adjacent segments cross each other (a bowtie).
            if (comp.Count >= 4 && HasNonAdjacentSegmentIntersection(comp, toleranceMeters))
                return new ContourValidationResult
                {
                    Closed = false,
                    PathEntityCount = path.Count,
                    ClosedShapeCount = closedShapes,
                    ContourCount = total,
                    Rejection = ContourRejection.SelfCrossing,
                    Summary =
                        "Profile segments cross each other (self-intersecting outline). Use one simple closed "
                        + "loop with no crossing edges.",
                };
        }

        // Only reached when every chain is closed and simple, so consecutive polyline pieces meet
        // within tolerance.
        var overlap = FindOverlappingPair(entities, components, toleranceMeters);
        if (overlap != null)
            return new ContourValidationResult
            {
                Closed = false,
                PathEntityCount = path.Count,
                ClosedShapeCount = closedShapes,
                ContourCount = total,
                Rejection = ContourRejection.OverlappingContours,
                Summary = overlap,
            };

        // Every check passed; a batch of only self-closed shapes also reaches here with zero
        // chains.
        return new ContourValidationResult
        {
            Closed = true,
            PathEntityCount = path.Count,
            ClosedShapeCount = closedShapes,
            ContourCount = total,
            Rejection = ContourRejection.None,
            Summary = DescribeClosed(path.Count, closedShapes, total),
        };
    }

    /// <summary>
    /// Builds the success text; 4 chained entities, 1 shape and 2 contours yields "Closed: 4
    /// chained entities + 1 self-closed shape(s) forming 2 separate contours — …".
    /// </summary>
    private static string DescribeClosed(int pathCount, int closedShapes, int contourCount)
    {
        var parts = new List<string>();
        if (pathCount > 0)
            parts.Add($"{pathCount} chained entit{(pathCount == 1 ? "y" : "ies")}");
        if (closedShapes > 0)
            parts.Add($"{closedShapes} self-closed shape(s)");

        var shapes = string.Join(" + ", parts);
        // One contour gets the short wording; several contours add the note that they extrude
        // together.
        return contourCount <= 1
            ? "Closed contour: " + shapes + "."
            : $"Closed: {shapes} forming {contourCount} separate contours — they extrude together.";
    }

    // --- Chaining -------------------------------------------------------------

    /// <summary>
    /// Primary chain traversal: entities are taken in their given order; a new chain starts once
    /// the current chain's last end meets its first start.
    /// </summary>
    private static List<List<ChainEntry>> PartitionChains(
        IReadOnlyList<(int I, Endpoints Ep)> path, double toleranceMeters)
    {
        // Chains never reverse entities here; each one must already run end to start in list
        // order.
        var components = new List<List<ChainEntry>>();
        List<ChainEntry>? cur = null;
        foreach (var (i, ep) in path)
        {
            // A chain stays open to new entities until its last end comes within tolerance of its
            // first start.
            if (cur != null)
            {
                var tail = cur[^1].Ep;
                var head = cur[0].Ep;
                // Still open, so the next entity joins it even when it does not touch the tail;
                // CollectGaps later reports that joint as a gap.
                if (Dist(tail.Ex, tail.Ey, head.Sx, head.Sy) > toleranceMeters)
                {
                    cur.Add(new ChainEntry(i, false, ep));
                    continue;
                }
            }

            // Reached for the first entity and after a chain has closed; an entity whose own end
            // meets its start therefore forms a chain alone.
            cur = new List<ChainEntry> { new ChainEntry(i, false, ep) };
            components.Add(cur);
        }

        return components;
    }

    /// <summary>Fallback chain traversal: entities are ordered and oriented into chains by
    /// endpoint adjacency (<see cref="ContourChainOrdering"/>).</summary>
    private static List<List<ChainEntry>> ChainByAdjacency(
        IReadOnlyList<(int I, Endpoints Ep)> path, double toleranceMeters)
    {
        // Converts to the plain tuple form ContourChainOrdering takes; its step indices refer back
        // to positions in path.
        var plane = new List<(double, double, double, double)>(path.Count);
        foreach (var (i, ep) in path)
            plane.Add((ep.Sx, ep.Sy, ep.Ex, ep.Ey));

        var components = new List<List<ChainEntry>>();
        foreach (var comp in ContourChainOrdering.Order(plane, toleranceMeters))
        {
            var entries = new List<ChainEntry>(comp.Count);
            foreach (var step in comp)
            {
                var (i, ep) = path[step.Index];
                // The stored Ep is pre-swapped for reversed steps, so later checks can walk every
                // chain start to end without looking at Reversed.
                entries.Add(new ChainEntry(i, step.Reversed, step.Reversed ? ep.Reversed() : ep));
            }

            components.Add(entries);
        }

        return components;
    }

    // --- Open/short-gap diagnostics -----------------------------------------

    private static void CollectGaps(
        IReadOnlyList<ContourValidator.ChainEntry> comp, double toleranceMeters, List<ContourGap> gaps)
    {
        // Checks each joint between consecutive entries; a chain of one entity has no joints and
        // only the closing check applies.
        for (var k = 1; k < comp.Count; k++)
        {
            var prev = comp[k - 1].Ep;
            var cur = comp[k].Ep;
            var gap = Dist(prev.Ex, prev.Ey, cur.Sx, cur.Sy);
            // Joints within tolerance are treated as touching and produce no gap.
            if (gap <= toleranceMeters)
                continue;

            // Gap size and position are in millimetres rounded to 4 decimals; the position is the
            // midpoint between the two loose ends.
            gaps.Add(new ContourGap
            {
                Kind = "junction",
                AfterEntityIndex = comp[k - 1].Index,
                DistanceMm = Round(UnitConvert.MetersToMm(gap)),
                AtXmm = Round(UnitConvert.MetersToMm((prev.Ex + cur.Sx) * 0.5)),
                AtYmm = Round(UnitConvert.MetersToMm((prev.Ey + cur.Sy) * 0.5)),
            });
        }

        // Closing gap: the chain's LAST endpoint to its FIRST startpoint.
        var first = comp[0].Ep;
        // For a one-entity chain first and last are the same entry, so this measures that entity's
        // own end to start.
        var last = comp[^1].Ep;
        var closingGap = Dist(last.Ex, last.Ey, first.Sx, first.Sy);
        if (closingGap > toleranceMeters)
        {
            gaps.Add(new ContourGap
            {
                Kind = "closing",
                AfterEntityIndex = comp[^1].Index,
                DistanceMm = Round(UnitConvert.MetersToMm(closingGap)),
                AtXmm = Round(UnitConvert.MetersToMm((last.Ex + first.Sx) * 0.5)),
                AtYmm = Round(UnitConvert.MetersToMm((last.Ey + first.Sy) * 0.5)),
            });
        }
    }

    // --- Cross-contour interference ------------------------------------------

    /// <summary>
    /// Finds two contours whose boundaries cross each other; SolidWorks cannot extrude such
    /// partially-overlapping contours. Contours that are fully separate, or one fully inside
    /// another (a ring), pass. Returns null when no crossing pair is found or an outline cannot
    /// be built.
    /// </summary>
    private static string? FindOverlappingPair(
        IReadOnlyList<SketchEntitySpec> entities, IReadOnlyList<List<ContourValidator.ChainEntry>> components, double onTolerance)
    {
        // Self-closed shapes are outlined first, then each chain; the labels are used only in the
        // message.
        var outlines = new List<(string Label, List<(double X, double Y)> Outline, ContourGeometry.Bounds Box)>();
        foreach (var e in entities)
        {
            // Every self-closed shape is outlined through ContourGeometry.TryOutline.
            if (!IsClosedShape(e.Kind)) continue;
            {
                // If any shape cannot be outlined, the whole interference check is skipped and the
                // batch passes it.
                if (ContourGeometry.TryOutline(e) is not { } pts) return null;
                Add(DescribeKind(e.Kind), pts);
            }
        }

        // Each chain is stitched into one polyline from its entities' polylines, reversed where
        // the chain walks an entity backwards.
        foreach (var comp in components)
        {
            var pts = new List<(double, double)>();
            foreach (var st in comp)
            {
                var poly = ContourGeometry.TryPolyline(entities[st.Index]);
                if (poly == null) return null;
                if (st.Reversed) poly.Reverse();
                // Every polyline after the first drops its first point, which lies on the previous
                // polyline's end, so corners are not duplicated.
                for (var i = pts.Count > 0 ? 1 : 0; i < poly.Count; i++) pts.Add(poly[i]);
            }

            // Fewer than 3 points cannot enclose an area, so such a chain is left out of the pair
            // test.
            if (pts.Count >= 3)
                Add("chained outline", pts);
        }

        void Add(string label, List<(double X, double Y)> pts)
        {
            outlines.Add((label, pts, ContourGeometry.Bounds.Of(pts)));
        }

        // Tests every unordered pair once and returns on the first pair whose boundaries cross.
        for (var i = 0; i < outlines.Count; i++)
        for (var j = i + 1; j < outlines.Count; j++)
        {
            // Bounding boxes are checked first; pairs whose boxes do not overlap cannot have
            // crossing boundaries.
            if (!outlines[i].Box.Overlaps(outlines[j].Box, onTolerance)) continue;
            if (!ContourGeometry.BoundariesCross(outlines[i].Outline, outlines[j].Outline, onTolerance)) continue;
            return $"Two contours overlap: the {outlines[i].Label} and the {outlines[j].Label} cross each other. "
                   + "SolidWorks cannot extrude partially-overlapping contours — merge them into ONE outline "
                   + "(trim away the shared boundary, e.g. a keyhole is a single closed outline, not a circle "
                   + "laid over a slot), or move them apart. Contours that are fully separate, or one fully "
                   + "inside another (a ring), are fine and need no change.";
        }

        return null;
    }

    /// <summary>
    /// Gives the plain shape name used in the overlap message; the rectangle and slot variants
    /// share one name each.
    /// </summary>
    private static string DescribeKind(SketchEntityKind kind) => kind switch
    {
        SketchEntityKind.Circle or SketchEntityKind.PerimeterCircle => "circle",
        SketchEntityKind.Ellipse => "ellipse",
        SketchEntityKind.Rectangle or SketchEntityKind.CenterRectangle
            or SketchEntityKind.ThreePointCornerRectangle or SketchEntityKind.ThreePointCenterRectangle => "rectangle",
        SketchEntityKind.Parallelogram => "parallelogram",
        SketchEntityKind.Polygon => "polygon",
        SketchEntityKind.StraightSlot or SketchEntityKind.CenterpointStraightSlot
            or SketchEntityKind.ThreePointArcSlot or SketchEntityKind.CenterpointArcSlot => "slot",
        _ => "shape",
    };

    /// <summary>Does a chained outline draw a SIMPLE closed loop? Endpoints within
    /// <paramref name="tol"/> of each other form one corner; the loop is simple only when every
    /// corner is shared by exactly two entity ends. A corner used more often is a self-revisit
    /// (figure-eight or self-overlapping outline).</summary>
    private static bool HasSimpleClosedTopology(IReadOnlyList<ContourValidator.ChainEntry> path, double tol)
    {
        // Chains of fewer than 3 entities skip this check and count as simple.
        if (path.Count < 3) return true;

        // First pass creates one corner per group of endpoints within tol, with the first point
        // seen as its position; the second pass then counts how many entity ends land on each
        // corner.
        var clusters = new List<(double X, double Y, int Uses)>();
        foreach (var step in path)
        {
            var e = step.Ep;
            Add(e.Sx, e.Sy);
            Add(e.Ex, e.Ey);
        }

        // A triangle of 3 lines gives 3 corners used twice each; a figure-eight of lines has a
        // centre corner used 4 times and fails.
        foreach (var step in path)
        {
            var e = step.Ep;
            Bump(e.Sx, e.Sy);
            Bump(e.Ex, e.Ey);
        }

        // A corner with any count other than 2, such as a dangling end used once, also fails.
        return clusters.All(c => c.Uses == 2);

        void Add(double x, double y) { if (Find(x, y) < 0) clusters.Add((x, y, 0)); }
        void Bump(double x, double y)
        {
            var k = Find(x, y);
            if (k < 0) clusters.Add((x, y, 1));
            else clusters[k] = (clusters[k].X, clusters[k].Y, clusters[k].Uses + 1);
        }
        // Returns the first corner within tol, so which corner a point joins depends on the order
        // corners were created.
        int Find(double x, double y)
        {
            for (var k = 0; k < clusters.Count; k++)
                if (Dist(clusters[k].X, clusters[k].Y, x, y) <= tol) return k;
            return -1;
        }
    }

    /// <summary>
    /// Treats each entity as the straight chord from its start to its end and tests every
    /// non-adjacent pair of chords for a crossing.
    /// </summary>
    private static bool HasNonAdjacentSegmentIntersection(IReadOnlyList<ContourValidator.ChainEntry> path, double tol)
    {
        var n = path.Count;
        for (var i = 0; i < n; i++)
        {
            var a = path[i].Ep;
            for (var j = i + 2; j < n; j++)
            {
                // In a closed chain the first and last entries share a corner, so they count as
                // adjacent.
                if (i == 0 && j == n - 1)
                    continue;

                var b = path[j].Ep;
                if (SegmentsIntersectProperly(
                    a.Sx, a.Sy, a.Ex, a.Ey,
                    b.Sx, b.Sy, b.Ex, b.Ey,
                    tol))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True only for a strict crossing: each chord's ends lie on opposite sides of the other
    /// chord's line by more than 1e-9.
    /// </summary>
    private static bool SegmentsIntersectProperly(
        double ax1, double ay1, double ax2, double ay2,
        double bx1, double by1, double bx2, double by2,
        double tol)
    {
        // Chords that share an endpoint within tol never count as crossing, so touching corners
        // are not reported.
        if (PointsNear(ax1, ay1, bx1, by1, tol) || PointsNear(ax1, ay1, bx2, by2, tol)
            || PointsNear(ax2, ay2, bx1, by1, tol) || PointsNear(ax2, ay2, bx2, by2, tol))
            return false;

        var d1 = PerpDistance(bx1, by1, bx2, by2, ax1, ay1);
        var d2 = PerpDistance(bx1, by1, bx2, by2, ax2, ay2);
        var d3 = PerpDistance(ax1, ay1, ax2, ay2, bx1, by1);
        var d4 = PerpDistance(ax1, ay1, ax2, ay2, bx2, by2);

        // Example: a = (0,0)-(2,2) and b = (0,2)-(2,0) give d1 ≈ -1.414 and d2 ≈ 1.414, opposite
        // signs, and d3, d4 likewise, so they cross.
        return ((d1 > 1e-9 && d2 < -1e-9) || (d1 < -1e-9 && d2 > 1e-9))
               && ((d3 > 1e-9 && d4 < -1e-9) || (d3 < -1e-9 && d4 > 1e-9));
    }

    /// <summary>
    /// Signed distance of p from the line through a and b, positive when p is to the left of a→b.
    /// </summary>
    private static double PerpDistance(double ax, double ay, double bx, double by, double px, double py)
    {
        var len = Dist(ax, ay, bx, by);
        // A zero-length line has no direction, so the plain distance to its point is returned,
        // which is never negative.
        if (len <= 0)
            return Dist(ax, ay, px, py);

        return Cross(ax, ay, bx, by, px, py) / len;
    }

    private static bool PointsNear(double ax, double ay, double bx, double by, double tol)
        => Dist(ax, ay, bx, by) <= tol;

    /// <summary>
    /// Twice the signed area of triangle a, b, c: positive when c is left of a→b and zero when
    /// collinear.
    /// </summary>
    private static double Cross(double ax, double ay, double bx, double by, double cx, double cy)
        => (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);

    /// <summary>
    /// Lists every gap with its kind, size and position to 3 decimals in invariant culture,
    /// numbering entities from 1.
    /// </summary>
    private static string BuildOpenSummary(List<ContourGap> gaps)
    {
        var sb = new StringBuilder();
        sb.Append("Open contour — ").Append(gaps.Count).Append(" gap(s): ");
        for (var i = 0; i < gaps.Count; i++)
        {
            if (i > 0) sb.Append("; ");
            var gap = gaps[i];
            sb.Append(gap.Kind).Append(" gap of ").Append(gap.DistanceMm.ToString("0.###", CultureInfo.InvariantCulture))
             .Append(" mm near (").Append(gap.AtXmm.ToString("0.###", CultureInfo.InvariantCulture)).Append(", ")
             .Append(gap.AtYmm.ToString("0.###", CultureInfo.InvariantCulture)).Append(") after entity #").Append(gap.AfterEntityIndex + 1);
        }

        sb.Append(". Adjust the endpoint coordinates so consecutive entities share exact points and the chain closes on itself.");
        return sb.ToString();
    }

    /// <summary>
    /// Rounds millimetre values to 4 decimals before they are stored in a gap.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 4);

    // --- Endpoint translation ------------------------------------------------

    private static SketchEntitySpec WithStart(SketchEntitySpec e, double sx, double sy)
    {
        // Writes a new start into the field GetEndpoints reads it from; kinds not listed, such as
        // Spline and PartialEllipse, come back unchanged.
        return e.Kind switch
        {
            SketchEntityKind.Line => Clone(e, x1: sx, y1: sy),
            SketchEntityKind.Centerline => Clone(e, x1: sx, y1: sy),
            SketchEntityKind.Midline => Clone(e, x1: (sx + e.X2) * 0.5, y1: (sy + e.Y2) * 0.5),
            SketchEntityKind.CenterArc => Clone(e, x2: sx, y2: sy),
            SketchEntityKind.ThreePointArc => Clone(e, x1: sx, y1: sy),
            SketchEntityKind.TangentArc => Clone(e, x2: sx, y2: sy),
            SketchEntityKind.Parabola => Clone(e, x3: sx, y3: sy),
            SketchEntityKind.Conic => Clone(e, x1: sx, y1: sy),
            _ => e,
        };
    }

    /// <summary>
    /// Writes a new end into the field GetEndpoints reads it from; unlisted kinds come back
    /// unchanged.
    /// </summary>
    private static SketchEntitySpec WithEnd(SketchEntitySpec e, double ex, double ey)
    {
        return e.Kind switch
        {
            SketchEntityKind.Line => Clone(e, x2: ex, y2: ey),
            SketchEntityKind.Centerline => Clone(e, x2: ex, y2: ey),
            SketchEntityKind.Midline => Clone(e, x1: (2 * e.X1 - e.X2 + ex) * 0.5, y1: (2 * e.Y1 - e.Y2 + ey) * 0.5, x2: ex, y2: ey),
            SketchEntityKind.CenterArc => Clone(e, x3: ex, y3: ey),
            SketchEntityKind.ThreePointArc => Clone(e, x3: ex, y3: ey),
            SketchEntityKind.TangentArc => Clone(e, x3: ex, y3: ey),
            SketchEntityKind.Parabola => Clone(e, x4: ex, y4: ey),
            SketchEntityKind.Conic => Clone(e, x2: ex, y2: ey),
            _ => e,
        };
    }

    /// <summary>
    /// Copies every field of the spec and replaces only the coordinates passed in; SplinePoints is
    /// assigned by reference, not copied.
    /// </summary>
    private static SketchEntitySpec Clone(
        SketchEntitySpec e,
        double? x1 = null, double? y1 = null,
        double? x2 = null, double? y2 = null,
        double? x3 = null, double? y3 = null,
        double? x4 = null, double? y4 = null)
    {
        return new SketchEntitySpec
        {
            Kind = e.Kind,
            X1 = x1 ?? e.X1, Y1 = y1 ?? e.Y1,
            X2 = x2 ?? e.X2, Y2 = y2 ?? e.Y2,
            X3 = x3 ?? e.X3, Y3 = y3 ?? e.Y3,
            X4 = x4 ?? e.X4, Y4 = y4 ?? e.Y4,
            Radius = e.Radius,
            Direction = e.Direction,
            Width = e.Width,
            NumSides = e.NumSides,
            Inscribed = e.Inscribed,
            Rho = e.Rho,
            StartAngleDeg = e.StartAngleDeg,
            EndAngleDeg = e.EndAngleDeg,
            SplinePoints = e.SplinePoints,
            SimulateNaturalEnds = e.SimulateNaturalEnds,
            FilletRadius = e.FilletRadius,
            ChamferDistance = e.ChamferDistance,
            ChamferDistance2 = e.ChamferDistance2,
            ChamferAngleDeg = e.ChamferAngleDeg,
            VertexX = e.VertexX,
            VertexY = e.VertexY,
            TangentToPrevious = e.TangentToPrevious,
            ConstructionGeometry = e.ConstructionGeometry,
        };
    }
}
