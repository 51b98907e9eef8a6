namespace Vellafen.Drawings.Replica;

using Ddm = Vellafen.Drawings.Contracts.Ddm;

/// <summary>The operand that a DDM dimension was drawn for — the point of its arrow head, plus the direction into the dimension, when the arrow has one.</summary>
internal sealed record DimensionOperand(double[] At, double[]? Inward)
{
    /// <summary>Where the API is worth asking — the operand and, when it has an inward direction, a point just inward of it first.</summary>
    public IEnumerable<double[]> Probes(double insetM) =>
        Inward is { } inward
            ? [new[] { At[0] + inward[0] * insetM, At[1] + inward[1] * insetM }, At]
            : new[] { At };
}

/// <summary>Where a dimension's witness gaps end — the first geometry the dimension arrowed away from it.</summary>
internal static class ReplicaDimensionGeometry
{
    private const double PerpendicularCosine = 0.1;
    private const double TextBoxMarginM = 0.0005;
    private const int PairOfEnds = 2;
    private const int ArrowValues = 6;
    private const int TipX = 0;
    private const int TipY = 1;
    private const int DirectionX = 3;
    private const int DirectionY = 4;
    private const double OnLineToleranceM = 0.0002;
    private const double SegmentFrom = 0;
    private const double SegmentTo = 1;
    private const double Half = 0.5;

    /// <summary>The point a dimension is worth measuring from — far enough out to no longer be attached to the reference lines it arrowed away from. With a single attachment, the point is the midpoint of the first two ends, when there are two.</summary>
    public static IReadOnlyList<DimensionOperand> NearPoints(Ddm.DdmDimension dimension, int attachments, double witnessGapM)
    {
        var ends = GeometryEnds(dimension, witnessGapM);
        // With several attachments the list always has exactly that many entries, and a slot past
        // the last end holds null.
        return attachments == 1
            ? [ends.Count >= PairOfEnds ? new DimensionOperand(Midpoint(ends[0].At, ends[1].At), null) : ends.FirstOrDefault()!]
            : Enumerable.Range(0, attachments).Select(index => index < ends.Count ? ends[index] : null!).ToList();
    }

    private static List<DimensionOperand> GeometryEnds(Ddm.DdmDimension dimension, double witnessGapM)
    {
        var segments = Segments(dimension);
        // Arrowheads with fewer than six values carry no direction, so they are skipped rather
        // than read out of range.
        return (dimension.DisplayData?.Arrowheads ?? [])
            .Where(arrow => arrow.Length >= ArrowValues)
            .Select(arrow => BeyondFarEnd(segments, arrow, witnessGapM) ?? new DimensionOperand(new[] { arrow[TipX], arrow[TipY] }, null))
            .ToList();
    }

    private static DimensionOperand? BeyondFarEnd(IEnumerable<Segment> segments, double[] arrow, double witnessGapM)
    {
        var tip = new[] { arrow[TipX], arrow[TipY] };
        var pointing = new Segment(tip, new[] { tip[TipX] + arrow[DirectionX], tip[TipY] + arrow[DirectionY] });
        // The dimension arrowed toward the entity it measures: of the lines the arrow head sits on, the one perpendicular to the arrow, taken at its end farther from the tip.
        var attacked = segments
            .Where(segment => Perpendicular(segment, pointing) && DistanceTo(tip, segment) <= OnLineToleranceM)
            .Select(segment => Distance(segment.Start, tip) >= Distance(segment.End, tip) ? segment.Start : segment.End)
            .FirstOrDefault();
        // With no line under the tip, the caller falls back to the tip itself.
        if (attacked is null) return null;  // What it arrowed TO is no line at all — the bare point answers.
        var span = Distance(attacked, tip);
        if (span <= SegmentFrom) return new DimensionOperand(attacked, null);
        // Zero span means the tip already sits on the far end, so there is no direction to step
        // along and the end itself is returned with no inward direction.
        var outward = new[] { (attacked[0] - tip[0]) / span, (attacked[1] - tip[1]) / span };
        // Steps the witness gap past the far end, away from the tip. For example, a tip at (0,0),
        // a far end at (0,0.01) and a gap of 0.001 give (0,0.011), with an inward direction of
        // (0,1).
        return new DimensionOperand(new[] { attacked[0] + outward[0] * witnessGapM, attacked[1] + outward[1] * witnessGapM }, outward);
    }

    private static double DistanceTo(double[] point, Segment segment)
    {
        var dx = segment.End[0] - segment.Start[0];
        var dy = segment.End[1] - segment.Start[1];
        var length = dx * dx + dy * dy;
        // Projects the tip onto the segment and clamps to its ends, so a point beyond either end
        // is measured to that end. Segments of zero length never reach here, because Segments
        // drops them first.
        var where = Math.Clamp(((point[0] - segment.Start[0]) * dx + (point[1] - segment.Start[1]) * dy) / length, SegmentFrom, SegmentTo);
        return Distance(point, new[] { segment.Start[0] + where * dx, segment.Start[1] + where * dy });
    }

    private static List<Segment> Segments(Ddm.DdmDimension dimension)
    {
        return (dimension.DisplayData?.Lines ?? [])
            .Select(Contracts.DisplayLine.Of)
            .OfType<Contracts.DisplayLine>()
            .Select(line => new Segment(line.Start, line.End))
            .Where(segment => segment.Length > SegmentFrom && !InsideText(segment, dimension.TextBoxM))
            .ToList();
    }

    private static bool InsideText(Segment segment, double[]? box)
    {
        // A line lies inside the text only when both of its ends fall in the box, widened by half
        // a millimetre, so lines that cross the text's edge are kept.
        return box is { Length: >= 4 } && Inside(segment.Start, box) && Inside(segment.End, box);
    }

    private static bool Inside(double[] point, double[] box)
    {
        return point[0] >= box[0] - TextBoxMarginM && point[0] <= box[2] + TextBoxMarginM
            && point[1] >= box[1] - TextBoxMarginM && point[1] <= box[3] + TextBoxMarginM;
    }

    private static bool Perpendicular(Segment a, Segment b)
    {
        // The dot product is compared with a tenth of the product of the lengths, which lets
        // through angles whose cosine is at most 0.1, roughly 84 to 96 degrees.
        return Math.Abs((a.End[0] - a.Start[0]) * (b.End[0] - b.Start[0]) + (a.End[1] - a.Start[1]) * (b.End[1] - b.Start[1])) <= PerpendicularCosine * a.Length * b.Length;
    }

    private static double Distance(double[] a, double[] b)
    {
        return double.Hypot(a[0] - b[0], a[1] - b[1]);
    }

    private static double[] Midpoint(double[] a, double[] b)
    {
        return new[] { (a[0] + b[0]) * Half, (a[1] + b[1]) * Half };
    }

    private readonly record struct Segment(double[] Start, double[] End)
    {
        public double Length => Distance(Start, End);
    }
}
