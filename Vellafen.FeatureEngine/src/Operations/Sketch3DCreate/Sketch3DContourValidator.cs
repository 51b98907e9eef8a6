/*
 * Prepares and checks the ordered chain of 3D sketch entities before a sketch is built.
 * PreprocessEntities first moves the start of each tangent arc, or tangent-flagged arc, onto the
 * end of the preceding contour entity, then SnapClosure makes near-miss junctions and the loop
 * exact. Validate walks the same contour entities and reports every junction or closing gap larger
 * than the tolerance, with its position and a readable summary. All of them read and rewrite
 * points through GetEndpoints, WithStartPoint and WithEndPoint, which map each entity kind's
 * coordinate slots to its path start and end.
 */
using System.Globalization;
using System.Text;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SketchCreate;

namespace Vellafen.FeatureEngine.Operations.Sketch3DCreate;

internal static class Sketch3DContourValidator
{
    /// <summary>
    /// Returns a new list and leaves the input untouched. A TangentArc is always re-anchored, but a
    /// CenterArc or ThreePointArc only when TangentToPrevious is set, and the start moves whatever
    /// the size of the gap.
    /// </summary>
    public static List<Sketch3DEntitySpec> PreprocessEntities(
        IReadOnlyList<Sketch3DEntitySpec> input)
    {
        var entities = input.ToList();
        Sketch3DEntitySpec? prev = null;
        for (var i = 0; i < entities.Count; i++)
        {
            var e = entities[i];
            if ((e.Kind == SketchEntityKind.CenterArc ||
                 e.Kind == SketchEntityKind.ThreePointArc ||
                 e.Kind == SketchEntityKind.TangentArc) &&
                (e.TangentToPrevious || e.Kind == SketchEntityKind.TangentArc) &&
                prev != null)
            {
                // The previous end is read from its already adjusted copy, so a run of tangent
                // arcs chains one after another. An arc with no earlier contour entity keeps its
                // own start.
                var (_, _, _, ex, ey, ez) = PathEndpoints(prev);
                entities[i] = WithStartPoint(e, ex, ey, ez);
            }

            // Only contour entities become the anchor, so construction geometry and centerlines in
            // between do not break the chain.
            if (IsContourEntity(entities[i]))
                prev = entities[i];
        }

        // Snapping runs last so it sees the re-anchored arc starts.
        return SnapClosure(entities);
    }

    /// <summary>
    /// Centerlines are excluded here even if the shared path test accepts them, so they never join
    /// or break a contour.
    /// </summary>
    private static bool IsContourEntity(Sketch3DEntitySpec e) =>
        ContourValidator.IsPathEntity(e.Kind) &&
        e.Kind is not SketchEntityKind.Centerline &&
        !e.ConstructionGeometry;

    /// <summary>
    /// Exposes the private endpoint struct as a plain tuple for callers outside this class.
    /// </summary>
    public static (double sx, double sy, double sz, double ex, double ey, double ez)
        PathEndpoints(Sketch3DEntitySpec e)
    {
        var p = GetEndpoints(e);
        return (p.Sx, p.Sy, p.Sz, p.Ex, p.Ey, p.Ez);
    }

