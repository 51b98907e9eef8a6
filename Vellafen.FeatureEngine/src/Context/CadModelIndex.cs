using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The model-discovery index: an analysis of the opened model's topology
/// graph (faces, edges, adjacency, PIDs) so agents orient by information
/// instead of enumerating faces. COM-free — built from face / edge records and
/// adjacency pairs read elsewhere, then indexed here.
/// Faces and edges without a PID get no index or adjacency entry.
/// </summary>
public sealed class CadModelIndex
{
    /// <summary>One weld/intersection between two faces (a shared model edge).</summary>
    public readonly record struct FaceAdjacency(string? EdgePid, string? FaceAPid, string? FaceBPid);

    /// <summary>A face with its composite importance score and WHY breakdown.</summary>
    public readonly record struct RankedFace(FaceTopologyInfo Face, double Score, string Why);

    // Lookup maps built once in Build; Faces/Edges keep the enumeration order.
    private readonly Dictionary<string, FaceTopologyInfo> _faces;
    private readonly Dictionary<string, EdgeTopologyInfo> _edges;
    private readonly Dictionary<string, HashSet<string>> _faceNeighbours; // face -> neighbour face PIDs
    private readonly Dictionary<string, HashSet<string>> _faceEdges;      // face -> its edge PIDs
    private readonly Dictionary<string, (string FaceA, string FaceB)> _edgeFaces;

    /// <summary>All faces in enumeration order.</summary>
    public IReadOnlyList<FaceTopologyInfo> Faces { get; private set; } = Array.Empty<FaceTopologyInfo>();

    /// <summary>All edges in enumeration order.</summary>
    public IReadOnlyList<EdgeTopologyInfo> Edges { get; private set; } = Array.Empty<EdgeTopologyInfo>();

    /// <summary>The parsed feature records this index ranks (see <see cref="FromFeatures"/>).</summary>
    public IReadOnlyList<FeatureEntry> FeatureEntries { get; private set; } = Array.Empty<FeatureEntry>();

    private CadModelIndex(
        Dictionary<string, FaceTopologyInfo> faces,
        Dictionary<string, EdgeTopologyInfo> edges,
        Dictionary<string, HashSet<string>> faceNeighbours,
        Dictionary<string, HashSet<string>> faceEdges,
        Dictionary<string, (string FaceA, string FaceB)> edgeFaces)
    {
        _faces = faces;
        _edges = edges;
        _faceNeighbours = faceNeighbours;
        _faceEdges = faceEdges;
        _edgeFaces = edgeFaces;
    }

