using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Accounting for a batch of edge/face Persistent IDs that flowed into a compile pass.
///
/// <para>
/// When a PID is stale (a rebuild consumed or renumbered the topology it names) its selection
/// silently no-ops, and the feature would be built on whatever else is selected. These helpers
/// count what was provided and what resolved, so a pass can fail when every reference is dead
/// and note a partial shortfall otherwise.
/// </para>
///
/// <para>
/// It is plain data and pure functions.
/// </para>
/// </summary>
public static class EdgeSelectionDiagnostics
{
    /// <summary>One required reference slot's share of a compile pass.</summary>
    public readonly record struct PidBatch(string ParamName, int Provided, int Resolved, string RefreshHint)
    {
        /// <summary>
        /// Negative if Resolved exceeds Provided; DroppedNote treats a total of zero or less as no
        /// shortfall.
        /// </summary>
        public int Dropped => Provided - Resolved;
    }

    /// <summary>Total references handed to the pass, across every slot.</summary>
    public static int TotalProvided(IReadOnlyList<PidBatch> batches)
        => batches.Sum(b => b.Provided);

    /// <summary>Total references that resolved, across every slot.</summary>
    public static int TotalResolved(IReadOnlyList<PidBatch> batches)
        => batches.Sum(b => b.Resolved);

    /// <summary>Total references that were dead or missing, across every slot.</summary>
    public static int TotalDropped(IReadOnlyList<PidBatch> batches)
        => TotalProvided(batches) - TotalResolved(batches);

    /// <summary>
    /// True when the caller supplied PIDs but <b>none</b> of them resolved — the pass would run
    /// on whatever SOLIDWORKS had left selected (or on nothing), not on what was asked for.
    /// </summary>
    /// <remarks>
    /// Deliberately not "some were dropped": only the <b>whole</b> bundle going dead is a
    /// precondition failure rather than a warning.
    /// </remarks>
    public static bool AllStale(IReadOnlyList<PidBatch> batches)
        => TotalProvided(batches) > 0 && TotalResolved(batches) == 0;

    /// <summary>
    /// The failure result for an all-stale pass: a precondition failure naming exactly which
    /// input was stale and how to refresh it.
    /// </summary>
    public static OperationResult AllStaleFailure(IReadOnlyList<PidBatch> batches, string toolName)
    {
        // Slots with nothing provided are left out, so hints and the count name only inputs that
        // were sent.
        var staleInputs = batches.Where(b => b.Provided > 0).ToList();
        // Equal to the pass total, since slots with zero provided add nothing.
        int provided = staleInputs.Sum(b => b.Provided);

        string[] hints = staleInputs.Select(b => $"{b.ParamName} → {b.RefreshHint}").ToArray();
        string hintLine = string.Join("; ", hints);

        // Edge-bearing slot? Point at the edgeSelector alternative, which resolves inside the tool
        // against the current topology.
        bool anyEdgeSlot = staleInputs.Any(b =>
            b.ParamName.Contains("edge", StringComparison.OrdinalIgnoreCase));
        // Matched by substring on the parameter name, so any slot whose name contains "edge" gets
        // the selector advice.
        string edgeRemediation = anyEdgeSlot
            ? $"Reissue {toolName} with edgeSelector instead of edgePids " +
              "(e.g. edgeSelector='all sharp', 'top', 'longest', 'all circle'): " +
              "a selector resolves INSIDE the tool against the current topology, so it " +
              "cannot go stale between rounds. Fetching another PID first only re-runs the race. "
            : "";

        // The second argument collects each slot's refresh hint as its own capitalised,
        // full-stopped sentence.
        return OperationResult.PreconditionFailed(
            edgeRemediation +
            $"All {provided} reference{(provided == 1 ? "" : "s")} passed to {toolName} are stale after the last " +
            $"rebuild ({hintLine}). A persistent reference stops resolving once the " +
            $"edge/face/vertex it names is consumed or renumbered by a rebuild — do NOT resend the " +
            $"same PIDs.",
            string.Join(" ", staleInputs.Select(b => EndWithPeriod(Capitalize(b.RefreshHint)))));
    }

    /// <summary>
    /// Empty or null strings come back unchanged, so the indexer never runs on an empty string.
    /// </summary>
    private static string Capitalize(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string EndWithPeriod(string s)
        => string.IsNullOrEmpty(s) || s.EndsWith('.') ? s : s + ".";

    /// <summary>
    /// Suffix for a shortfall — at least one reference did not resolve — or <c>null</c> when none was dropped.
    /// </summary>
    public static string? DroppedNote(IReadOnlyList<PidBatch> batches)
    {
        int dropped = TotalDropped(batches);
        if (dropped <= 0)
            return null;

        int provided = TotalProvided(batches);
        // The leading space and parentheses let the note be appended straight onto an existing
        // message.
        return $" ({dropped} of {provided} supplied reference" +
               $"{(provided == 1 ? "" : "s")} were stale and skipped)";
    }

    /// <summary>
    /// Warning text for a pass whose <c>selectSimilarEdges</c> expansion grew the seed,
    /// or <c>null</c> when the expansion added nothing and needs no note.
    /// </summary>
    /// <remarks>
    /// The message carries the opt-out, <c>selectSimilarEdges=false</c>.
    /// </remarks>
    public static string? ExpansionAdvisory(int seedEdgeCount, int expandedEdgeCount, string operationNoun)
    {
        // Shrinkage or no growth needs no advisory.
        if (expandedEdgeCount <= seedEdgeCount)
            return null;

        return
            $"selectSimilarEdges expanded {seedEdgeCount} seed edge(s) to {expandedEdgeCount} " +
            $"parallel edges. If you meant to {operationNoun} only the selected edge(s), re-run " +
            $"with selectSimilarEdges=false.";
    }
}
