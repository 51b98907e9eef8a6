using Vellafen.FeatureEngine.Evidence;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// How solid bodies relate in one multibody part.
///
/// A part can hold several bodies and still save to a single .sldprt.
/// Whether those bodies are *connected* is pure geometry and decides
/// manufacturability: an island (a body that shares no material with the rest)
/// is printed as a separate object — and then the part is not a part.
///
/// Bounding boxes first: two bodies that actually share material have boxes that
/// overlap along every axis. Two boxes can also overlap while the bodies do not
/// touch, so box-overlapping pairs are handed to an optional
/// <see cref="IBodyContactProbe"/> for the exact answer. Where bodies sit, not
/// just whether they touch, is <see cref="BodyPlacementReport"/>.
/// </summary>
public static class BodyConnectivity
{
    /// <summary>
    /// Two solids that meet must share volume, so any genuine gap in a
    /// manufactured part is far larger; this absorbs driver rounding.
    /// </summary>
    public const double ContactToleranceMm = 0.05;

    /// <summary>
    /// Hole-vs-shaft running clearance for a printed pin joint. A gap up to the
    /// LARGER OF THIS AND <see cref="RunningClearanceShareOfTheSmallerBody"/> of
    /// the SMALLER body's thinnest span is a CLEARANCE: the two parts are built
    /// to slide past each other.
    /// </summary>
    public const double JointClearanceMm = 2.0;

    /// <summary>
    /// The running-parts ceiling as a share of the smaller body's thinnest span.
    /// </summary>
    public const double RunningClearanceShareOfTheSmallerBody = 0.02;

    private const int MaxReportedGaps = 6;

    /// <summary>
    /// The box-overlapping PAIRS handed to the exact probe, per part
    /// (nearest-first). Pairs past the cap are left unjoined and counted as
    /// unprobed, so the report says part of the picture was unprobed.
    /// </summary>
    private const int MaxContactProbes = 400;

    /// <summary>A touch-versus-interference BOOLEAN budget per part, not per probe.</summary>
    /// <remarks>
    /// Exact CONTACT is one geometric query and always runs for a probed pair,
    /// bounded at <see cref="MaxContactProbes"/>. Telling a touch from an
    /// interference costs a body boolean, so only pairs whose boxes overlap
    /// deeper than the tolerance ask for it, and at most this many.</remarks>
    private const int MaxInterferenceBooleans = 40;

    /// <summary>
    /// The running-parts ceiling for two bodies: the larger of the absolute floor
    /// and the share of the smaller one's thinnest span.
    /// </summary>
    public static double RunningClearanceCeilingMm(
        IReadOnlyList<double> boxA, IReadOnlyList<double> boxB)
    {
        // Example: spans of 300 mm and 50 mm give max(2, 0.02 × 50) = 2 mm. A smaller body of 200
        // mm would raise the ceiling to 4 mm.
        var smallerThickness = Math.Min(ThinnestSpanMm(boxA), ThinnestSpanMm(boxB));
        return Math.Max(JointClearanceMm, RunningClearanceShareOfTheSmallerBody * smallerThickness);
    }

    /// <summary>
    /// The smallest of the three axis extents, max minus min.
    /// </summary>
    private static double ThinnestSpanMm(IReadOnlyList<double> box) =>
        Enumerable.Range(0, 3).Select(axis => box[axis + 3] - box[axis]).Min();

    /// <summary>
    /// Bounding-box only — kept for callers that have no live shapes in hand.
    /// The evidence stays BoundingBoxOnly; GeometryConfirmed is never reached
    /// from here.
    /// </summary>
    public static BodyConnectivityReport Analyze(
        IReadOnlyList<BodyExtent> bodies, double toleranceMm = ContactToleranceMm)
        => Analyze(bodies, null, toleranceMm);

