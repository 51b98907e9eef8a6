using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>
/// Diagnostic-neutral classification of the contour screen 16 judges against its
/// requested profile — the "does the drawn boundary close?" reading. Whether that is
/// a finding (an open WARNING EXECUTED) or a fault (ERROR FAILED) is for the caller
/// to decide; this type only computes the facts.
/// </summary>
internal readonly record struct ContourReadbackVerdict(
    bool Judged,
    bool ClosureMatches,
    bool CountMatches,
    bool Drifts)
{
    // The all-clear, exactly: the contour says what screen 16 requested, and every
    // drawn dimension is still where it was drawn.
    internal bool Matches => ClosureMatches && CountMatches && !Drifts;

    // The readback could be judged at all, and it does not say what was requested.
    internal bool Contradicts => Judged && !Matches;

    /// <summary>
    /// Judged needs a readable contour, a non-blank sketch name and at least one segment.
    /// ClosureMatches holds by default when closure could not be verified, and CountMatches uses
    /// &gt;= so extra realized segments do not count against the request.
    /// </summary>
    internal static ContourReadbackVerdict Of(
        string sketchName, ContourValidationResult validation,
        RealizedContour realized, int profileSegmentsCreated, ContourDriftReport drift) =>
        new(
            Judged: realized.Available
                    && !string.IsNullOrWhiteSpace(sketchName)
                    && realized.SegmentCount > 0,
            ClosureMatches: !realized.ClosureVerified || realized.Closed == validation.Closed,
            CountMatches: realized.SegmentCount >= profileSegmentsCreated,
            Drifts: drift.Drifts);
}

/// <summary>A drawn segment's <see cref="ISketchSegment"/> and the index into
/// <see cref="DrawnProfile"/>'s request list that produced it.</summary>
// The segment itself, as the interop returned it, and the index into the request
// list that produced it, so the corner arithmetic can be written in terms of
// requests alone.
internal readonly record struct CapturedSegment(ISketchSegment Segment, int RequestIndex);

/// <summary>
/// Tracks the geometry THIS operation drew: what it asked for (in document metres)
/// and which in-memory segments the interop handed back.
///
/// A <see cref="RequestedSegment"/> is the immutable record of what was requested,
/// while the <see cref="ISketchSegment"/> is the live interop handle. Each captured
/// segment keeps the index of the request that produced it, so a corner trim can
/// update the request list without losing track of the handle.
/// </summary>
internal sealed class DrawnProfile
{
    private readonly List<CapturedSegment> _captured = [];
    private readonly List<RequestedSegment> _requested = [];

    /// <summary>The corner-search radius, in metres. A captured segment whose nearer
    /// requested endpoint lies farther than this from the vertex is rejected before
    /// the nearest-two sort, never chosen as a "corner segment".</summary>
    private const double CornerSearchRadiusM = 0.002;

    /// <summary>The requests that make up the profile proper: those that were neither
    /// drawn as construction geometry, as read back from the captured segments, nor
    /// flagged as construction by <paramref name="entityIsConstruction"/>.</summary>
    public IReadOnlyList<RequestedSegment> ProfileRequests(
        Func<int, bool> entityIsConstruction)
    {
        // What was drawn as Construction — read from the live segments the interop
        // handed back, the one place a drawn flag is observable independent of the
        // request whose fidelity is being judged.
        HashSet<int> drawnAsConstruction = _captured
            .Where(c => SketchConstructionGeometryHelper.IsConstruction(c.Segment))
            .Select(c => c.RequestIndex)
            .ToHashSet();

        // The index in this Where overload is the position in _requested, the same numbering as
        // CapturedSegment.RequestIndex, so the set lookup lines up.
        return [.. _requested.Where(
            (requested, index) =>
                !drawnAsConstruction.Contains(index)
                    && !entityIsConstruction(requested.Entity))];
    }

    /// <summary>
    /// Read this before drawing a contour and pass it to SegmentsCapturedSince afterwards to get
    /// only that contour's segments.
    /// </summary>
    public int CapturedCount => _captured.Count;

