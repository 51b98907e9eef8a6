namespace Vellafen.FeatureEngine.Operations.SketchStretch;

/// <summary>
/// One segment as seen by the Move Side question: its pid, and its extent
/// along the move axis in sketch space — a <b>range</b>, because an arc
/// bulges between its endpoints.
/// </summary>
/// <param name="Pid">Addressable segment pid; empty when none was returned or decodes.</param>
/// <param name="MinMm">Least sketch coordinate of the segment along the move axis.</param>
/// <param name="MaxMm">Greatest.</param>
public readonly record struct SketchStretchCandidate(string Pid, double MinMm, double MaxMm);

/// <summary>
/// Which segments a stretch edit moves (<c>MoveSide</c>); the rest are left where
/// they were.
/// </summary>
/// <param name="Pids">Segments that move; the rest are left in place.</param>
/// <param name="SegmentsOnMoveSide">How many segments sit on the moving side. Lets a
/// caller finish with nothing when there were none there to move, without counting.</param>
/// <param name="SketchExtentMm">The sketch's span along the move axis as "min…max" (mm),
/// or <c>null</c> when there were no candidates. Returned even when SegmentsOnMoveSide
/// is 0 — an empty list alone can't tell "you aimed past the part's edge" from "this
/// tool doesn't work".</param>
public sealed record SketchStretchMoveSide(
    IReadOnlyList<string> Pids, int SegmentsOnMoveSide, string? SketchExtentMm)
{
    /// <summary>
    /// Splits candidates across the side the pull moves. A segment the pull does not move
    /// is left in place; one it moves is counted, and addressed when it has a pid.
    /// </summary>
    public static SketchStretchMoveSide Of(
        IReadOnlyList<SketchStretchCandidate> candidates, SketchStretchPull pull)
    {
        // Pids and the move-side count diverge on purpose: a moving segment with a blank pid is
        // counted but not listed, which is what HasUnaddressableSegments reports.
        var pids = new List<string>();
        var onMoveSide = 0;

        foreach (var (pid, min, max) in candidates)
        {
            // Candidates the pull does not move add nothing here but still widen the extent below.
            if (!pull.Moves(min, max)) continue;
            onMoveSide++;
            if (!string.IsNullOrWhiteSpace(pid)) pids.Add(pid);
        }

        // The extent spans every candidate, not just the moving ones, so a caller can see where
        // the sketch lies even when nothing moved.
        return new SketchStretchMoveSide(
            pids,
            onMoveSide,
            ExtentMm(candidates));
    }

    /// <summary>
    /// <c>true</c> when segments sit on the moving side but none could be addressed — the
    /// pull aims correctly and the tool still has nothing it can name.
    /// </summary>
    public bool HasUnaddressableSegments => Pids.Count == 0 && SegmentsOnMoveSide > 0;

    private static string? ExtentMm(IReadOnlyList<SketchStretchCandidate> candidates)
    {
        // Seeded inverted so that an empty list leaves min > max and yields null; one candidate
        // gives its own range, e.g. min 2 and max 7 give "2.00…7.00".
        var min = double.MaxValue;
        var max = double.MinValue;

        foreach (var candidate in candidates)
        {
            min = Math.Min(min, candidate.MinMm);
            max = Math.Max(max, candidate.MaxMm);
        }

        // Only an empty candidate list keeps min above max, unless a candidate's own MinMm exceeds
        // its MaxMm.
        return min > max ? null : $"{min:F2}…{max:F2}";
    }
}