    public static BodyConnectivityReport Analyze(
        IReadOnlyList<BodyExtent> bodies, IBodyContactProbe? probe,
        double toleranceMm = ContactToleranceMm)
    {
        // Boxes are read as [minX, minY, minZ, maxX, maxY, maxZ] in mm. Bodies with fewer than six
        // values are dropped, so indices below refer to measured, not to the input list.
        var measured = (bodies ?? Array.Empty<BodyExtent>())
            .Where(b => b.BoxMm is { Length: >= 6 }).ToList();
        // The probe's shapes follow the input list, so each measured body keeps its input index.
        var inputIndex = Enumerable.Range(0, bodies?.Count ?? 0)
            .Where(k => bodies![k].BoxMm is { Length: >= 6 }).ToList();
        if (measured.Count == 0)
        {
            // With no measured bodies there are zero islands, and the evidence still reflects
            // whether a probe was supplied.
            return new BodyConnectivityReport(
                0, Array.Empty<BodyIsland>(), Array.Empty<BodyGap>(),
                Array.Empty<BodyBoxOverlap>(), EvidenceFor(probe));
        }
        // Union-find over indices into measured: each body starts as its own root, and bodies
        // joined by contact end up sharing one root, which becomes an island.
        var parent = Enumerable.Range(0, measured.Count).ToArray();
        var separation = new List<BodyGap>();       // disjoint pairs, with their gap
        var boxOverlap = new List<BodyBoxOverlap>(); // overlapping pairs, with depth
        // Box-overlapping pairs are joined but PROBED, so collect rather than
        // settle.
        var overlapping = new List<(int A, int B, double GapMm)>();
        for (var i = 0; i < measured.Count; i++)
        {
            for (var j = i + 1; j < measured.Count; j++)
            {
                // SeparationMm is the worst axis gap, so a pair beyond tolerance on even one axis
                // cannot share material and never reaches the probe. Example: boxes 0–10 and 12–20
                // on x give 2 mm, a gap regardless of the other axes.
                var gap = SeparationMm(measured[i].BoxMm!, measured[j].BoxMm!);
                if (gap > toleranceMm)
                    separation.Add(new BodyGap(Name(measured[i], i), Name(measured[j], j),
                        Math.Round(gap, 3),
                        RunningClearanceCeilingMm(measured[i].BoxMm!, measured[j].BoxMm!)));
                else
                    overlapping.Add((i, j, gap));
            }
        }
        // CLOSEST FIRST: the neighbour that shares material is the one with the
        // least box gap, so nearest-first spends the probe budget where it
        // answers the islands.
        overlapping.Sort((a, b) => a.GapMm.CompareTo(b.GapMm));
        var interferenceBooleans = probe == null ? 0 : MaxInterferenceBooleans;
        var probesLeft = probe == null ? 0 : MaxContactProbes;
        var pairsSkipped = 0;
        foreach (var (i, j, gap) in overlapping)
        {
            // Settled bodies need no pair query — connectivity is decided.
            var needed = probe == null || Find(parent, i) != Find(parent, j) || gap < -toleranceMm;
            var contact = BodyContact.Unknown;
            if (needed)
            {
                // With no probe, contact stays Unknown and the pair is joined on box evidence
                // alone.
                if (probe == null) { }
                else if (probesLeft <= 0) { pairsSkipped++; continue; }
                else
                {
                    probesLeft--;
                    // Telling a touch from an interference needs a boolean, so
                    // it is asked only where the boxes overlap in depth.
                    var wantCore = gap < -toleranceMm && interferenceBooleans > 0;
                    if (wantCore) interferenceBooleans--;
                    contact = probe.Classify(inputIndex[i], inputIndex[j], wantCore);
                    // Skipped pairs, whether past the cap or inconclusive, are never joined, so
                    // bodies may be reported as separate islands. The pairsSkipped count marks the
                    // verdict as partial.
                    if (contact == BodyContact.Unknown) { pairsSkipped++; continue; }
                }
                // The boxes overlap or touch within tolerance but the shapes share no material, so
                // the pair is not joined.
                if (contact == BodyContact.Apart) continue; // near-miss touching box
                Union(parent, i, j);
            }
            // Without a probe, depth overlap counts as interference on box evidence. A probed
            // touch is not reported, even when the boxes overlap deeply.
            if (contact == BodyContact.Interpenetrating
                || (contact == BodyContact.Unknown && gap < -toleranceMm))
                boxOverlap.Add(new BodyBoxOverlap(Name(measured[i], i), Name(measured[j], j),
                    Math.Round(-gap, 3)));
        }
        var clusters = new Dictionary<int, List<string>>();
        for (var i = 0; i < measured.Count; i++)
        {
            var root = Find(parent, i);
            if (!clusters.TryGetValue(root, out var members))
                clusters[root] = members = new List<string>();
            members.Add(Name(measured[i], i));
        }
        var islands = clusters.Values.OrderByDescending(m => m.Count)
            .Select(m => new BodyIsland(m)).ToList();
        // Gaps matter only when there is more than one island. When everything is connected,
        // disjoint pairs are still bridged through other bodies and are not reported.
        var gaps = (islands.Count > 1
            ? separation.OrderByDescending(g => g.GapMm).Take(MaxReportedGaps).ToList()
            : new List<BodyGap>());
        var overlaps = boxOverlap.OrderByDescending(o => o.OverlapMm).Take(MaxReportedGaps).ToList();
        return new BodyConnectivityReport(measured.Count, islands, gaps, overlaps,
            EvidenceFor(probe, pairsSkipped));
    }

    /// <summary>
    /// The part's verdict. Contact is geometric only when the probe classified
    /// every reachable pair — a capped or inconclusive probing pass makes it
    /// partial. No probe at all = no second source.
    /// </summary>
    private static BodyContactEvidence EvidenceFor(IBodyContactProbe? probe, int unprobedPairs = 0)
        => probe == null ? BodyContactEvidence.BoundingBoxOnly
        : unprobedPairs > 0 ? BodyContactEvidence.GeometryPartial
        : BodyContactEvidence.GeometryConfirmed;