    /// <summary>Record a just-drawn segment. <paramref name="segment"/> is null when
    /// the interop declined to hand one back — there is nothing to read closure off,
    /// so neither the segment nor its request is recorded.</summary>
    public void Capture(ISketchSegment? segment, RequestedSegment requested)
    {
        // Returning before either Add keeps every capture's RequestIndex pointing at the request
        // that produced it. A declined segment leaves no trace in either list.
        if (segment is null) { return; }

        _requested.Add(requested);
        // Count - 1 after the Add is the new request's own index, which ties the handle to its
        // request even when Request() has added uncaptured entries earlier.
        _captured.Add(new(segment, _requested.Count - 1));
    }

    /// <summary>Record a request without a captured segment.</summary>
    public void Request(RequestedSegment requested)
    {
        // A request added here has no capture, so SegmentsMeetingAt never returns it and TrimAt
        // never reaches it. ProfileRequests still includes it unless the predicate excludes it.
        _requested.Add(requested);
    }

    /// <summary>The segments drawn since position <paramref name="capturedCount"/> —
    /// the slice this contour contributed, leaving earlier contours out.</summary>
    public IReadOnlyList<ISketchSegment> SegmentsCapturedSince(int capturedCount) =>
        [.. _captured.Skip(capturedCount).Select(c => c.Segment)];

    /// <summary>
    /// The two captured segments whose requested endpoints lie nearest
    /// <paramref name="vertex"/>, nearest first, within the corner-search radius;
    /// null when fewer than two qualify. Circles never qualify.
    /// </summary>
    public (CapturedSegment, CapturedSegment)? SegmentsMeetingAt(SketchPointM vertex)
    {
        // Circles score PositiveInfinity, so the radius filter always drops them. With a 0.002 m
        // radius, segments whose nearer ends are 0.0005 m and 0.0015 m away qualify, and one at
        // 0.003 m does not.
        List<(CapturedSegment Capture, double Distance)> ranked =
            [.. _captured
                .Select(c => (c, Distance: DistanceToVertex(_requested[c.RequestIndex], vertex)))
                .Where(t => t.Distance <= CornerSearchRadiusM)
                .OrderBy(t => t.Distance)];

        // Fewer than two in range gives null, so there is no corner. Segments beyond the second
        // nearest are ignored.
        return ranked.Count >= 2 ? (ranked[0].Capture, ranked[1].Capture) : null;
    }

    public void TrimAt(SketchPointM vertex, params CapturedSegment[] corner)
    {
        foreach (CapturedSegment c in corner)
        {
            // TrimmedAt frees every endpoint within the search radius. On a segment shorter than 4
            // mm, both ends can lie within 2 mm of the vertex and both are freed.
            _requested[c.RequestIndex] = _requested[c.RequestIndex].TrimmedAt(vertex, CornerSearchRadiusM);
        }
    }

    /// <summary>
    /// The nearer of the two endpoints decides the distance, so either end of a segment can meet
    /// the corner.
    /// </summary>
    private static double DistanceToVertex(RequestedSegment segment, SketchPointM vertex) =>
        segment.Shape == SegmentShape.Circle
            ? double.PositiveInfinity
            : Math.Min(segment.Start.DistanceTo(vertex), segment.End.DistanceTo(vertex));
}

/// <summary>
/// The geometry one sketch segment ACTUALLY has, as SolidWorks reported it back —
/// what the profile readback parses into a <see cref="RealizedContour"/>: its
/// endpoints in metres, its shape and, for a circle, its centre and radius.
/// <see cref="Readable"/> is false when the segment was reached but its geometry
/// could not be read.
/// </summary>
internal readonly struct ContourSegmentReading
{
    public readonly bool Readable;
    public readonly double Sx;
    public readonly double Sy;
    public readonly double Ex;
    public readonly double Ey;
    public readonly SegmentShape Shape;
    public readonly CircleGeometry? Circle;

    private ContourSegmentReading(
        bool readable,
        double sx, double sy, double ex, double ey,
        SegmentShape shape,
        CircleGeometry? circle)
    {
        Readable = readable;
        Sx = sx;
        Sy = sy;
        Ex = ex;
        Ey = ey;
        Shape = shape;
        Circle = circle;
    }

    public static ContourSegmentReading At(
        double sx,
        double sy,
        double ex,
        double ey,
        SegmentShape shape = SegmentShape.Other,
        CircleGeometry? circle = null) =>
        new(true, sx, sy, ex, ey, shape, circle);

    /// <summary>
    /// The zero coordinates here carry no meaning. Readable = false makes From skip this reading
    /// and count it as unreadable.
    /// </summary>
    public static ContourSegmentReading Unreadable => new(false, 0, 0, 0, 0, SegmentShape.Other, null);
    public SketchPointM Start => new(Sx, Sy);

    public SketchPointM End => new(Ex, Ey);
}

