using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Which seams are tangent (smooth) and which meet at a crease, across the whole body. It tells
/// a shape that was blended into the form it sits on from one that was stood on top of it: a
/// tangent chain joins the shape to its parent, a crease marks where it was placed on.
/// </summary>
public static class SurfaceContinuityReport
{
    /// <summary>
    /// Seams this close to tangent are treated as one continuous surface when chains are built.
    /// </summary>
    public const double TangentThresholdDeg = 5.0;

    /// <summary>
    /// At or above this a seam counts as a crease.
    /// </summary>
    public const double CreaseThresholdDeg = 30.0;

    // Enough of each side's composition to tell a chain apart at a glance, without letting one
    // very busy shape drown the rest of the report.
    private const int MaxChainsReported = 8;
    private const int MaxCreasesReported = 6;

    public sealed record Chain(
        int FaceCount,
        IReadOnlyList<string> FacePids,
        double WorstSeamDeg);

    public sealed record Crease(
        string FaceAPid,
        string FaceBPid,
        double DeviationDeg,
        double LengthMm);

    public sealed record Report(
        IReadOnlyList<Chain> TangentChains,
        IReadOnlyList<Crease> Creases,
        int UnmeasuredSeams,
        string Note);

    /// <summary>
    /// Edges that do not name both of their faces are skipped; edges whose normal deviation was
    /// not measured are counted as unmeasured seams and appear in neither list.
    /// </summary>
    public static Report Build(IEnumerable<EdgeTopologyInfo>? edges)
    {
        // An edge missing either face id cannot join or separate two faces, so it is dropped
        // before counting; a null sequence yields an empty report.
        var paired = edges?.Where(e => !string.IsNullOrEmpty(e.FaceAPid)
                                       && !string.IsNullOrEmpty(e.FaceBPid))
                           .ToList()
            ?? [];

        var unmeasured = paired.Count(e => e.NormalDeviationDeg is null);

        var measured = paired.Where(e => e.NormalDeviationDeg is not null).ToList();

        var union = new Dictionary<string, string>(StringComparer.Ordinal);
        var worstInChain = new Dictionary<string, double>(StringComparer.Ordinal);

        // Seams between 5 and 30 degrees fall into neither list: too sharp to chain, too soft to
        // call a crease.
        var creaseEdges = measured.Where(e => e.NormalDeviationDeg!.Value >= CreaseThresholdDeg).ToList();

        foreach (var edge in measured.Where(e => e.NormalDeviationDeg!.Value <= TangentThresholdDeg))
        {
            string a = Find(union, edge.FaceAPid!);
            string b = Find(union, edge.FaceBPid!);
            // The ordinally smaller root wins, so the chain key does not depend on the order edges
            // arrive in.
            string root = string.CompareOrdinal(a, b) <= 0 ? a : b;

            // Both old roots point at the new root; faces below them are re-pointed lazily by
            // Find.
            union[a] = root;
            union[b] = root;

            double deg = edge.NormalDeviationDeg!.Value;
            double worst = deg;
            // The worst seam is carried up from both merged chains, so a chain of 1, 4 and 2
            // degree seams reports 4.
            if (worstInChain.TryGetValue(a, out var worstA)) worst = Math.Max(worst, worstA);
            if (worstInChain.TryGetValue(b, out var worstB)) worst = Math.Max(worst, worstB);
            worstInChain[root] = worst;
        }

        // Grouping by Find flattens every face to its final root; single-face groups come only
        // from Find's self-registration and are dropped.
        var chains = union.Keys
            .GroupBy(face => Find(union, face), StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .OrderByDescending(group => group.Count())
            .Take(MaxChainsReported)
            .Select(group => new Chain(
                group.Count(),
                group.OrderBy(pid => pid, StringComparer.Ordinal).ToList(),
                Math.Round(worstInChain.TryGetValue(group.Key, out var w) ? w : 0.0, 2)))
            .ToList();

        // Sharpest creases come first, so the cap keeps the most pronounced edges.
        var creases = creaseEdges
            .OrderByDescending(e => e.NormalDeviationDeg!.Value)
            .Take(MaxCreasesReported)
            .Select(e => new Crease(
                e.FaceAPid!,
                e.FaceBPid!,
                Math.Round(e.NormalDeviationDeg!.Value, 2),
                Math.Round(e.LengthMm ?? 0.0, 3)))
            .ToList();

        return new Report(chains, creases, unmeasured, Describe(chains, creases, unmeasured));
    }

    // Root lookup with path compression.
    private static string Find(Dictionary<string, string> union, string face)
    {
        // An unseen face becomes its own root, so every lookup also registers the face.
        if (!union.TryGetValue(face, out var parent))
        {
            union[face] = face;
            return face;
        }

        if (string.Equals(parent, face, StringComparison.Ordinal))
            return face;

        // Recursion depth equals the chain of parents not yet compressed; after this call every
        // face on the path points directly at the root.
        var root = Find(union, parent);
        union[face] = root;
        return root;
    }

    // Plain statements of fact about the seams.
    private static string Describe(IReadOnlyList<Chain> chains, IReadOnlyList<Crease> creases, int unmeasured)
    {
        var baseline = "Two faces meeting within " + NumberTokens.Text(TangentThresholdDeg, "0") + " degrees read as one continuous surface; meeting at "
                       + NumberTokens.Text(CreaseThresholdDeg, "0") + " degrees or more they read as a hard edge. "
                       + "This is how you tell a shape that was BLENDED into its parent from one that was stood on top "
                       + "of it: an outgrowth that belongs to the form shares a tangent chain with the body it grows "
                       + "out of, and one that was glued on shows up in creases[] instead. "
                       + "A crease you did not intend is a face fillet you have not built yet.";

        if (chains.Count == 0)
            baseline += " No face here is tangent to another, so every surface meets its neighbour at an edge.";

        // With no chains the earlier sentence already covers the body, so this one is only added
        // when smooth seams exist.
        if (creases.Count == 0 && chains.Count > 0)
            baseline += " Nothing creases: every measured seam on this body is smooth.";

        if (unmeasured > 0)
            baseline += $" {unmeasured} seam(s) could not be measured and are counted in neither list.";

        return baseline;
    }
}
