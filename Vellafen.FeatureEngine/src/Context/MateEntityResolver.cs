namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// A lightweight, COM-free view of a single candidate face on one component, fed to
/// <see cref="MateEntityResolver"/>. Keeping the resolver free of SolidWorks types makes it
/// unit-testable and keeps the scoring loop tight.
/// </summary>
/// <param name="Kind">Whether this candidate face is known to be planar, cylindrical or tapered, or unknown.</param>
/// <param name="Normal">Candidate's outward normal (planar normal / cylindrical or conical axis). <c>Vec3.Zero</c> when unknown.</param>
/// <param name="Centroid">The face's bounding-box centroid, in model millimetres.</param>
/// <param name="AreaMm2">Approximated surface area in mm². Larger = the feature's dominant face.</param>
/// <param name="RadiusMm">Outer radius (cylindrical) or large-end radius (conical) in mm; zero otherwise
/// — a collar against a shaft is only concentric with the shaft once both radii are matched.</param>
/// <param name="FaceId">This face's topology PID.</param>
public sealed record MateFaceCandidate(
    FaceKind Kind,
    Vec3 Normal,
    Vec3 Centroid,
    double AreaMm2,
    double RadiusMm,
    string FaceId);

/// <summary>
/// Picks the pair of faces a new mate should reference, one face on each component.
/// </summary>
/// <remarks>
/// A mate that isn't geometrically valid (concentric on two parallel planes, coincident across
/// two cylinders) is exactly the failure mode being guarded against here.
/// <para>
/// Each mate kind has a small allow-list of face-kind pairs (<see cref="FacePairsByMateKind"/>) —
/// illegal pairs are filtered out before picking, so a concentric mate between two parallel planes
/// never gets chosen — and among compatible pairs, scoring prefers matching sizes (radius agreement,
/// comparable feature area) over proximity, with proximity only mattering as a small
/// tie-breaking tilt.
/// </para>
/// <para>
/// When no compatible pair exists the result is a provide-explicit-PIDs error instead of a guess, and
/// runner-ups at ≥0.9× the winner's score are returned and counted in the result message rather than
/// silently discarded — equally-good alternatives the caller should see before deciding.
/// </para>
/// </remarks>
public static class MateEntityResolver
{
    /// <summary>
    /// Scoring ratio above which a runner-up pair counts as "equally good" — 0.9 means
    /// within 10% of the winner.
    /// </summary>
    private const double AmbiguityRatio = 0.9;

    /// <summary>
    /// How strongly face-to-face distance between a candidate's components pulls a tied
    /// score down, once the size/kind score has already narrowed compatible pairs.
    /// Deliberately small: this is a tie-breaker only, never the headline signal.
    /// </summary>
    private const double ProximityWeight = 0.25;

    /// <summary>Minimum confidence to auto-apply a mate when no alternative scored as well.</summary>
    public const double MinConfidenceForAutoMate = 0.5;

    /// <summary>Stricter floor for auto-applying a mate when at least one other compatible face pair scored within <see cref="AmbiguityRatio"/> of the winner.</summary>
    public const double MinConfidenceForAmbiguousAutoMate = 0.9;

    /// <summary>Max runner-up alternatives collected in <see cref="MatePairResult"/>.</summary>
    private const int MaxAlternativesReported = 4;

    /// <summary>Returns true if the confidence is high enough to auto-apply; stricter for the ambiguous case.</summary>
    public static bool CanAutoApply(double confidence, bool ambiguous) =>
        confidence >= (ambiguous ? MinConfidenceForAmbiguousAutoMate : MinConfidenceForAutoMate);

    /// <summary>
    /// Renders runner-up pairs as short face handles with rounded centroid coordinates
    /// (<c>f:… at (x, y, z) mm + f:…</c>), so a human sees two candidate faces per option.
    /// </summary>
    public static string DescribeAlternatives(IReadOnlyList<MatePairOption> alternatives)
    {
        // Both null and empty give an empty string, so callers can append the result to a message
        // without checking.
        if (alternatives is null || alternatives.Count == 0)
        {
            return string.Empty;
        }
        // Each option lists the component1 face first, in the same order as entity1Pid and
        // entity2Pid.
        return " Equally-good alternatives, as entity1Pid + entity2Pid: "
            + string.Join("; ", alternatives.Select(
                a => $"[{Handle(a.FaceId1)} at {Describe(a.Centroid1Mm)} + {Handle(a.FaceId2)} at {Describe(a.Centroid2Mm)}]"))
            + ".";
    }