    /// <summary>Validate 3D chain geometry before sketch creation.</summary>
    public static Sketch3DContourValidationResult Validate(
        IReadOnlyList<Sketch3DEntitySpec> entities,
        double toleranceMeters = 0.0001)
    {
        // Each chain entry keeps its index in the full list, so a gap report can name the original
        // entity.
        var chain = new List<(int index, Endpoints3D pts)>();
        var closedShapeCount = 0;
        for (var i = 0; i < entities.Count; i++)
        {
            // Contour entities join the chain, while kinds that close on their own are only
            // counted, since they need no neighbours.
            var kind = entities[i].Kind;
            if (IsContourEntity(entities[i]))
                chain.Add((i, GetEndpoints(entities[i])));
            else if (ContourValidator.IsClosedShape(kind))
                closedShapeCount++;
        }

        if (chain.Count == 0)
        {
            // With no chain, the result is closed only if at least one self-closed shape exists,
            // so an empty list reports open.
            var closedShapesOnly = closedShapeCount > 0;
            return new Sketch3DContourValidationResult
            {
                Closed = closedShapesOnly,
                PathEntityCount = 0,
                ClosedShapeCount = closedShapeCount,
                Summary = closedShapesOnly
                    ? $"Closed: {closedShapeCount} self-closed shape(s), no open chain."
                    : "Open: no profile entities to form a contour."
            };
        }

        var gaps = new List<Sketch3DContourGap>();
        for (var i = 1; i < chain.Count; i++)
        {
            var a = chain[i - 1].pts;
            var b = chain[i].pts;
            var d = Dist(a.Ex, a.Ey, a.Ez, b.Sx, b.Sy, b.Sz);
            // A distance at or below the tolerance counts as joined.
            if (d <= toleranceMeters) continue;
            gaps.Add(MakeGap("junction", chain[i - 1].index, a, b, d));
        }

        var first = chain[0].pts;
        var last = chain[^1].pts;
        // This check also runs for a single entity, comparing its end with its own start, so a
        // lone line is open unless its length is within tolerance.
        var closing = Dist(last.Ex, last.Ey, last.Ez, first.Sx, first.Sy, first.Sz);
        if (closing > toleranceMeters)
            gaps.Add(MakeGap("closing", chain[^1].index, last, first, closing));

        var closed = gaps.Count == 0;
        return new Sketch3DContourValidationResult
        {
            Closed = closed,
            PathEntityCount = chain.Count,
            ClosedShapeCount = closedShapeCount,
            Gaps = gaps,
            Summary = closed
                ? $"Closed contour: {chain.Count} chained entit{(chain.Count == 1 ? "y" : "ies")}."
                : BuildOpenSummary(gaps)
        };
    }

    /// <summary>
    /// The gap position is the midpoint between the earlier entity's end and the later entity's
    /// start, rounded to four places. For example, an end x of 0.0100 and a start x of 0.0102
    /// report x at the mm value of 0.0101.
    /// </summary>
    private static Sketch3DContourGap MakeGap(
        string kind, int afterIndex, Endpoints3D a, Endpoints3D b, double distanceMeters)
    {
        var fromX = a.Ex;
        var fromY = a.Ey;
        var fromZ = a.Ez;
        var toX = b.Sx;
        var toY = b.Sy;
        var toZ = b.Sz;

        return new Sketch3DContourGap
        {
            Kind = kind,
            AfterEntityIndex = afterIndex,
            DistanceMm = Round(UnitConvert.MetersToMm(distanceMeters)),
            AtXmm = Round(UnitConvert.MetersToMm((fromX + toX) / 2)),
            AtYmm = Round(UnitConvert.MetersToMm((fromY + toY) / 2)),
            AtZmm = Round(UnitConvert.MetersToMm((fromZ + toZ) / 2))
        };
    }

    /// <summary>
    /// Snaps only near misses. A junction within tolerance gets the later start set exactly to the
    /// earlier end, and a near-closed loop gets the last end set onto the first start. Larger gaps
    /// are left for Validate, and kinds that WithStartPoint or WithEndPoint do not handle come back
    /// unchanged.
    /// </summary>
    private static List<Sketch3DEntitySpec> SnapClosure(
        IReadOnlyList<Sketch3DEntitySpec> entities,
        double toleranceMeters = 0.0001)
    {
        var list = entities.ToList();
        var path = new List<int>();
        for (var i = 0; i < list.Count; i++)
            if (IsContourEntity(list[i]))
                path.Add(i);
        if (path.Count == 0) return list;

        for (var k = 1; k < path.Count; k++)
        {
            // The earlier entity is read as already snapped, so each fix builds on the one before
            // it.
            var prevPts = GetEndpoints(list[path[k - 1]]);
            var currStart = GetEndpoints(list[path[k]]);
            var d = Dist(prevPts.Ex, prevPts.Ey, prevPts.Ez, currStart.Sx, currStart.Sy, currStart.Sz);
            if (d <= toleranceMeters)
                list[path[k]] = WithStartPoint(list[path[k]], prevPts.Ex, prevPts.Ey, prevPts.Ez);
        }

        // With one path entity, first and last are the same entity, so its end is pulled onto its
        // own start.
        var first = GetEndpoints(list[path[0]]);
        var lastIdx = path[^1];
        var lastPts = GetEndpoints(list[lastIdx]);
        var closeDist = Dist(lastPts.Ex, lastPts.Ey, lastPts.Ez, first.Sx, first.Sy, first.Sz);
        if (closeDist <= toleranceMeters)
            list[lastIdx] = WithEndPoint(list[lastIdx], first.Sx, first.Sy, first.Sz);

        return list;
    }

