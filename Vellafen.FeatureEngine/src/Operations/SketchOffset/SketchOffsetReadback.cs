using System.Globalization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchOffset;

/// <summary>Reads offset geometry back against the picked entities.</summary>
/// <remarks>
/// A selected line offset by d is a new line exactly d away from it. That is not a
/// statement about the table: it is true or it is not, and it holds if the count
/// moved, if the table was doubled, and if the curve went a different way. The count
/// is still returned, as context.
///
/// Entities or segments that cannot be read give
/// <see cref="SketchEditOutcome.Unmeasured"/>; the sketch is never confirmed by them.
/// </remarks>
internal static class SketchOffsetReadback
{
    /// <summary>
    /// The tolerance is 0.02 mm, held in metres (2e-5 m). Every distance, radius and centre
    /// comparison below uses it.
    /// </summary>
    private static readonly double ToleranceM = UnitConvert.MmToMeters(0.02);

    /// <summary>
    /// A null baseline means the picked entities could not be read, so nothing is compared. The
    /// distance is made non-negative so that a negative offset is measured the same way as a
    /// positive one.
    /// </summary>
    public static SketchEditComparison Measure(
        IModelDoc2 doc, SketchEditBaseline? baseline, double distanceM, bool bothDirections)
        => baseline is null
            ? new SketchEditComparison(SketchEditOutcome.Unmeasured, "", "the selected entities could not be read")
            : Compare(
                baseline,
                SketchTransformReadback.ReadActiveSketch(doc),
                Math.Abs(distanceM),
                bothDirections);

    public static SketchEditComparison Compare(
        SketchEditBaseline baseline,
        IReadOnlyList<ContourSegmentReading>? after,
        double distanceM,
        bool bothDirections)
    {
        // Example: a line and a 10 mm circle offset 5 mm to both sides expect 2 + 2 new segments.
        // A 3 mm arc offset 5 mm to both sides expects only 1.
        var sidesOut = baseline.Selected.Sum(entity => SidesExpected(entity, distanceM, bothDirections));
        var minimumSegments = baseline.SegmentCount + sidesOut;
        // The claim is built before any readback, so Unmeasured results still say what was
        // expected.
        var claim = string.Create(CultureInfo.InvariantCulture,
            $"{baseline.Selected.Count} entit(ies) offset {Mm(distanceM)} mm"
            + $"{(bothDirections ? " to both sides" : "")}, "
            + $"at least {minimumSegments} segment(s) in the sketch");

        if (after is null)
            return new SketchEditComparison(
                SketchEditOutcome.Unmeasured, claim, "the sketch could not be read back");
        // A single unreadable segment anywhere in the sketch makes the whole result Unmeasured
        // rather than risking a false match.
        if (baseline.Selected.Any(entity => entity.Shape == SegmentShape.Other)
            || after.Any(reading => !reading.Readable))
            return new SketchEditComparison(SketchEditOutcome.Unmeasured, claim,
                "the entities are not lines, arcs or circles, or a segment could not be read back");

        // This counts the selected entities that lack a partner at the distance. Zero means every
        // entity has one.
        var confirmed = baseline.Selected.Count(entity
            => !HasEveryPartner(entity, after, distanceM, bothDirections));
        var outcomeOfClaim = string.Create(CultureInfo.InvariantCulture, $"{Mm(distanceM)} mm");
        // Matched needs both a partner for every entity and a total at least the baseline plus the
        // expected new sides. Extra segments do not spoil the match.
        if (confirmed == 0 && after.Count >= minimumSegments)
            return new SketchEditComparison(
                SketchEditOutcome.Matched, claim,
                $"{after.Count} segment(s), a segment {outcomeOfClaim} from every selected entity");
        // Unchanged is only reported when no entity gained a partner and the segment count is
        // exactly as before. Any other mix is Contradicted.
        if (confirmed == baseline.Selected.Count && after.Count == baseline.SegmentCount)
            return new SketchEditComparison(
                SketchEditOutcome.Unchanged, claim,
                $"{after.Count} segment(s), none of them {outcomeOfClaim} from a selected entity");
        return new SketchEditComparison(
            SketchEditOutcome.Contradicted, claim,
            $"{after.Count} segment(s), {confirmed} selected entit(ies) with no segment {outcomeOfClaim} away");
    }

