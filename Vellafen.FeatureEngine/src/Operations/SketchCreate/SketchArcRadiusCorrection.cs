using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>How one centrepoint arc's start and end radii agree, and where its end point would move to.</summary>
internal readonly record struct ArcRadiusReading(
    ArcRadiusVerdict Verdict,
    double StartRadiusM,
    double EndRadiusM,
    double CorrectedEndXM,
    double CorrectedEndYM)
{
    internal double MismatchMm => UnitConvert.MetersToMm(Math.Abs(StartRadiusM - EndRadiusM));
}

/// <summary>Moves a single-radius arc's end point onto its own circle.</summary>
/// <remarks>
/// A centrepoint arc has ONE radius, taken from the centre to the START point. An end point drawn at a different radius
/// is nudged radially onto the circle through the start. A zero-radius arc (start or end on the centre) is left as given.
/// </remarks>
internal static class SketchArcRadiusCorrection
{
    /// <summary>Below this mismatch the radii are the same circle.</summary>
    private const double ConsistentM = 1e-4;

    /// <summary>
    /// At most 2% of the radius. Past this the entity probably means something that is neither an arc we drew nor one
    /// SolidWorks would close anyway, and a silent adjustment would be wrong either way.
    /// </summary>
    internal const double MaxCorrectableFractionOfStartRadius = 0.02;

    /// <summary>Reads one entity's radius agreement without changing anything.</summary>
    internal static ArcRadiusReading Read(SketchEntitySpec e)
    {
        // Other kinds and tangent arcs report Consistent with their own end point, so Apply never
        // touches them.
        if (e.Kind != SketchEntityKind.CenterArc || e.TangentToPrevious)
            return new ArcRadiusReading(ArcRadiusVerdict.Consistent, 0, 0, e.X3, e.Y3);

        // X1/Y1 is the centre, X2/Y2 the start and X3/Y3 the end. The start radius is the one that
        // counts.
        var r1 = Distance(e.X1, e.Y1, e.X2, e.Y2);
        var r2 = Distance(e.X1, e.Y1, e.X3, e.Y3);
        // Checking both radii before the division below keeps r2 away from zero.
        if (r1 <= ConsistentM || r2 <= ConsistentM)
            return new ArcRadiusReading(ArcRadiusVerdict.EndpointOnCentre, r1, r2, e.X3, e.Y3);

        // End moved radially onto the start's circle: same direction from the centre, the start's radius.
        var cx = e.X1 + (e.X3 - e.X1) * r1 / r2;
        // This scales the centre-to-end vector by r1/r2. For example, centre (0,0), start (10,0)
        // and end (0,10.1) give r1 = 10 and r2 = 10.1, so the end moves to (0,10).
        var cy = e.Y1 + (e.Y3 - e.Y1) * r1 / r2;

        var mismatch = Math.Abs(r1 - r2);
        // The tolerance scales with size. With r1 = 10 mm, a mismatch above 0.1 mm and up to 0.2
        // mm is Correctable, and anything over 0.2 mm is Refuse.
        var verdict = mismatch <= ConsistentM
            ? ArcRadiusVerdict.Consistent
            : mismatch <= MaxCorrectableFractionOfStartRadius * r1
                ? ArcRadiusVerdict.Correctable
                : ArcRadiusVerdict.Refuse;

        return new ArcRadiusReading(verdict, r1, r2, cx, cy);
    }

    /// <summary>
    /// Corrects every arc that can be, and carries the start point of any other contour entity that started where the
    /// corrected end used to be, so the chain stays connected.
    /// </summary>
    /// <remarks>
    /// Arcs that cannot be corrected are left exactly as given. <paramref name="notes"/> receives one sentence per
    /// correction, and nothing when the corrections would open a contour that closed before.
    /// </remarks>
    internal static List<SketchEntitySpec> Apply(
        IReadOnlyList<SketchEntitySpec> entities,
        List<string> notes)
    {
        // Work on a copy. The original list is still needed for the closure comparison below.
        var result = entities.ToList();
        var applied = new List<string>();

        for (var i = 0; i < result.Count; i++)
        {
            var reading = Read(result[i]);
            if (reading.Verdict != ArcRadiusVerdict.Correctable)
                continue;

            var arc = result[i];
            // The old end (arc.X3/Y3) is still held in arc, which CarryJunction needs to find the
            // entities that started there.
            result[i] = arc with { X3 = reading.CorrectedEndXM, Y3 = reading.CorrectedEndYM };

            // Later iterations read the already-carried entities, so corrections build on each
            // other in list order.
            var carried = CarryJunction(result, i, arc.X3, arc.Y3, reading.CorrectedEndXM, reading.CorrectedEndYM);
            applied.Add(Describe(i, reading, carried));
        }

        // With nothing corrected, the notes stay empty and the copy is returned.
        if (applied.Count == 0)
            return result;

        // A correction that turns a closed contour open has traded one problem for a worse one. Leave the geometry as given.
        if (ClosesAfterSnapping(entities) && !ClosesAfterSnapping(result))
            return entities.ToList();

        // Notes are added only once the corrected result is kept, so a rolled-back pass adds
        // nothing.
        notes.AddRange(applied);
        return result;
    }

    /// <summary>
    /// Closure is judged after the same 0.1 mm snapping the validator applies, so near-misses count
    /// as closed on both sides.
    /// </summary>
    private static bool ClosesAfterSnapping(IReadOnlyList<SketchEntitySpec> entities) =>
        ContourValidator.Validate(ContourValidator.SnapClosure(entities, ConsistentM), ConsistentM).Closed;

    private static string Describe(int index, ArcRadiusReading reading, int carriedEntities) =>
        $"Entity #{index + 1} (arc): the end point was " +
        $"{reading.MismatchMm:0.###} mm off the arc's own radius " +
        $"({UnitConvert.MetersToMm(reading.StartRadiusM):0.###} mm at the start, " +
        $"{UnitConvert.MetersToMm(reading.EndRadiusM):0.###} mm at the end), so it was moved onto that radius at " +
        $"({UnitConvert.MetersToMm(reading.CorrectedEndXM):0.###}, {UnitConvert.MetersToMm(reading.CorrectedEndYM):0.###}) mm" +
        (carriedEntities > 0
            ? $" and the {carriedEntities} entity(ies) starting there moved with it so the loop still closes."
            : ".") +
        " A centrepoint arc has ONE radius, so the arc drawn is the one asked for rather than one that misses the requested end point.";

    /// <summary>
    /// Every contour entity whose start lies within 0.1 mm of the old end is moved. More than one
    /// can match, and each is counted.
    /// </summary>
    private static int CarryJunction(
        List<SketchEntitySpec> entities,
        int arcIndex,
        double fromX,
        double fromY,
        double toX,
        double toY)
    {
        var carried = 0;
        for (var j = 0; j < entities.Count; j++)
        {
            if (j == arcIndex || !ContourValidator.IsContourEntity(entities[j]))
                continue;

            var (sx, sy, _, _) = ContourValidator.PathEndpoints(entities[j]);
            if (Distance(sx, sy, fromX, fromY) > ConsistentM)
                continue;

            entities[j] = ContourValidator.WithStartPoint(entities[j], toX, toY);
            carried++;
        }
        return carried;
    }

    private static double Distance(double ax, double ay, double bx, double by) =>
        Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
}