/// <summary>
/// The contour THE READBACK says is on the sheet — assembled from the finished sketch
/// through SolidWorks' own segment interfaces, not from the arithmetic that placed it.
/// </summary>
internal readonly struct RealizedContour
{
    public readonly bool Available;
    public readonly int SegmentCount;
    public readonly int UnreadableSegmentCount;
    public readonly bool Closed;
    public readonly double GapMm;
    public readonly double GapXmm;
    public readonly double GapYmm;

    private RealizedContour(
        bool available,
        int segmentCount,
        int unreadableSegmentCount,
        bool closed,
        double gapMm,
        double gapXmm,
        double gapYmm)
    {
        Available = available;
        SegmentCount = segmentCount;
        UnreadableSegmentCount = unreadableSegmentCount;
        Closed = closed;
        GapMm = gapMm;
        GapXmm = gapXmm;
        GapYmm = gapYmm;
    }

    /// <summary>False when nothing was readable, OR at least one segment could not be
    /// read — either way the closure reading is not whole.</summary>
    public bool ClosureVerified => Available && UnreadableSegmentCount == 0;
    /// <summary>
    /// This is only a contradiction when every segment was read. A partial reading that looks open
    /// is not trusted as open.
    /// </summary>
    public bool ContradictsClosedProfile => ClosureVerified && !Closed;
    /// <summary>
    /// A gap is only reported for an open contour with a positive width. Unavailable readings never
    /// report one.
    /// </summary>
    public bool HasMeasuredGap => Available && !Closed && GapMm > 0d;

    public static RealizedContour Unavailable => new(false, 0, 0, false, 0, 0, 0);

    /// <summary>
    /// Assemble whatever endpoints the readback COULD obtain. UnreadableSegmentCount counts
    /// segments that were reached but whose endpoints SolidWorks would not report. A segment
    /// whose two endpoints coincide (a full circle) closes on its own; every other endpoint
    /// needs a partner within 0.1 mm, and the widest unpartnered distance is the gap,
    /// reported in millimetres with its position relative to <paramref name="anchor"/>.
    /// </summary>
    public static RealizedContour From(
        IReadOnlyList<ContourSegmentReading> segments,
        SketchPointM anchor)
    {
        if (segments.Count == 0)
        {
            return Unavailable;
        }

        List<(double X, double Y)> endpoints = [];
        int unreadable = 0;
        int zeroHeightLineCount = 0;

        foreach (var segment in segments)
        {
            if (!segment.Readable)
            {
                unreadable++;
                continue;
            }

            const double zeroHeightThresholdM = 0.0001; // 0.1mm

            // A segment whose two ends lie within 0.1 mm of each other, such as a full circle read
            // back with start equal to end, closes on its own. It adds no endpoints, so it can
            // never register as open.
            if (Dist2D(segment.Sx, segment.Sy, segment.Ex, segment.Ey) <= zeroHeightThresholdM)
            {
                zeroHeightLineCount++;
                continue;
            }

            endpoints.Add((segment.Sx, segment.Sy));
            endpoints.Add((segment.Ex, segment.Ey));
        }

        if (endpoints.Count == 0)
        {
            // Only reached when every segment was unreadable or zero-length. The result counts as
            // closed if at least one self-closing segment was seen. If every segment was
            // unreadable, it is not closed but reports a zero gap, so HasMeasuredGap stays false.
            return new(available: true, segments.Count, unreadable,
                closed: zeroHeightLineCount > 0, 0, 0, 0);
        }

        // Per-endpoint gap → the largest nearest-neighbour distance to any OTHER endpoint.
        bool open = false;
        double worstGap = 0.0;
        double worstX = 0;
        double worstY = 0;

        for (int i = 0; i < endpoints.Count; i++)
        {
            // Each endpoint is compared with every other endpoint, including the opposite end of
            // its own segment. A lone 10 mm line therefore reports a 10 mm gap.
            double nearest = double.MaxValue;
            for (int j = 0; j < endpoints.Count; j++)
            {
                if (i == j) continue;
                double d = Dist2D(endpoints[i].X, endpoints[i].Y, endpoints[j].X, endpoints[j].Y);
                if (d < nearest) nearest = d;
            }

            const double threshold = 0.0001; // 0.1mm in metres
            // For example, lines (0,0)-(10,0) mm and (10,0)-(10,5) mm leave (0,0) with its nearest
            // neighbour 10 mm away and (10,5) with 5 mm. The gap is 10 mm at (0,0), not the 11.18
            // mm straight opening between the two loose ends.
            if (nearest > threshold)
            {
                // nearest > threshold means i is unpaired — an endpoint with NO partner within 0.1mm.
                open = true;
                // The strict comparison keeps the first endpoint found when two gaps are equal.
                if (nearest > worstGap)
                {
                    worstGap = nearest;
                    worstX = endpoints[i].X;
                    worstY = endpoints[i].Y;
                }
            }
        }

        bool closed = !open;

        return new(
            true,
            segments.Count,
            unreadable,
            closed,
            closed ? 0 : UnitConvert.MetersToMm(worstGap),
            UnitConvert.MetersToMm(worstX - anchor.XM),
            UnitConvert.MetersToMm(worstY - anchor.YM));
    }

    private static double Dist2D(double ax, double ay, double bx, double by) =>
        Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
}