    private static int SidesExpected(ContourSegmentReading entity, double distanceM, bool bothDirections)
    {
        if (!bothDirections) return 1;
        // Offsetting to both sides gives two new segments; a circle or arc whose radius
        // is not larger than the distance has no inner side and gives one.
        var circle = entity.Circle;
        // A radius within tolerance of the distance also counts as having no inner side, because
        // the inner offset would collapse to a point.
        return circle is not null && circle.Value.RadiusM - distanceM <= ToleranceM ? 1 : 2;
    }

    private static bool HasEveryPartner(
        ContourSegmentReading entity, IReadOnlyList<ContourSegmentReading> after,
        double distanceM, bool bothDirections)
    {
        // Lines are only paired with lines, and circles and arcs only with shapes that have a
        // circle reading. Side 0 means the candidate is not a partner, and it is dropped.
        var sides = (entity.Shape == SegmentShape.Line
            ? after.Where(candidate => candidate.Shape == SegmentShape.Line)
                .Select(candidate => LineSide(entity, candidate, distanceM))
            : after.Where(candidate => candidate.Circle is not null)
                .Select(candidate => ConcentricSide(entity, candidate, distanceM)))
            .Where(side => side != 0)
            .ToHashSet();
        // With both sides required, the entity needs one partner on each side (+1 and -1). Two
        // partners on the same side do not satisfy it.
        return bothDirections && SidesExpected(entity, distanceM, bothDirections) == 2
            ? sides.Contains(1) && sides.Contains(-1)
            : sides.Count > 0;
    }

    private static int LineSide(
        ContourSegmentReading line, ContourSegmentReading candidate, double distanceM)
    {
        var dx = line.Ex - line.Sx;
        var dy = line.Ey - line.Sy;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // The sign is positive to the left of the direction from start to end. Example: for a line
        // from (0,0) to (10,0), a point at y = 2 gives +2 and a point at y = -2 gives -2.
        double SignedDistance(SketchPointM point) => (dx * (point.YM - line.Sy) - dy * (point.XM - line.Sx)) / length;
        // A degenerate line has no direction. It returns 0 here, before SignedDistance can divide
        // by a zero length.
        if (length <= ToleranceM) return 0;
        var startDistance = SignedDistance(candidate.Start);
        var endDistance = SignedDistance(candidate.End);
        // Both candidate ends must lie at the same signed distance, which means the candidate is
        // parallel. Overlap along the line is not checked.
        var sameSide = Math.Abs(startDistance - endDistance) <= ToleranceM;
        return !sameSide || Math.Abs(Math.Abs(startDistance) - distanceM) > ToleranceM
            ? 0 : Math.Sign(startDistance);
    }

    private static int ConcentricSide(
        ContourSegmentReading entity, ContourSegmentReading candidate, double distanceM)
    {
        // Both readings must be circular, and the centres must coincide within tolerance.
        if (entity.Circle is not { } line || candidate.Circle is not { } circle) return 0;
        if (line.Centre.DistanceTo(circle.Centre) > ToleranceM) return 0;
        var difference = circle.RadiusM - line.RadiusM;
        // A larger radius gives +1 (outer side) and a smaller radius gives -1 (inner side).
        // Example: a 10 mm circle offset 2 mm expects radii of 12 and 8 mm.
        return Math.Abs(Math.Abs(difference) - distanceM) > ToleranceM ? 0 : Math.Sign(difference);
    }

    private static string Mm(double metres)
        => UnitConvert.MetersToMm(metres).ToString("0.###", CultureInfo.InvariantCulture);
}