    /// <summary>
    /// Build the index from raw topology: the faces, the edges and the
    /// adjacency pairs. Duplicate PIDs keep their first occurrence.
    /// FaceAPid is the edge's first face as given by the adjacency pair.
    /// </summary>
    public static CadModelIndex Build(
        IReadOnlyList<FaceTopologyInfo> faces,
        IReadOnlyList<EdgeTopologyInfo> edges,
        IReadOnlyList<FaceAdjacency> adjacency)
    {
        ArgumentNullException.ThrowIfNull(faces);
        ArgumentNullException.ThrowIfNull(edges);
        ArgumentNullException.ThrowIfNull(adjacency);

        var faceMap = new Dictionary<string, FaceTopologyInfo>(StringComparer.Ordinal);
        foreach (var f in faces)
        {
            if (!string.IsNullOrEmpty(f.Pid))
            {
                // TryAdd keeps the first record for a repeated PID; later duplicates still stay in
                // Faces, so Faces.Count can exceed the indexed count.
                faceMap.TryAdd(f.Pid, f);
            }
        }

        var edgeMap = new Dictionary<string, EdgeTopologyInfo>(StringComparer.Ordinal);
        foreach (var e in edges)
        {
            if (!string.IsNullOrEmpty(e.Pid))
            {
                edgeMap.TryAdd(e.Pid, e);
            }
        }

        var neighbours = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var faceEdges = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        HashSet<string> NbrSet(string p) => neighbours.TryGetValue(p, out var s) ? s : neighbours[p] = new HashSet<string>(StringComparer.Ordinal);
        HashSet<string> EdgeSet(string p) => faceEdges.TryGetValue(p, out var s) ? s : faceEdges[p] = new HashSet<string>(StringComparer.Ordinal);

        // Edge -> face pair comes from the adjacency pairs; a face the index
        // does not know is recorded as an empty PID.
        var edgeFaces =
            new Dictionary<string, (string FaceA, string FaceB)>(StringComparer.Ordinal);
        foreach (var adj in adjacency)
        {
            // The null-forgiving operators below rely on these checks; a face PID absent from
            // faceMap is treated the same as an empty one.
            bool aKnown = !string.IsNullOrEmpty(adj.FaceAPid) && faceMap.ContainsKey(adj.FaceAPid!);
            bool bKnown = !string.IsNullOrEmpty(adj.FaceBPid) && faceMap.ContainsKey(adj.FaceBPid!);

            if (!string.IsNullOrEmpty(adj.EdgePid))
            {
                // Each later pair with the same edge PID overwrites the earlier one, so the last
                // adjacency pair for an edge wins. An unknown face is kept as "" so FacesOfEdge
                // and ProjectGraphOntoTopology can tell a missing side apart from a real PID.
                edgeFaces[adj.EdgePid!] = (aKnown ? adj.FaceAPid! : "", bKnown ? adj.FaceBPid! : "");
            }

            // Edge membership is recorded even for self-adjacency, so a seam edge still bounds its
            // face although it adds no neighbour.
            if (aKnown && !string.IsNullOrEmpty(adj.EdgePid)) EdgeSet(adj.FaceAPid!).Add(adj.EdgePid!);
            if (bKnown && !string.IsNullOrEmpty(adj.EdgePid)) EdgeSet(adj.FaceBPid!).Add(adj.EdgePid!);

            // Self-adjacency (one face meeting itself) is not a weld.
            if (aKnown && bKnown && !string.Equals(adj.FaceAPid, adj.FaceBPid, StringComparison.Ordinal))
            {
                NbrSet(adj.FaceAPid!).Add(adj.FaceBPid!);
                NbrSet(adj.FaceBPid!).Add(adj.FaceAPid!);
            }
        }

        // Faces and Edges keep the caller's lists unchanged, including records skipped for a
        // missing or duplicate PID; the lookup maps only cover the kept ones.
        return new CadModelIndex(faceMap, edgeMap, neighbours, faceEdges, edgeFaces)
        {
            Faces = faces,
            Edges = edges,
        };
    }

    /// <summary>Faces the given face shares an edge with — the weld adjacency graph.</summary>
    public IReadOnlyList<string> NeighboursOf(string facePid)
        => _faceNeighbours.TryGetValue(facePid, out var s) ? s.ToList() : Array.Empty<string>();

    /// <summary>The edge PIDs bounding a face.</summary>
    public IReadOnlyList<string> EdgesOf(string facePid)
        => _faceEdges.TryGetValue(facePid, out var s) ? s.ToList() : Array.Empty<string>();

    /// <summary>FaceA/FaceB PIDs of one edge; empty strings when unknown.</summary>
    public (string FaceA, string FaceB) FacesOfEdge(string edgePid)
        => _edgeFaces.TryGetValue(edgePid, out var pair) ? pair : ("", "");

    /// <summary>
    /// Write the topology graph back onto the records: each face's EdgePids
    /// becomes its ordinally sorted edge PID set (null when it has none) and
    /// each edge's FaceAPid/FaceBPid mirrors the edge/face join (null when empty).
    /// </summary>
    public void ProjectGraphOntoTopology()
    {
        foreach (var f in _faces.Values)
        {
            // EdgesOf returns a copy, so sorting here leaves the stored set untouched. The ordinal
            // sort gives a stable order because HashSet enumeration order is unspecified.
            var ids = EdgesOf(f.Pid);
            f.EdgePids = ids.Count > 0
                ? ids.OrderBy(p => p, StringComparer.Ordinal).ToArray()
                : null;
        }

        foreach (var e in _edges.Values)
        {
            var (fa, fb) = FacesOfEdge(e.Pid);
            // An empty side becomes null, so records never carry the "" placeholder.
            e.FaceAPid = fa.Length > 0 ? fa : null;
            e.FaceBPid = fb.Length > 0 ? fb : null;
        }
    }

    /// <summary>Weld-adjacency degree: how many distinct faces share an edge with this face.</summary>
    public int DegreeOf(string facePid)
        => _faceNeighbours.TryGetValue(facePid, out var s) ? s.Count : 0;

    /// <summary>The face record by PID, or null.</summary>
    public FaceTopologyInfo? Face(string facePid)
        => _faces.TryGetValue(facePid, out var f) ? f : null;