    /// <summary>
    /// Centre and tangent arcs keep their start and end in slots 2 and 3, and a parabola keeps them
    /// in slots 3 and 4. A Midline stores its midpoint in slot 1, so its start is reflected through
    /// it: midpoint (1,0,0) and end (3,0,0) give start (-1,0,0). Unlisted kinds use slots 1 and 2.
    /// </summary>
    private static Endpoints3D GetEndpoints(Sketch3DEntitySpec e)
    {
        return e.Kind switch
        {
            SketchEntityKind.Line or SketchEntityKind.Centerline =>
                new Endpoints3D(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2),
            SketchEntityKind.Midline =>
                new Endpoints3D(2 * e.X1 - e.X2, 2 * e.Y1 - e.Y2, 2 * e.Z1 - e.Z2,
                    e.X2, e.Y2, e.Z2),
            SketchEntityKind.CenterArc =>
                new Endpoints3D(e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3),
            SketchEntityKind.ThreePointArc =>
                new Endpoints3D(e.X1, e.Y1, e.Z1, e.X3, e.Y3, e.Z3),
            SketchEntityKind.TangentArc =>
                new Endpoints3D(e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3),
            SketchEntityKind.PartialEllipse => PartialEllipseEndpoints3D(e),
            SketchEntityKind.Parabola =>
                new Endpoints3D(e.X3, e.Y3, e.Z3, e.X4, e.Y4, e.Z4),
            SketchEntityKind.Conic =>
                new Endpoints3D(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2),
            SketchEntityKind.Spline => SplineEndpoints(e),
            _ => new Endpoints3D(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2)
        };
    }

    /// <summary>
    /// The ellipse helper takes the three defining points and the start and end angles in degrees.
    /// </summary>
    private static Endpoints3D PartialEllipseEndpoints3D(Sketch3DEntitySpec e)
    {
        var (sx, sy, sz, ex, ey, ez) = SketchEllipseHelper.ArcEndpoints(
            e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2, e.X3, e.Y3, e.Z3, e.StartAngleDeg, e.EndAngleDeg);
        return new Endpoints3D(sx, sy, sz, ex, ey, ez);
    }

    private static Endpoints3D SplineEndpoints(Sketch3DEntitySpec e)
    {
        // A spline with no points falls back to slots 1 and 2. Otherwise its first and last points
        // are used, and a point with only two values takes z as 0.
        if (e.Points == null || e.Points.Count == 0)
            return new Endpoints3D(e.X1, e.Y1, e.Z1, e.X2, e.Y2, e.Z2);
        var p0 = e.Points[0];
        var p1 = e.Points[^1];
        return new Endpoints3D(p0[0], p0[1], p0.Length > 2 ? p0[2] : 0,
            p1[0], p1[1], p1.Length > 2 ? p1[2] : 0);
    }

    private static Sketch3DEntitySpec WithStartPoint(Sketch3DEntitySpec e, double sx, double sy, double sz)
    {
        // A Midline keeps its midpoint in X1, so a start edit moves the midpoint halfway between
        // the new start and the kept end.
        return e.Kind switch
        {
            SketchEntityKind.Line or SketchEntityKind.Centerline =>
                Clone(e, x1: sx, y1: sy, z1: sz),
            SketchEntityKind.Midline =>
                Clone(e, x1: (sx + e.X2) * 0.5, y1: (sy + e.Y2) * 0.5, z1: (sz + e.Z2) * 0.5),
            SketchEntityKind.CenterArc =>
                Clone(e, x2: sx, y2: sy, z2: sz),
            SketchEntityKind.ThreePointArc =>
                Clone(e, x1: sx, y1: sy, z1: sz),
            SketchEntityKind.TangentArc =>
                Clone(e, x2: sx, y2: sy, z2: sz),
            _ => e
        };
    }

    /// <summary>
    /// A Midline keeps its start fixed: the old start, 2*mid - end, is recovered, and the new
    /// midpoint is its average with the new end. For example, midpoint (1,0,0), end (3,0,0) and new
    /// end (5,0,0) keep start (-1,0,0) and give midpoint (2,0,0).
    /// </summary>
    private static Sketch3DEntitySpec WithEndPoint(Sketch3DEntitySpec e, double ex, double ey, double ez)
    {
        return e.Kind switch
        {
            SketchEntityKind.Line or SketchEntityKind.Centerline =>
                Clone(e, x2: ex, y2: ey, z2: ez),
            SketchEntityKind.Midline =>
                Clone(e, x1: (2 * e.X1 - e.X2 + ex) * 0.5, y1: (2 * e.Y1 - e.Y2 + ey) * 0.5,
                    z1: (2 * e.Z1 - e.Z2 + ez) * 0.5, x2: ex, y2: ey, z2: ez),
            SketchEntityKind.CenterArc =>
                Clone(e, x3: ex, y3: ey, z3: ez),
            SketchEntityKind.ThreePointArc =>
                Clone(e, x3: ex, y3: ey, z3: ez),
            SketchEntityKind.TangentArc =>
                Clone(e, x3: ex, y3: ey, z3: ez),
            _ => e
        };
    }