    /// <summary>
    /// The largest of the two boxes' edge-to-edge distances over the three axes;
    /// negative when all three axes overlap.
    /// </summary>
    public static double SeparationMm(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        var worst = double.NegativeInfinity;
        for (var axis = 0; axis < 3; axis++)
        {
            // Positive when the boxes are apart on this axis and negative by the overlap depth
            // when they overlap. Example: a = 0–10 and b = 8–20 give max(0−20, 8−10) = −2.
            var gap = Math.Max(a[axis] - b[axis + 3], b[axis] - a[axis + 3]);
            if (gap > worst)
                worst = gap;
        }
        return worst;
    }

    /// <summary>
    /// Unnamed bodies get a 1-based name from their position in measured.
    /// </summary>
    private static string Name(BodyExtent body, int index) =>
        string.IsNullOrWhiteSpace(body.Name) ? $"Body{index + 1}" : body.Name;

    private static int Find(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            // Each visited node is pointed at its grandparent, which keeps trees shallow across
            // repeated Finds.
            parent[i] = parent[parent[i]]; // path halving
            i = parent[i];
        }
        return i;
    }

    private static void Union(int[] parent, int a, int b)
    {
        var ra = Find(parent, a);
        var rb = Find(parent, b);
        // The root of b is hung under the root of a. Equal roots mean the two bodies are already
        // connected.
        if (ra != rb) parent[rb] = ra;
    }
}

/// <summary>
/// Live answer to "do these two bodies share any material", over the bodies of
/// one SolidWorks part.
/// </summary>
public sealed class SolidWorksBodyContactProbe : IBodyContactProbe
{
    // swBodyOperationType_e.SWBODYINTERSECT
    private const int IntersectOperation = 15901;

    private readonly IBody2?[] _bodies;

    public SolidWorksBodyContactProbe(IBody2?[] bodiesByExtentIndex)
    {
        _bodies = bodiesByExtentIndex;
    }

    /// <summary>
    /// Probes over a part document's solid bodies. Null for anything but a part
    /// document.
    /// </summary>
    public static SolidWorksBodyContactProbe? For(
        IModelDoc2? doc, IReadOnlyList<BodyExtent> extents)
    {
        if (doc is not IPartDoc part)
            return null;
        // Hidden bodies are left out by the false argument, so an extent's Index must have been
        // recorded against the same filtered list.
        return For(part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[], extents);
    }

    /// <summary>
    /// Probes over a live <c>GetBodies2</c> array. The array's order is
    /// SolidWorks' own; each extent's recorded <see cref="BodyExtent.Index"/>
    /// maps it back to its shape.
    /// </summary>
    public static SolidWorksBodyContactProbe? For(object?[]? bodies, IReadOnlyList<BodyExtent> extents)
    {
        if (bodies == null)
            return null;
        // shapes is indexed like extents, so Classify's indices match the ones Analyze uses. An
        // out-of-range Index leaves null, which Classify reports as Unknown.
        var shapes = new IBody2?[extents.Count];
        for (var i = 0; i < extents.Count; i++)
        {
            var index = extents[i].Index;
            if (index >= 0 && index < bodies.Length)
                shapes[i] = bodies[index] as IBody2;
        }
        return new SolidWorksBodyContactProbe(shapes);
    }

    public BodyContact Classify(int indexA, int indexB, bool distinguishInterference)
    {
        var a = At(indexA);
        var b = At(indexB);
        if (a == null || b == null)
            return BodyContact.Unknown;
        int edges;
        try
        {
            // Any intersection edge means the bodies meet. Zero edges is read as Apart unless the
            // volume check finds one body inside the other. A throw is inconclusive rather than apart.
            edges = a.IGetIntersectionEdgeCount((Body2)b);
        }
        catch
        {
            return BodyContact.Unknown;
        }
        if (edges <= 0 && !distinguishInterference)
            return BodyContact.Apart;
        if (!distinguishInterference)
            return BodyContact.Touching;
        // Operations2 modifies the body it is applied to, so intersection
        // VOLUME is checked on copies: a touch shares faces but no volume,
        // an interference shares a solid region. A failed boolean is read as
        // a touch when edges were found, and as inconclusive otherwise.
        var failed = edges > 0 ? BodyContact.Touching : BodyContact.Unknown;
        try
        {
            if (a.Copy() is not IBody2 aCopy || b.Copy() is not IBody2 bCopy)
                return failed;
            var vis = aCopy.Operations2(IntersectOperation, bCopy, out var opStatus);
            if (opStatus != 0)
                return failed;
            // Any resulting body means the two solids share volume.
            return vis is object?[] bodies && bodies.Length > 0
                ? BodyContact.Interpenetrating
                : edges > 0 ? BodyContact.Touching : BodyContact.Apart;
        }
        catch
        {
            return failed;
        }
    }

    private IBody2? At(int index) =>
        index < 0 || index >= _bodies.Length ? null : _bodies[index];
}
