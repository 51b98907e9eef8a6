using System.Globalization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>
/// The extreme coordinates one asked-for segment is expected to occupy — what the model should
/// span once the job is finished. Axis-aligned and sketch-relative, in metres like everything
/// else the server reports.
/// </summary>
internal readonly record struct SketchExtent(double MinX, double MinY, double MaxX, double MaxY)
{
    public static SketchExtent Of(SketchPointM point) => new(point.XM, point.YM, point.XM, point.YM);

    public SketchExtent Including(SketchPointM point) => new(
        Math.Min(MinX, point.XM), Math.Min(MinY, point.YM),
        Math.Max(MaxX, point.XM), Math.Max(MaxY, point.YM));

    /// <summary>
    /// A circle contributes its bounding square: centre ± radius on both axes.
    /// </summary>
    public SketchExtent Including(CircleGeometry circle) =>
        Including(new SketchPointM(circle.Centre.XM - circle.RadiusM, circle.Centre.YM - circle.RadiusM))
            .Including(new SketchPointM(circle.Centre.XM + circle.RadiusM, circle.Centre.YM + circle.RadiusM));

    /// <summary>Where the extent lies relative to an anchor, in millimetres — the place an agent reads.</summary>
    public string Describe(SketchPointM anchor) =>
        string.Create(CultureInfo.InvariantCulture,
            $"x {Mm(MinX - anchor.XM)}..{Mm(MaxX - anchor.XM)}, y {Mm(MinY - anchor.YM)}..{Mm(MaxY - anchor.YM)} mm");

    /// <summary>
    /// Shows at most two decimals with an invariant decimal point, e.g. 0.012345 m gives "12.35".
    /// </summary>
    private static string Mm(double metres) =>
        UnitConvert.MetersToMm(metres).ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>
/// One requested segment that the model does not show where it was asked for: the numbers
/// <c>create-sketch-geometry</c> returned, the extent those numbers should occupy, what the model
/// actually contains, and how far apart the two put it.
/// </summary>
internal sealed record DriftedContour(
    IReadOnlyList<int> EntityNumbers,
    SketchExtent Requested,
    SketchExtent? Built,
    double DeviationM)
{
    public string Describe(SketchPointM anchor)
    {
        string entities = string.Join(", ", EntityNumbers.Select(n => $"#{n.ToString(CultureInfo.InvariantCulture)}"));
        string built = Built is { } b
            ? $"was built spanning {b.Describe(anchor)}"
            : "has no built segment of the requested kind to compare";
        // An infinite deviation means no partner, already stated by the built text, so no
        // millimetre figure is printed.
        string deviation = double.IsFinite(DeviationM)
            ? $" — a segment sits {UnitConvert.MetersToMm(DeviationM).ToString("0.##", CultureInfo.InvariantCulture)} mm from where it was asked for"
            : "";
        return $"entity {entities} was requested spanning {Requested.Describe(anchor)} but {built}{deviation}";
    }
}

/// <summary>
/// What this sketch's perimeter looks like: which requested segments were not found where they
/// were asked for. <see cref="Drifted"/> empty means every segment is where it was asked —
/// including the case where there is nothing to compare it against.
/// </summary>
internal sealed record ContourDriftReport(
    bool Compared,
    int RequestedSegments,
    IReadOnlyList<DriftedContour> Drifted)
{
    /// <summary>
    /// Compared false makes Drifts false whatever Drifted holds.
    /// </summary>
    public static ContourDriftReport NotCompared { get; } = new(false, 0, Array.Empty<DriftedContour>());

    /// <summary>Did the model fail to hold the sketch where it was asked for?</summary>
    public bool Drifts => Compared && Drifted.Count > 0;
}

/// <summary>
/// Compares the perimeter the client asked for against the perimeter the model actually carries.
/// See [Geometric drift after the model edits the sketch](../../../../PATTERNS.md#sketch_create_geometric_drift).
///
/// The sketch is complete before the model is told about it, so the two can be read side by
/// side. Each built segment is compared with the request that produced it by its own extent —
/// not by the entity numbering, which the client assigns — so that a segment which came back
/// short, or displaced, is ranked where it was meant to be rather than where it landed.
/// </summary>
internal static class ContourDrift
{
    public static ContourDriftReport Compare(
        IReadOnlyList<RequestedSegment> requested,
        IReadOnlyList<ContourSegmentReading> readings,
        double toleranceM)
    {
        var comparable = requested.Where(r => r.Shape != SegmentShape.Other).ToList();
        // Comparison is skipped entirely, not partly, when any reading is unreadable, so a report
        // is either complete or NotCompared.
        if (comparable.Count == 0 || readings.Count == 0 || readings.Any(r => !r.Readable))
            return ContourDriftReport.NotCompared;

        // Nearest first, so a segment is never left unpaired while another holds the right kind.
        var pairs = new List<(int requested, int built, double deviation)>();
        for (int i = 0; i < comparable.Count; i++)
            for (int j = 0; j < readings.Count; j++)
                if (readings[j].Shape == comparable[i].Shape)
                    pairs.Add((i, j, Deviation(comparable[i], readings[j])));
        pairs.Sort((x, y) => x.deviation.CompareTo(y.deviation));

        var built = new int?[comparable.Count];
        var deviation = Enumerable.Repeat(double.PositiveInfinity, comparable.Count).ToArray();
        var used = new bool[readings.Count];
        foreach (var (req, got, dev) in pairs)
        {
            // Greedy assignment over ascending deviation: each requested segment takes its nearest
            // unclaimed built segment of the same kind, and each built segment is claimed at most
            // once. Ties keep list order because the sort compares deviation only.
            if (built[req] is not null || used[got]) continue;
            built[req] = got;
            deviation[req] = dev;
            used[got] = true;
        }

        // A segment whose partners of its own kind were all taken still pairs with the nearest
        // of them, so it can be reported rather than lost.
        foreach (var (req, got, dev) in pairs)
        {
            // Second pass ignores used, so two requests can share one built segment here; a
            // request with no same-kind reading at all stays null with infinite deviation.
            if (built[req] is not null) continue;
            built[req] = got;
            deviation[req] = dev;
        }

        var drifted = new List<DriftedContour>();
        foreach (var contour in Contours(comparable, toleranceM))
        {
            // An outline drifts by its worst member; an unpaired member has infinite deviation and
            // always reports.
            double worst = contour.Max(i => deviation[i]);
            if (worst <= toleranceM) continue;

            // The built extent is only shown when every member found a partner; one missing
            // partner reports null rather than a partial span.
            SketchExtent? wasBuilt = contour.All(i => built[i] is not null)
                ? contour.Select(i => BuiltExtent(readings[built[i]!.Value])).Aggregate(Union)
                : null;
            drifted.Add(new DriftedContour(
                contour.Select(i => comparable[i].Entity + 1).Distinct().OrderBy(n => n).ToList(),
                contour.Select(i => RequestedExtent(comparable[i])).Aggregate(Union),
                wasBuilt,
                worst));
        }

        return new ContourDriftReport(true, comparable.Count, drifted);
    }

    /// <summary>How far the built rendering sits from what was asked for, in metres.</summary>
    private static double Deviation(RequestedSegment requested, ContourSegmentReading reading)
    {
        double centreDeviation = requested.Circle is { } rc && reading.Circle is { } got
            ? Math.Max(rc.Centre.DistanceTo(got.Centre), Math.Abs(rc.RadiusM - got.RadiusM))
            : requested.Circle is null ? 0 : double.PositiveInfinity;

        if (requested.Shape == SegmentShape.Circle) return centreDeviation;

        // Direction-free, so a rectangle reversed by the client still matches its built twin;
        // the kind count keeps a line standing in for a radius-free arc honest.
        double forward = Math.Max(EndDeviation(requested, requested.StartIsFree, requested.Start, reading.Start),
                                  EndDeviation(requested, requested.EndIsFree, requested.End, reading.End));
        double reversed = Math.Max(EndDeviation(requested, requested.StartIsFree, requested.Start, reading.End),
                                   EndDeviation(requested, requested.EndIsFree, requested.End, reading.Start));
        // Takes the better of the two end orientations, then never lets it fall below the circle
        // mismatch. For a line the requested Circle is null, so centreDeviation is 0 and only the
        // ends count.
        return Math.Max(Math.Min(forward, reversed), centreDeviation);
    }

    /// <summary>
    /// How far one built point sits from the end it should have met. An end the request left for
    /// the builder to place is held to the requested entity rather than to a single point: a
    /// rectangle has no say over which of its corners is "its" corner, and holding every end to
    /// one loses the match to whichever side the builder picked — which for a radial rectangle
    /// with a negative offset is mirrored about the centre line.
    /// </summary>
    private static double EndDeviation(RequestedSegment requested, bool free, SketchPointM asked, SketchPointM found)
    {
        if (!free) return asked.DistanceTo(found);
        if (requested.Shape == SegmentShape.Line)
            return DistanceToSegment(found, requested.Start, requested.End);
        return requested.Circle is { } circle
            ? Math.Abs(circle.Centre.DistanceTo(found) - circle.RadiusM)
            : 0;
    }

    private static double DistanceToSegment(SketchPointM point, SketchPointM a, SketchPointM b)
    {
        double dx = b.XM - a.XM, dy = b.YM - a.YM;
        double squared = dx * dx + dy * dy;
        // A zero-length segment (squared length at most 1e-12 m², i.e. under 1 µm) would divide by
        // near zero, so the distance falls back to the single point.
        if (squared <= 1e-12) return point.DistanceTo(a);
        // t is the projection onto the segment, clamped to 0..1 so the nearest point stays between
        // the ends. E.g. a=(0,0), b=(2,0), point=(3,1): t=1.5 clamps to 1, giving distance 1.
        double t = Math.Clamp(((point.XM - a.XM) * dx + (point.YM - a.YM) * dy) / squared, 0, 1);
        return point.DistanceTo(new SketchPointM(a.XM + t * dx, a.YM + t * dy));
    }

    /// <summary>
    /// Groups line-and-arc segments into perimeters by where their ends meet. Circles are left out
    /// entirely — each is a closed contour of its own, so nothing chains with it even when its
    /// edge happens to pass through a line — and each is reported on its own parameters rather
    /// than on how the model bounded it.
    /// </summary>
    private static IEnumerable<List<int>> Contours(IReadOnlyList<RequestedSegment> segments, double toleranceM)
    {
        int[] parent = Enumerable.Range(0, segments.Count).ToArray();
        // Union-find with path compression; the assignment inside the conditional rewrites parent
        // on the way back up.
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);

        for (int i = 0; i < segments.Count; i++)
            for (int j = i + 1; j < segments.Count; j++)
            {
                if (segments[i].Shape == SegmentShape.Circle || segments[j].Shape == SegmentShape.Circle) continue;
                // Two segments join when an end of j lies within tolerance of either end of i, so
                // chains merge transitively into one outline.
                if (!segments[j].EndsNear(segments[i].Start, toleranceM) && !segments[j].EndsNear(segments[i].End, toleranceM)) continue;
                parent[Find(i)] = Find(j);
            }

        return Enumerable.Range(0, segments.Count).GroupBy(Find).Select(g => g.ToList());
    }

    private static SketchExtent RequestedExtent(RequestedSegment segment) =>
        segment.Shape == SegmentShape.Circle && segment.Circle is { } circle
            ? SketchExtent.Of(circle.Centre).Including(circle)
            : SketchExtent.Of(segment.Start).Including(segment.End);

    private static SketchExtent BuiltExtent(ContourSegmentReading reading) =>
        reading.Shape == SegmentShape.Circle && reading.Circle is { } circle
            ? SketchExtent.Of(circle.Centre).Including(circle)
            : SketchExtent.Of(reading.Start).Including(reading.End);

    /// <summary>
    /// Widening by b's two opposite corners is enough, since an axis-aligned extent is fixed by
    /// them.
    /// </summary>
    private static SketchExtent Union(SketchExtent a, SketchExtent b) =>
        a.Including(new SketchPointM(b.MinX, b.MinY)).Including(new SketchPointM(b.MaxX, b.MaxY));
}