    /// <summary>
    /// Compact handle for two mated faces, in the same <c>f:…</c> grammar.
    /// </summary>
    public static string DescribePair(string? pid1, string? pid2) =>
        Handle(pid1) + " + " + Handle(pid2);

    private static string Handle(string? pid) => Vellafen.Shared.TopologyHandles.Issue('f', pid);

    /// <summary>
    /// Centroids print to one decimal in millimetres. This is for human reading only and cannot be
    /// used to find a face again.
    /// </summary>
    private static string Describe(Vec3 mm) => $"({mm.X:F1}, {mm.Y:F1}, {mm.Z:F1}) mm";

    /// <summary>
    /// Scores every allowed face pair across the two components for <paramref name="kind"/> and
    /// returns the best one, together with runner-ups that scored within <see cref="AmbiguityRatio"/>
    /// of it.
    /// </summary>
    public static MatePairResult SelectPair(MateKind kind, IReadOnlyList<MateFaceCandidate> component1, IReadOnlyList<MateFaceCandidate> component2)
    {
        // Without faces on both sides no pair can exist, so the method returns a failed result
        // instead of scoring nothing.
        if (component1 is null || component2 is null || component1.Count == 0 || component2.Count == 0)
        {
            return new MatePairResult(false, null, null, 0, false, "One or both components exposed no candidate faces.", null);
        }

        var allowed = AllowedKindPairs(kind);
        // The scale is computed once over both candidate lists, so proximity is judged against the
        // assembly rather than against each pair.
        var distanceScale = DistanceScale(component1, component2);
        var scored = new List<(MateFaceCandidate A, MateFaceCandidate B, double Score, double Confidence)>();
        foreach (var a in component1)
        {
            foreach (var b in component2)
            {
                // Pairs are directional: (a, b) must match the allow-list in component1 →
                // component2 order. Entries like Cylindrical↔Planar and Planar↔Cylindrical
                // therefore appear in both orders.
                if (!allowed.Any(p => p.Item1 == a.Kind && p.Item2 == b.Kind))
                {
                    continue;
                }
                var (score, confidence) = Score(kind, a, b, distanceScale);
                scored.Add((a, b, score, confidence));
            }
        }

        if (scored.Count == 0)
        {
            // This fails rather than guessing an incompatible pair, and it names the face-kind
            // pairs the mate would need.
            return new MatePairResult(false, null, null, 0, false,
                $"No compatible face pair for a {kind} mate (need {DescribeKinds(allowed)}). Provide explicit entity PIDs for this mate.",
                null);
        }

        // Sorting descending puts the winner at index 0. A single surviving pair yields no
        // alternatives and is never ambiguous.
        scored.Sort((x, y) => y.Score.CompareTo(x.Score));
        var best = scored[0];
        var alternatives = new List<MatePairOption>();
        var runnerUpScore = 0.0;
        for (var i = 1; i < scored.Count; i++)
        {
            var s = scored[i];
            // The same face pair can appear more than once when a component lists a face twice.
            // Such repeats are skipped so the winner is never reported as its own alternative.
            if (s.A.FaceId == best.A.FaceId && s.B.FaceId == best.B.FaceId)
            {
                continue;
            }
            // The first distinct runner-up fixes the ambiguity check on its own, even after the
            // collection cap has been reached.
            if (runnerUpScore == 0)
            {
                runnerUpScore = s.Score;
            }
            // The list stops at the first pair below 0.9× the winner, or after four entries. With
            // a winner at 1000, pairs at 950 and 910 are listed and one at 880 ends the loop.
            if (s.Score < AmbiguityRatio * best.Score || alternatives.Count == MaxAlternativesReported)
            {
                break;
            }
            alternatives.Add(new MatePairOption(s.A.FaceId, s.B.FaceId, s.A.Centroid, s.B.Centroid));
        }

        // This is true when the first distinct runner-up reaches 0.9× the winner. The positive
        // guard keeps a zero-scored runner-up from counting as a tie with a zero-scored winner.
        var ambiguous = runnerUpScore > 0 && runnerUpScore >= AmbiguityRatio * best.Score;
        var message = kind switch
        {
            MateKind.Concentric => $"Concentric: matched cylindrical faces Ø{best.A.RadiusMm * 2:F1} ↔ Ø{best.B.RadiusMm * 2:F1} mm.",
            MateKind.Coincident => $"Coincident: matched the dominant planar faces (areas {best.A.AreaMm2:F0} ↔ {best.B.AreaMm2:F0} mm²).",
            MateKind.Distance => "Distance: matched the dominant planar faces (offset applied by caller).",
            MateKind.Parallel => "Parallel: matched " + best.A.Kind.ToString().ToLowerInvariant() + " faces with aligned normals/axes.",
            MateKind.Perpendicular => "Perpendicular: matched faces whose normals/axes are ~90°.",
            MateKind.Angle => "Angle: matched the dominant planar faces (angle applied by caller).",
            MateKind.Tangent => $"Tangent: matched {best.A.Kind.ToString().ToLowerInvariant()}↔{best.B.Kind.ToString().ToLowerInvariant()} (e.g. cylinder resting on a plane).",
            _ => "Matched the best-scoring face pair.",
        };
        if (ambiguous)
        {
            // This reports the collected count, which the cap limits to four, not every pair that
            // scored as well.
            message += $" {alternatives.Count} other face pair(s) score as well.";
        }
        return new MatePairResult(true, best.A.FaceId, best.B.FaceId, best.Confidence, ambiguous, message, alternatives);
    }

