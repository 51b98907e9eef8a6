using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The outcome of resolving edge PIDs and/or an edge selector to concrete edges. <see cref="Edges"/> and
/// <see cref="EdgePids"/> are aligned by index.
/// </summary>
public sealed record EdgeResolution
{
    public bool Success { get; init; }
    public IReadOnlyList<IEdge> Edges { get; init; } = Array.Empty<IEdge>();
    public IReadOnlyList<string> EdgePids { get; init; } = Array.Empty<string>();
    public string? Selector { get; init; }
    public int MatchedCount { get; init; }
    /// <summary>
    /// Starts at 1, so a resolution that never sets it reports a single tied candidate rather than
    /// none.
    /// </summary>
    public int TiedCount { get; init; } = 1;
    public bool Ambiguous { get; init; }
    public IReadOnlyList<EdgeTopologyInfo> Candidates { get; init; } = Array.Empty<EdgeTopologyInfo>();
    public string? EdgePidMalformedReason { get; init; }
    /// <summary>True when the supplied edge PIDs could not be used and the selector chose the edges instead.</summary>
    public bool SubstitutedForUnusablePid { get; init; }
    /// <summary>True when the topology walk stopped early, so the pick came from a partial inventory.</summary>
    public bool InventoryTruncated { get; init; }
    /// <summary>
    /// Carries the failure explanation when built through Fail; empty otherwise.
    /// </summary>
    public string Diag { get; init; } = "";

    /// <summary>
    /// Only Success and Diag are set; Edges and EdgePids stay empty, so Summary reports 0 edges.
    /// </summary>
    public static EdgeResolution Fail(string diag) => new() { Success = false, Diag = diag };

    /// <summary>One-line, human-readable description of what was targeted, with any warnings appended.</summary>
    public string Summary()
    {
        // A blank or whitespace-only selector falls back to the generic target wording.
        string target = string.IsNullOrWhiteSpace(Selector) ? "edge(s)" : $"'{Selector}' edge(s)";
        string count = Edges.Count == 1 ? "1 edge" : $"{Edges.Count} edges";
        string substitutionWarning = SubstitutedForUnusablePid
            ? " WARNING: the edge PIDs supplied could not be used, so the edges were re-resolved from the selector — they are NOT the edges that were verified earlier. Confirm they are the intended ones."
            : "";
        string truncationNote = InventoryTruncated
            ? " NOTE: the topology walk was truncated, so this pick was made from a PARTIAL edge inventory."
            : "";
        // Example: 2 edges picked from 5 matches reads "Targeted 'all sharp' edge(s): 2 edges of 5
        // matching the selector."
        return $"Targeted {target}: {count} of {MatchedCount} matching the selector.{substitutionWarning}{truncationNote}";
    }

    /// <summary>
    /// Machine-readable counterpart of Summary; candidates and diagnostics are not included.
    /// </summary>
    public Dictionary<string, object?> ToResultDetail() => new()
    {
        ["selector"] = Selector,
        ["edgeCount"] = Edges.Count,
        ["matchedCount"] = MatchedCount,
        ["substitutedForUnusablePid"] = SubstitutedForUnusablePid,
        ["inventoryTruncated"] = InventoryTruncated,
    };
}