/// <summary>A circle's readable shape — its centre and radius, both in metres.</summary>
internal readonly record struct CircleGeometry(
    SketchPointM Centre,
    double RadiusM);

/// <summary>
/// One boundary segment this operation asked SolidWorks to draw, immutable: the entity
/// identity that later passes key on, the endpoints in <b>document metres</b>, and — for
/// an arc or a circle — the centre and radius. A full circle's start and end are the same
/// point on its rim.
///
/// <para><see cref="StartIsFree"/> and <see cref="EndIsFree"/> turn true once a trim has
/// moved that endpoint off its drawn position, so the constrainer knows to dimension it
/// by coordinates instead of pinning it again.</para>
/// </summary>
internal readonly record struct RequestedSegment(
    int Entity,
    SegmentShape Shape,
    SketchPointM Start,
    SketchPointM End,
    CircleGeometry? Circle = null,
    bool StartIsFree = false,
    bool EndIsFree = false)
{
    public static RequestedSegment Line(
        int entity, double sx, double sy, double ex, double ey) =>
        new(entity, SegmentShape.Line, new SketchPointM(sx, sy), new SketchPointM(ex, ey));

    public static RequestedSegment Arc(
        int entity, double sx, double sy, double ex, double ey, CircleGeometry? circle) =>
        new(entity, SegmentShape.Arc, new SketchPointM(sx, sy), new SketchPointM(ex, ey),
            circle);

    /// <summary>
    /// Start and end are the same rim point (cx + r, cy). When read back, this zero-length span is
    /// what makes RealizedContour.From treat the circle as self-closing.
    /// </summary>
    public static RequestedSegment FullCircle(
        int entity, double cx, double cy, double radiusM) =>
        new(entity, SegmentShape.Circle,
            new SketchPointM(cx + radiusM, cy),
            new SketchPointM(cx + radiusM, cy),
            new CircleGeometry(new SketchPointM(cx, cy), radiusM));

    /// <summary>
    /// Whether either endpoint lies within <paramref name="toleranceM"/> of
    /// <paramref name="vertex"/>. Never true for a circle, which has no corner to trim.
    /// </summary>
    public bool EndsNear(SketchPointM vertex, double toleranceM) =>
        Shape != SegmentShape.Circle
        && (Start.DistanceTo(vertex) <= toleranceM || End.DistanceTo(vertex) <= toleranceM);

    /// <summary>
    /// Records that an endpoint within <paramref name="toleranceM"/> of the vertex has moved,
    /// so the constrainer dimensions that end by its coordinates rather than pinning it to a
    /// place the trim just abandoned.
    /// </summary>
    public RequestedSegment TrimmedAt(SketchPointM vertex, double toleranceM) =>
        this with
        {
            StartIsFree = StartIsFree || Start.DistanceTo(vertex) <= toleranceM,
            EndIsFree = EndIsFree || End.DistanceTo(vertex) <= toleranceM,
        };
}