    /// <summary>
    /// Stable mate-type → face-kind allow-list. Every entry must be a pairing SolidWorks itself
    /// accepts as distinct face selections; a mate kind missing here falls back to the
    /// plane↔plane pairing.
    /// </summary>
    /// <remarks>
    /// Concentric: Cylinder/Cone↔Cylinder/Cone only (exactly the four pairings).
    /// Coincident: plane↔plane only.
    /// Distance: plane↔plane only.
    /// Angle: plane↔plane only.
    /// Parallel: plane↔plane plus cylinder↔cylinder.
    /// Perpendicular: no cone pairings; cone perpendicularity uses an edge or axis, not a face.
    /// </remarks>
    private static readonly (MateKind Kind, (FaceKind, FaceKind)[] Pairs)[] FacePairsByMateKind =
    {
        (MateKind.Concentric,   [(FaceKind.Cylindrical, FaceKind.Cylindrical), (FaceKind.Cylindrical, FaceKind.Conical), (FaceKind.Conical, FaceKind.Cylindrical), (FaceKind.Conical, FaceKind.Conical)]),
        (MateKind.Coincident,   [(FaceKind.Planar, FaceKind.Planar)]),
        (MateKind.Distance,     [(FaceKind.Planar, FaceKind.Planar)]),
        (MateKind.Angle,        [(FaceKind.Planar, FaceKind.Planar)]),
        (MateKind.Parallel,     [(FaceKind.Planar, FaceKind.Planar), (FaceKind.Cylindrical, FaceKind.Cylindrical)]),
        (MateKind.Perpendicular, [(FaceKind.Planar, FaceKind.Planar), (FaceKind.Planar, FaceKind.Cylindrical), (FaceKind.Cylindrical, FaceKind.Planar), (FaceKind.Cylindrical, FaceKind.Cylindrical)]),
        (MateKind.Tangent,      [(FaceKind.Cylindrical, FaceKind.Planar), (FaceKind.Planar, FaceKind.Cylindrical), (FaceKind.Cylindrical, FaceKind.Cylindrical)]),
    };

    private static readonly (FaceKind, FaceKind)[] PlanarPairOnly = [(FaceKind.Planar, FaceKind.Planar)];

    /// <summary>
    /// The mate kinds whose face-kind allow-list (see <see cref="FacePairsByMateKind"/>)
    /// contains this <c>(component1Face, component2Face)</c> pair — the inverse of that table,
    /// for callers that have a picked face pair and need to know which mate kinds it could
    /// actually be defining.
    /// </summary>
    public static IReadOnlyList<MateKind> MateKindsResolvedFor(FaceKind k1, FaceKind k2) =>
        FacePairsByMateKind
            .Where(entry => entry.Pairs.Any(pair => pair.Item1 == k1 && pair.Item2 == k2))
            .Select(entry => entry.Kind)
            .ToList();