    /// <summary>
    /// Copies every listed property and overrides only the coordinates passed. A property missing
    /// from this initializer would fall to its default on any snap, so a new spec property must be
    /// added here as well.
    /// </summary>
    private static Sketch3DEntitySpec Clone(
        Sketch3DEntitySpec e,
        double? x1 = null, double? y1 = null, double? z1 = null,
        double? x2 = null, double? y2 = null, double? z2 = null,
        double? x3 = null, double? y3 = null, double? z3 = null)
    {
        return new Sketch3DEntitySpec
        {
            Kind = e.Kind,
            X1 = x1 ?? e.X1, Y1 = y1 ?? e.Y1, Z1 = z1 ?? e.Z1,
            X2 = x2 ?? e.X2, Y2 = y2 ?? e.Y2, Z2 = z2 ?? e.Z2,
            X3 = x3 ?? e.X3, Y3 = y3 ?? e.Y3, Z3 = z3 ?? e.Z3,
            X4 = e.X4, Y4 = e.Y4, Z4 = e.Z4,
            Radius = e.Radius,
            Direction = e.Direction,
            Width = e.Width,
            NumSides = e.NumSides,
            Inscribed = e.Inscribed,
            Rho = e.Rho,
            StartAngleDeg = e.StartAngleDeg,
            EndAngleDeg = e.EndAngleDeg,
            Points = e.Points,
            SimulateNaturalEnds = e.SimulateNaturalEnds,
            FilletRadius = e.FilletRadius,
            ChamferDistance = e.ChamferDistance,
            ChamferDistance2 = e.ChamferDistance2,
            ChamferAngleDeg = e.ChamferAngleDeg,
            VertexX = e.VertexX,
            VertexY = e.VertexY,
            VertexZ = e.VertexZ,
            TangentToPrevious = e.TangentToPrevious,
            ConstructionGeometry = e.ConstructionGeometry
        };
    }

    /// <summary>
    /// Start (S) and end (E) of one entity along the path, in the coordinates' own units.
    /// </summary>
    private readonly struct Endpoints3D(
        double sx, double sy, double sz, double ex, double ey, double ez)
    {
        public readonly double Sx = sx, Sy = sy, Sz = sz, Ex = ex, Ey = ey, Ez = ez;
    }

    private static double Dist(double ax, double ay, double az, double bx, double by, double bz)
    {
        var dx = ax - bx;
        var dy = ay - by;
        var dz = az - bz;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Writes one clause per gap in list order, junctions first and the closing gap last, joined by
    /// semicolons. Numbers use invariant culture with up to three decimals, and entity numbers are
    /// 1-based, for example "closing gap of 0.2 mm near (10.1, 0, 0) after entity #3".
    /// </summary>
    private static string BuildOpenSummary(IReadOnlyList<Sketch3DContourGap> gaps)
    {
        var sb = new StringBuilder();
        sb.Append("Open contour — ").Append(gaps.Count).Append(" gap(s): ");
        for (var i = 0; i < gaps.Count; i++)
        {
            if (i > 0) sb.Append("; ");
            var g = gaps[i];
            sb.Append(g.Kind).Append(" gap of ")
                .Append(g.DistanceMm.ToString("0.###", CultureInfo.InvariantCulture))
                .Append(" mm near (")
                .Append(g.AtXmm.ToString("0.###", CultureInfo.InvariantCulture))
                .Append(", ")
                .Append(g.AtYmm.ToString("0.###", CultureInfo.InvariantCulture))
                .Append(", ")
                .Append(g.AtZmm.ToString("0.###", CultureInfo.InvariantCulture))
                .Append(") after entity #").Append(g.AfterEntityIndex + 1);
        }

        sb.Append(". Adjust coordinates so consecutive entities share exact points.");
        return sb.ToString();
    }

    /// <summary>
    /// Stored gap values keep four decimals, and the summary trims them to three.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 4);
}