    /// <summary>
    /// Faces of the given surface type, matched case-insensitively and
    /// ordered by area descending.
    /// </summary>
    public IReadOnlyList<FaceTopologyInfo> FacesByType(string type)
        => _faces.Values
            .Where(f => string.Equals(f.Type, type, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.AreaMm2)
            .ToList();

    /// <summary>
    /// Largest face, optionally constrained by surface type.
    /// Null when nothing matches.
    /// </summary>
    public FaceTopologyInfo? LargestFace(string? type = null)
        => (type is null
                ? _faces.Values
                : _faces.Values.Where(f => string.Equals(f.Type, type, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(f => f.AreaMm2).FirstOrDefault();

    /// <summary>
    /// Faces whose normal lies within <paramref name="toleranceDeg"/>
    /// degrees of <paramref name="direction"/>, ordered by area descending.
    /// Direction is normalized internally; an unusable (zero/NaN)
    /// direction yields no faces.
    /// </summary>
    public IReadOnlyList<FaceTopologyInfo> FacesByNormalDirection(double[] direction, double toleranceDeg)
    {
        double[]? dir = Normalize(direction);
        if (dir is null) return Array.Empty<FaceTopologyInfo>();
        // The test is dot ≥ cos(tolerance). For example, 45° gives about 0.707, so a normal tilted
        // up to 45° from the direction passes. Both vectors must be unit length for this
        // comparison to hold.
        double cosTol = Math.Cos(toleranceDeg * Math.PI / 180.0);
        return _faces.Values
            .Select(f => new { Face = f, Unit = Normalize(f.Normal) })
            .Where(x => x.Unit is not null && SurfaceClassificationReader.Dot3(x.Unit, dir) >= cosTol)
            .Select(x => x.Face)
            .OrderByDescending(f => f.AreaMm2)
            .ToList();
    }

    /// <summary>
    /// The receiving top face: an up-facing face, largest area first
    /// with ties broken by higher centre Y. Null when nothing is up-facing.
    /// </summary>
    public FaceTopologyInfo? TopFace()
        => FacesByNormalDirection(UpAxisModel, UpFacingConeDeg)
            .OrderByDescending(f => f.AreaMm2)
            .ThenByDescending(f => f.BoxCenterMm is { Length: > 1 } c ? c[1] : 0.0)
            .FirstOrDefault();

    /// <summary>Cylinders with a usable radius, largest radius first.</summary>
    public IReadOnlyList<FaceTopologyInfo> CylindricalFaces()
        => _faces.Values
            .Where(f => string.Equals(f.Type, "cylinder", StringComparison.OrdinalIgnoreCase)
                        && f.RadiusMm is > 0)
            .OrderByDescending(f => f.RadiusMm)
            .ToList();

    /// <summary>
    /// The top <paramref name="count"/> faces by importance, each with the WHY
    /// that produced the score. Score: normalized area (0.55) + normalized
    /// adjacency degree (0.30) + type weight (0.15), descending.
    /// </summary>
    public IReadOnlyList<RankedFace> RankFaces(int count)
    {
        if (_faces.Count == 0 || count <= 0) return Array.Empty<RankedFace>();

        double maxArea = _faces.Values.Max(f => f.AreaMm2 ?? 0.0);
        // Math.Max(1, ...) keeps the degree term finite when no face has a neighbour; every degree
        // is then 0, so dN is 0 for all faces instead of NaN.
        int maxDeg = Math.Max(1, _faces.Values.Max(f => DegreeOf(f.Pid)));
        // With no positive area the divisor becomes 1, so aN equals the raw area (0 or less) and
        // the score rests on degree and type alone.
        if (maxArea <= 0.0) maxArea = 1.0; // no values yet → area term awards none; rank on degree/type

        return _faces.Values
            .Select(f =>
            {
                int degree = DegreeOf(f.Pid);
                // Example: areas 500 and 2000 mm² give aN 0.25 and 1.00; a face with no area value
                // gets 0.
                double aN = (f.AreaMm2 ?? 0.0) / maxArea;
                double dN = (double)degree / maxDeg;
                double typeN = TypeWeight(f);
                double score = ScoreAreaWeight * aN + ScoreDegreeWeight * dN + ScoreTypeWeight * typeN;
                string why = $"area {aN:0.00}, degree {degree}, type {f.Type}";
                return new RankedFace(f, score, why);
            })
            .OrderByDescending(r => r.Score)
            .Take(count)
            .ToList();
    }

    // Type term: planes 1.0, cylinders 0.9, cones 0.5, torii (fillets/rounds) 0.2,
    // anything else 0.4.
    private static double TypeWeight(FaceTopologyInfo f) => f.Type.ToLowerInvariant() switch
    {
        "plane" => 1.0,
        "cylinder" => 0.9,
        "cone" => 0.5,
        "torus" => 0.2,
        _ => 0.4,
    };

    /// <summary>
    /// Structural / evidence tags for one face:
    /// mounting-face-candidate:{top,bottom,side} for large planes,
    /// hole-or-bore / shaft-boss-or-bearing-seat for cylinders,
    /// fillet for torus faces, countersink-or-taper for cones.
    /// Unknown PID → empty.
    /// </summary>
    public IReadOnlyList<string> TagsOf(string facePid)
    {
        if (!_faces.TryGetValue(facePid, out var f)) return Array.Empty<string>();

        var tags = new List<string>();
        // The large-plane threshold is relative to the largest face in the whole index, not per
        // body. With a 1000 mm² maximum, a plane needs at least 500 mm².
        double maxArea = _faces.Count > 0 ? _faces.Values.Max(x => x.AreaMm2 ?? 0.0) : 0.0;

        if (string.Equals(f.Type, "plane", StringComparison.OrdinalIgnoreCase)
            && maxArea > 0.0 && f.AreaMm2 >= LargePlaneAreaFrac * maxArea)
        {
            if (f.Normal is { Length: >= 3 })
            {
                // Only the Y component is tested, because Y is model-up; the normal is assumed to
                // be unit length. For example, ny 0.8 gives top and ny -0.8 gives bottom, and
                // anything in between is side.
                double ny = f.Normal[1];
                if (ny >= VerticalNormalDotMin) tags.Add("mounting-face-candidate:top");
                else if (ny <= -VerticalNormalDotMin) tags.Add("mounting-face-candidate:bottom");
                else tags.Add("mounting-face-candidate:side");
            }
        }

        if (string.Equals(f.Type, "cylinder", StringComparison.OrdinalIgnoreCase) && f.RadiusMm is > 0)
            tags.Add(f.RadiusMm <= _holeOptions.FaceTagBoreRadiusCutoffMm ? "hole-or-bore" : "shaft-boss-or-bearing-seat");

        if (string.Equals(f.Type, "torus", StringComparison.OrdinalIgnoreCase)) tags.Add("fillet");

        if (string.Equals(f.Type, "cone", StringComparison.OrdinalIgnoreCase)) tags.Add("countersink-or-taper");

        return tags;
    }

    // Index of the vertical (Y) component in a 3-vector.
    private const int VerticalComponent = 1;
    // Face-ranking weights (area-dominant; type is a tie-breaker).
    private const double ScoreAreaWeight = 0.55;
    private const double ScoreDegreeWeight = 0.30;
    private const double ScoreTypeWeight = 0.15;
    // Up-facing candidate cone.
    private const double UpFacingConeDeg = 45.0;
    // Mounting-face-candidate classification.
    private const double VerticalNormalDotMin = 0.7;
    private const double LargePlaneAreaFrac = 0.5;
    private static readonly double[] UpAxisModel = { 0.0, 1.0, 0.0 };          // Y is model-up
    private static readonly HoleClassifierOptions _holeOptions = new(); // defaults

    /// <summary>
    /// Render a compact text map of the model: a header line, per-body
    /// envelopes when there are several solid bodies (otherwise one envelope,
    /// the caller's when supplied, flagged approx when derived from face
    /// centroids), then the faces ranked via RankFaces with their tags.
    /// </summary>
    public string ToModelMap(
        int topN = 8,
        double[]? overallBoxMm = null,
        bool isAssembly = false)
    {
        var lines = new List<string>();

        // ---- Header ---------------------------------------------------------
        int planarCount = FacesByType("plane").Count;
        int cylindricalCount = FacesByType("cylinder").Count;
        lines.Add($"MODEL MAP — {_faces.Count} faces ({planarCount} planar, {cylindricalCount} cylindrical), {_edges.Count} edges.");

        // ---- Multi-body awareness -------------------------------------------
        // Several disconnected solid bodies are easy to perceive as one part,
        // so say it out loud and give one envelope per body. Sheet bodies are
        // left out of the solid envelopes.
        var solidBodyIndices = _faces.Values
            .Where(f => !f.IsSheetBody && f.BoxCenterMm.Length >= VerticalComponent + 2)
            .Select(f => f.BodyIndex)
            .Distinct()
            .OrderBy(i => i)
            .ToList();
        bool haveOverallBox = overallBoxMm is { Length: >= 6 };
        // Exactness is judged over all faces, so a single face with an exact box drops the
        // "approx" note even when other faces only contribute their centres.
        bool overallIsApprox = !EnvelopeIsExact;
        // Only solid bodies are counted, and only faces with a three-component centre count toward
        // them. With zero or one such body, the single envelope path runs.
        if (solidBodyIndices.Count > 1)
        {
            lines.Add(!isAssembly
                ? $"⚠ {solidBodyIndices.Count} SEPARATE solid bodies — the part is in disconnected pieces. " +
                  $"Per-body envelopes{(overallIsApprox ? " (approx, from face centroids)" : "")} (mm); " +
                  "a single fused envelope would misread them as one part:"
                : $"{solidBodyIndices.Count} solid bodies across this assembly's components. " +
                  $"Per-body envelopes{(overallIsApprox ? " (approx, from face centroids)" : "")} (mm); " +
                  "a single fused envelope would describe a region spanning the components, not one part:");
            foreach (int bi in solidBodyIndices)
            {
                double[]? bbox = BoxForBody(bi);
                // A body whose faces carry neither a box nor a centre has no envelope and is left
                // out of the list.
                if (bbox is null) continue;
                string? bname = _faces.Values
                    .FirstOrDefault(f => f.BodyIndex == bi && !f.IsSheetBody)?.BodyName;
                lines.Add($"  • body {bi}{(bname is not null ? " (" + bname + ")" : "")}: " +
                          $"X {bbox[0]:0.#}..{bbox[3]:0.#}, Y {bbox[1]:0.#}..{bbox[4]:0.#}, Z {bbox[2]:0.#}..{bbox[5]:0.#}");
            }
        }
        else
        {
            // A caller-supplied box of at least six values wins over the derived one and is never
            // flagged as approximate.
            double[]? usedBox = haveOverallBox ? overallBoxMm : OverallBoxMm();
            if (usedBox is not null)
                lines.Add($"Envelope{(haveOverallBox || !overallIsApprox ? "" : " (approx, from face centroids)")} (mm): " +
                          $"X {usedBox[0]:0.#}..{usedBox[3]:0.#}, Y {usedBox[1]:0.#}..{usedBox[4]:0.#}, Z {usedBox[2]:0.#}..{usedBox[5]:0.#}.");
        }

        // ---- Compact ranked face list (capped at topN) ----------------------
        lines.Add($"Top {Math.Min(topN, _faces.Count)} faces by importance:");
        foreach (var r in RankFaces(topN))
        {
            var face = r.Face;
            string shape = face.Type.Equals("cylinder", StringComparison.OrdinalIgnoreCase) && face.RadiusMm is > 0
                ? $"r={face.RadiusMm:0.##}mm"
                : face.Type.Equals("torus", StringComparison.OrdinalIgnoreCase) && face.MinorRadiusMm is > 0
                    ? $"fillet r={face.MinorRadiusMm:0.##}mm"
                    : face.Type.Equals("sphere", StringComparison.OrdinalIgnoreCase) && face.RadiusMm is > 0
                        ? $"sphere r={face.RadiusMm:0.##}mm"
                        : face.NormalSpreadDeg is > 0
                            ? $"{(face.AreaMm2 is not null ? face.AreaMm2.Value.ToString("0.#") + "mm²" : "area?")}, curves {face.NormalSpreadDeg:0.#}°"
                            : face.AreaMm2 is not null ? $"{face.AreaMm2.Value:0.#}mm²" : "area?";

            // The position is shown only when the centre has at least three components; otherwise
            // it stays empty.
            string pos = face.BoxCenterMm.Length >= VerticalComponent + 2
                ? $"@({face.BoxCenterMm[0]:0.#},{face.BoxCenterMm[1]:0.#},{face.BoxCenterMm[2]:0.#})"
                : "";

            string mountTags = string.Join(",", TagsOf(face.Pid));

            lines.Add($"  • {face.Type} {shape} {pos} deg={DegreeOf(face.Pid)}{(mountTags.Length > 0 ? " [" + mountTags + "]" : "")}");
        }

        return string.Join("\n", lines);
    }

    private double[]? OverallBoxMm() => BoxOf(_faces.Values);
    private double[]? BoxForBody(int bodyIndex) =>
        BoxOf(_faces.Values.Where(f => f.BodyIndex == bodyIndex && !f.IsSheetBody));

    /// <summary>True when at least one face carries an exact box (X/Y/Z min, max).</summary>
    internal bool EnvelopeIsExact => _faces.Values.Any(f => f.BoxMm is { Length: >= 6 });

    private static double[]? BoxOf(IEnumerable<FaceTopologyInfo> faces)
    {
        // Starting from MaxValue and MinValue means any real coordinate replaces them; n counts
        // contributing faces so an empty set returns null instead of these sentinels.
        var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var max = new[] { double.MinValue, double.MinValue, double.MinValue };
        int n = 0;
        foreach (var f in faces)
        {
            // Exact box (X/Y/Z min,max) when carried; otherwise the face centre.
            if (f.BoxMm is { Length: >= 6 } b)
            {
                n++;
                for (int i = 0; i < 3; i++)
                {
                    min[i] = Math.Min(min[i], b[i]);
                    max[i] = Math.Max(max[i], b[i + 3]);
                }
                continue;
            }
            if (f.BoxCenterMm is not { Length: >= VerticalComponent + 2 } c) continue;
            n++;
            for (int i = 0; i < 3; i++)
            {
                min[i] = Math.Min(min[i], c[i]);
                max[i] = Math.Max(max[i], c[i]);
            }
        }
        return n == 0 ? null : new[] { min[0], min[1], min[2], max[0], max[1], max[2] };
    }

    private static double[]? Normalize(double[]? v)
    {
        // Vectors shorter than three components are rejected here, before the shared normalizer
        // runs.
        if (v is null || v.Length < VerticalComponent + 2) return null;
        return SurfaceClassificationReader.NormalizeOrNull(v);
    }

    /// <summary>
    /// Names of the features that own at least one bore cylinder, classified
    /// from the index's geometry rather than from the feature kind. A cylinder
    /// counts when its radius lies within the hole radius range and it is
    /// flagged as a bore, or, without a flag, the concavity estimate over its
    /// body's half-extents does not rule it out.
    /// </summary>
    /// <param name="options">Override hook; null = <see cref="HoleClassifierOptions"/> defaults.</param>
    public IReadOnlySet<string> BoreOwningFeatureNames(HoleClassifierOptions? options = null)
    {
        var holeOpt = options ?? new HoleClassifierOptions();
        var owning =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var body in CylindricalFaces().GroupBy(f => f.BodyIndex))
        {
            // Bodies with no exact face box are skipped entirely, because the concavity estimate
            // needs half-extents.
            double[]? dims = BodyHalfExtentsMm(body);
            if (dims is null) continue;

            foreach (var f in body)
            {
                string? owner = f.OwningFeatureName;
                if (owner is null || owner.Length == 0) continue;
                // Persisted flag first; the concavity estimate otherwise.
                if (f.RadiusMm is not { } r
                    || r < holeOpt.MinHoleRadiusMm || r > holeOpt.MaxHoleRadiusMm
                    || f.AxisNormal is not { Length: >= 3 } ax) continue;
                // A persisted IsBore value overrides the estimate. The != false check counts a
                // null estimate as a bore, so only a definite "not concave" excludes the face.
                bool bore = (f.IsBore ?? HoleClassifier.EstimateConcavity(
                    dims, new Vec3(ax[0], ax[1], ax[2]), r, holeOpt)) != false;
                if (bore) owning.Add(owner!);
            }
        }
        return owning.ToReadOnlySet();
    }

    /// <summary>Body half-extents from the exact boxes of the body's faces.</summary>
    private static double[]? BodyHalfExtentsMm(IEnumerable<FaceTopologyInfo> bodyFaces)
    {
        var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var max = new[] { double.MinValue, double.MinValue, double.MinValue };
        bool any = false;
        foreach (var f in bodyFaces)
        {
            if (f.BoxMm is not { Length: >= 6 } b) continue;
            any = true;
            for (int i = 0; i < 3; i++)
            {
                min[i] = Math.Min(min[i], b[i]);
                max[i] = Math.Max(max[i], b[i + 3]);
            }
        }
        // Example: x running from -10 to 30 gives a half-extent of 20.
        return any ? new[] { (max[0] - min[0]) / 2.0, (max[1] - min[1]) / 2.0, (max[2] - min[2]) / 2.0 } : null;
    }

    // ── Feature ranking ────────────────────────────────────────────────────

    /// <summary>
    /// A feature-tree entry reduced to what ranking needs: its name, type
    /// name, tree order and whether it is a hole.
    /// </summary>
    public sealed record FeatureEntry
    {
        public string Name { get; init; } = "";
        public string TypeName { get; init; } = "";
        public int Order { get; init; }
        public bool IsHole { get; init; }
    }

    /// <summary>One feature with its score, tags and WHY (same shape as <see cref="RankedFace"/>).</summary>
    public readonly record struct RankedFeature(
        FeatureEntry Feature,
        double Score,
        IReadOnlyList<string> Tags,
        string Why);

    // Feature-ranking weights: the query match dominates (0.7) so a query can
    // out-score the structural prior; type 0.2; recency (tree order) 0.1.
    private const double FeatureQueryWeight = 0.7;
    private const double FeatureTypeWeight = 0.2;
    private const double FeatureRecencyWeight = 0.1;

    /// <summary>
    /// Build an index that carries only the given feature records (no faces,
    /// edges or adjacency), for feature ranking.
    /// </summary>
    public static CadModelIndex FromFeatures(IReadOnlyList<FeatureEntry> features)
    {
        ArgumentNullException.ThrowIfNull(features);
        // The empty build leaves face ranking, tags and the model map with nothing to report; only
        // the feature methods have data here.
        var index = Build(
            Array.Empty<FaceTopologyInfo>(), Array.Empty<EdgeTopologyInfo>(), Array.Empty<FaceAdjacency>());
        index.FeatureEntries = features;
        return index;
    }

    /// <summary>
    /// Rank the features against a query (case-insensitive): match 0.7
    /// (name: exact 1.0 / substring 0.85 / edit distance ≤ maxEditDistance
    /// 0.5–0.7; type: substring 0.5; "hole"/"holes"/"bore" on a hole: 0.5)
    /// + structural type weight 0.2 + recency 0.1 (tree order).
    /// With a query, only matching features are returned. Ordered by score
    /// descending, then by feature order descending.
    /// </summary>
    public IReadOnlyList<RankedFeature> RankFeatures(
        string? query, int count, int maxEditDistance = 3)
    {
        if (FeatureEntries.Count == 0 || count <= 0) return Array.Empty<RankedFeature>();

        string? q = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
        // Math.Max(1, ...) avoids dividing by zero when all orders are 0 or negative. Example:
        // order 5 of a maximum 10 gives recency 0.5.
        int maxOrder = Math.Max(1, FeatureEntries.Max(f => f.Order));

        var scored = FeatureEntries.Select(f =>
        {
            double match = ScoreFeatureQuery(f, q, maxEditDistance);
            double typeN = StructuralWeight(f);
            double recencyN = (double)f.Order / maxOrder;
            double score = FeatureQueryWeight * match + FeatureTypeWeight * typeN + FeatureRecencyWeight * recencyN;
            string why = FormattableString.Invariant($"query {match:0.00}, type {typeN:0.00}, recency {recencyN:0.00}");
            return (Ranked: new RankedFeature(f, score, FeatureTagsOf(f), why), Match: match);
        });

        // Query mode targets MATCHING features: recency/type must never lift a
        // non-matching feature into the result — an unsatisfiable query
        // resolves "none", not "the most recent feature".
        if (q != null) scored = scored.Where(x => x.Match > 0.0);

        return scored
            .OrderByDescending(x => x.Ranked.Score)
            .ThenByDescending(x => x.Ranked.Feature.Order)
            .Take(count)
            .Select(x => x.Ranked)
            .ToList();
    }

    private static double ScoreFeatureQuery(FeatureEntry f, string? q, int maxEditDistance)
    {
        if (q == null) return 0.0; // no query, no match term
        string nm = (f.Name ?? "").ToLowerInvariant();
        string ty = (f.TypeName ?? "").ToLowerInvariant();
        string qq = q.ToLowerInvariant();
        if (nm.Length == 0 && ty.Length == 0) return 0.0; // unparsed ⇒ no match

        if (nm.Length > 0)
        {
            if (nm == qq) return 1.0;
            if (nm.Contains(qq)) return 0.85;
            // Typos and near-misses score below an exact/substring match.
            int d = FeatureNameSuggestions.LevenshteinDistance(nm, qq);
            if (d <= maxEditDistance)
                return Math.Max(0.5, 0.8 - FeatureRecencyWeight * d); // d=1→0.7, d=2→0.6, d=3→0.5
        }
        // A type match scores below any name match, and it is only reached when the name check
        // returns nothing.
        if (ty.Length > 0 && ty.Contains(qq)) return 0.5;

        // "hole"/"holes"/"bore" address features flagged as holes.
        if (f.IsHole && (qq == "hole" || qq == "holes" || qq == "bore")) return 0.5;

        return 0.0;
    }

    /// <summary>
    /// The hole flag overrides the type name, so a hole gets the cut/hole prior of 0.7 whatever its
    /// type says.
    /// </summary>
    private static double StructuralWeight(FeatureEntry f) => f.IsHole ? 0.7 : StructuralWeight(f.TypeName);

    /// <summary>
    /// Structural prior by feature type: fillets/chamfers 0.2, sketches 0.3,
    /// cuts/holes 0.7, patterns/mirrors/shells/ribs/drafts 0.5, boss-like
    /// features 1.0, anything else (and an empty type) 0.4.
    /// </summary>
    private static double StructuralWeight(string? typeName)
    {
        string t = (typeName ?? "").ToLowerInvariant();
        if (t.Length == 0) return 0.4;                                 // unparsed = neutral
        // The order of these checks matters: the first hit wins. A type containing both "fillet"
        // and "cut" scores 0.2.
        if (t.Contains("fillet") || t.Contains("chamfer")) return 0.2;
        if (t.Contains("sketch") || t.Contains("profilefeature")) return 0.3;
        // "cut" is tested before "extrus", so an extruded cut ranks as a cut (0.7), not as a boss
        // (1.0).
        if (t.Contains("cut") || t.Contains("hole") || t.Contains("wzd")) return 0.7;
        if (t.Contains("pattern") || t.Contains("array") || t.Contains("mirror")
            || t.Contains("shell") || t.Contains("rib") || t.Contains("draft")) return 0.5;
        if (t.Contains("extrus") || t.Contains("boss") || t.Contains("revol")
            || t.Contains("loft") || t.Contains("sweep") || t.Contains("import")
            || t.Contains("base")) return 1.0;
        return 0.4;
    }

    /// <summary>
    /// Structural tags for one feature, independent of any query: one type
    /// tag, plus "base-feature" for the first solid-creating feature in tree
    /// order.
    /// </summary>
    public IReadOnlyList<string> FeatureTagsOf(FeatureEntry f)
    {
        var tags = new List<string>();
        string t = (f.TypeName ?? "").ToLowerInvariant();
        string nm = (f.Name ?? "").ToLowerInvariant();
        bool Has(string s) => t.Contains(s) || nm.Contains(s);

        // Only one type tag is added; the first matching branch wins. Fillet and chamfer win even
        // over the hole flag.
        if (Has("fillet")) tags.Add("fillet");
        else if (Has("chamfer")) tags.Add("chamfer");
        else if (f.IsHole) tags.Add("hole");
        else if (t.Contains("revol") || nm.StartsWith("revolve")) tags.Add("revolve");
        else if (Has("loft")) tags.Add("loft");
        else if (Has("sweep")) tags.Add("sweep");
        else if (Has("shell")) tags.Add("shell");
        else if (Has("rib")) tags.Add("rib");
        else if (Has("draft")) tags.Add("draft");
        // Matched before cut/boss on purpose: a pattern is never the cut it copies.
        else if (t.Contains("pattern") || t.Contains("array") || nm.Contains("pattern")) tags.Add("pattern");
        else if (Has("mirror")) tags.Add("mirror");
        else if (t.Contains("cut") || nm.StartsWith("cut-")) tags.Add("cut");
        else if (t.Contains("extrus") || t.Contains("boss") || nm.StartsWith("boss-")) tags.Add("solid-body");
        else if (t.Contains("sketch") || t.Contains("profilefeature")) tags.Add("sketch");

        // Base-feature joins — never replaces — the own type tag.
        if (IsBaseFeature(f)) tags.Add("base-feature");
        return tags;
    }

    /// <summary>
    /// True when f creates solid material and no earlier feature in tree
    /// order does.
    /// </summary>
    private bool IsBaseFeature(FeatureEntry f)
    {
        if (!IsSolidCreating(f.TypeName)) return false;
        // The scan is linear for each call, so tagging every feature costs quadratic time in the
        // feature count. An equal order does not block, so two solid-creating features that share
        // the lowest order are both base features.
        foreach (var other in FeatureEntries)
            if (other.Order < f.Order && IsSolidCreating(other.TypeName)) return false;
        return true;
    }

    /// <summary>
    /// True for feature types that create solid material (extrusions, bosses,
    /// revolves, lofts, sweeps, imports, base features); cuts never do.
    /// </summary>
    private static bool IsSolidCreating(string? typeName)
    {
        string t = (typeName ?? "").ToLowerInvariant();
        // Cut is tested first, so an extruded or boss cut type never counts as solid-creating even
        // though it contains "extrus" or "boss".
        if (t.Contains("cut")) return false;                 // cuts never create material
        return t.Contains("extrus") || t.Contains("boss") || t.Contains("revol")
            || t.Contains("loft") || t.Contains("sweep")
            || t.Contains("import") || t.Contains("base");
    }
}