    /// <summary>
    /// This is a linear scan of a seven-entry table. The first entry whose kind matches wins, so a
    /// kind must not be listed twice.
    /// </summary>
    private static (FaceKind, FaceKind)[] AllowedKindPairs(MateKind kind)
    {
        foreach (var (k, pairs) in FacePairsByMateKind)
        {
            if (k == kind)
            {
                return pairs;
            }
        }
        // Unknown/future kind: keep the old plane↔plane behavior rather than throwing.
        return PlanarPairOnly;
    }

    private static string DescribeKinds((FaceKind, FaceKind)[] allowed) =>
        string.Join(" or ", allowed.Select(p => $"{p.Item1.ToString().ToLowerInvariant()}↔{p.Item2.ToString().ToLowerInvariant()}").Distinct());

    private static (double Score, double Confidence) Score(MateKind kind, MateFaceCandidate a, MateFaceCandidate b, double distanceScale)
    {
        var (k, c) = GeometricScore(kind, a, b);
        // Proximity multiplies only the score. Confidence comes from geometry alone, so the
        // distance between faces never affects whether a mate auto-applies.
        return (k * ProximityFactor(a, b, distanceScale), c);
    }

    /// <summary>The larger of the two components' own bounding extents — the natural unit to normalize face-to-face distance against.</summary>
    private static double DistanceScale(IReadOnlyList<MateFaceCandidate> component1, IReadOnlyList<MateFaceCandidate> component2) =>
        Math.Max(CentroidExtent(component1), CentroidExtent(component2));

    private static double CentroidExtent(IReadOnlyList<MateFaceCandidate> candidates)
    {
        if (candidates.Count == 0)
        {
            return 0;
        }
        var minX = double.MaxValue; var minY = double.MaxValue; var minZ = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue; var maxZ = double.MinValue;
        foreach (var candidate in candidates)
        {
            minX = Math.Min(minX, candidate.Centroid.X); maxX = Math.Max(maxX, candidate.Centroid.X);
            minY = Math.Min(minY, candidate.Centroid.Y); maxY = Math.Max(maxY, candidate.Centroid.Y);
            minZ = Math.Min(minZ, candidate.Centroid.Z); maxZ = Math.Max(maxZ, candidate.Centroid.Z);
        }
        // This is the diagonal of the axis-aligned box around all face centroids. A component with
        // a single face, or with coincident centroids, gives 0.
        return new Vec3(maxX - minX, maxY - minY, maxZ - minZ).Length;
    }

    /// <summary>
    /// Near 1 when the two candidates' centroids are close relative to the whole assembly
    /// (tightly-mated features sit together), approaching <c>1 - ProximityWeight</c> — ~0.75,
    /// never 0 — when they're far apart. Deliberately mild, capped at a 25% score swing, per
    /// the tie-breaker-only contract on <see cref="ProximityWeight"/>.
    /// </summary>
    private static double ProximityFactor(MateFaceCandidate a, MateFaceCandidate b, double distanceScale)
    {
        // When every centroid sits at one point the scale is zero, and dividing by it would be
        // meaningless. Proximity then has no effect.
        if (distanceScale <= 1e-6)
        {
            return 1.0;
        }
        var d = a.Centroid.DistanceTo(b.Centroid);
        // d/(d+scale) rises from 0 toward 1 and never reaches it, so the factor stays in (0.75,
        // 1]. At d equal to the scale the factor is 1 − 0.25·0.5 = 0.875.
        return 1.0 - ProximityWeight * (d / (d + distanceScale));
    }

    /// <summary>Per-kind size/orientation score plus a confidence in 0..1; face-kind compatibility is checked by the caller beforehand.</summary>
    private static (double Score, double Confidence) GeometricScore(MateKind kind, MateFaceCandidate a, MateFaceCandidate b)
    {
        // This is the geometric mean of the two areas, each floored at 1 mm² so a zero or negative
        // area cannot zero the product. Areas of 400 and 100 mm² give 200.
        var areaWeight = Math.Sqrt(Math.Max(a.AreaMm2, 1.0) * Math.Max(b.AreaMm2, 1.0));
        var nA = a.Normal.Normalized();
        var nB = b.Normal.Normalized();
        var dot = nA.Dot(nB);
        switch (kind)
        {
            case MateKind.Concentric:
            {
                // Among valid cylindrical/conical pairs, the closer the two surfaces' radii,
                // the better — a radius mismatch means the axes can't actually coincide over
                // the faces' lengths.
                var maxRadius = Math.Max(Math.Max(a.RadiusMm, b.RadiusMm), 1e-3);
                // Agreement is 1 minus the relative radius gap, floored at 0. Radii of 10 and 12
                // mm give 1 − 2/12 ≈ 0.833. The 1e-3 floor on maxRadius avoids dividing by zero
                // when both radii are 0.
                var radiusAgreement = 1.0 - Math.Min(1.0, Math.Abs(a.RadiusMm - b.RadiusMm) / maxRadius);
                var baseScore = Math.Min(Math.Min(a.RadiusMm, b.RadiusMm), 100.0); // magnitude tie-break, never enough to outrank agreement
                // Agreement is weighted by 1000, while the size term adds at most 0.1. The pair of
                // 10 and 12 mm scores about 833.3 + 0.01, so size only separates equal agreements.
                return (radiusAgreement * 1000 + baseScore * 1e-3, Math.Clamp(radiusAgreement, 0, 1));
            }
            case MateKind.Coincident:
            case MateKind.Distance:
            {
                // Anti-parallel normals (dot ≈ -1) are the face-to-face case coincident mates
                // exist for (two flat parts resting flush) — rewarded and high-confidence.
                // Parallel normals (dot ≈ +1) are discouraged (score/confidence both pushed
                // down) but kept as a last resort rather than returning nothing.
                var faceToFaceness = Math.Max(0.0, -dot);
                // With dot = −1 the pair scores the full areaWeight and has confidence 1. With dot
                // = +1 it scores half and has confidence 0.55, which still clears the 0.5
                // auto-apply floor.
                var score = areaWeight * (0.5 + 0.5 * faceToFaceness);
                var confidence = 0.55 + 0.45 * faceToFaceness;
                return (score, Math.Clamp(confidence, 0, 1));
            }
            case MateKind.Parallel:
            {
                // Either orientation works (aligned or opposed normals) — axis colinearity
                // for cylinders — and the nearer |dot| is to 1, the stronger and more
                // confident the match.
                var alignment = Math.Abs(dot);
                // ProximityWeight is reused here as the base term. Changing it also shifts
                // Parallel, Perpendicular and Tangent scoring, not just proximity. With |dot| = 1
                // the multiplier is exactly 1.0; with |dot| = 0 it is 0.25.
                var score = areaWeight * (ProximityWeight + 0.75 * alignment);
                // Confidence runs from 0.4 when the faces are orthogonal to 1.0 when they are
                // aligned. It passes 0.5 once |dot| exceeds about 0.17.
                var confidence = 0.4 + 0.6 * alignment;
                return (score, Math.Clamp(confidence, 0, 1));
            }
            case MateKind.Perpendicular:
            {
                // The exact opposite side of the same dot() coin Parallel uses: now nearness
                // to 0 (orthogonal normals/axes) is the signal rather than nearness to ±1.
                var orthogonality = 1.0 - Math.Abs(dot);
                // This mirrors Parallel. Orthogonal faces get multiplier 1.0 and confidence 1.0,
                // while parallel faces drop to 0.25 and 0.4.
                var score = areaWeight * (ProximityWeight + 0.75 * orthogonality);
                var confidence = 0.4 + 0.6 * orthogonality;
                return (score, Math.Clamp(confidence, 0, 1));
            }
            case MateKind.Angle:
            {
                // The angle itself is set caller-side, not implied by face orientation, so no
                // dot(normal) signal applies — a large face pair is flat mid-confidence.
                return (areaWeight, 0.5);
            }
            case MateKind.Tangent:
            {
                // Tangency (e.g. a shaft's cylindrical surface resting on a flat) reads best
                // with a curved face involved; a pair without any curved radius is scored and
                // confidence-scored lower.
                var hasCurved = a.RadiusMm > 0.1 || b.RadiusMm > 0.1;
                var score = areaWeight * (hasCurved ? 1.0 : ProximityWeight);
                var confidence = hasCurved ? 0.6 : 0.4;
                return (score, Math.Clamp(confidence, 0, 1));
            }
            default:
                return (areaWeight, 0.5);
        }
    }
}
