namespace Vellafen.FeatureEngine.Context;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Result of a depth-bounded BFS feature-relation walk (<see cref="FeatureGraphWalker.Walk{TNode}"/>).
/// Describes which features feed into, or depend on, a named feature.
/// </summary>
public sealed record FeatureRelationWalk(
    string FeatureName,
    bool FeatureFound,
    FeatureGraphDirection Direction,
    IReadOnlyList<RelatedFeature> Related)
{
    /// <summary>Number of related features found (the root feature itself is excluded).</summary>
    public int Count => Related.Count;

    /// <summary>Deepest BFS level at which a related feature was found (1 = direct neighbours only).</summary>
    public int DepthScanned { get; init; }

    /// <summary>
    /// True if the walk stopped early at the node cap or ran out of depth
    /// while unexplored neighbours remained. When true, <see cref="Related"/> is
    /// incomplete.
    /// </summary>
    public bool Truncated { get; init; }

    /// <summary>Related features that are 2D sketches.</summary>
    public IEnumerable<RelatedFeature> Sketches => Related.Where(r => r.IsSketch);

    /// <summary>The related feature with this name, case-insensitively, or <c>null</c>.</summary>
    public RelatedFeature? Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        // Trimmed so padded input still matches stored names; comparison ignores case.
        var needle = name.Trim();
        return Related.FirstOrDefault(r =>
            string.Equals(r.Name, needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reconstructs the chain from the root feature to a related feature by
    /// following <see cref="RelatedFeature.Via"/>, root-first and ending at
    /// <paramref name="name"/> (e.g. root → sketch → boss-extrude). Empty when the
    /// feature is absent.
    /// </summary>
    public IReadOnlyList<string> PathTo(string name)
    {
        RelatedFeature? target = Find(name);
        if (target is null)
        {
            return Array.Empty<string>();
        }

        // Later entries with the same name overwrite earlier ones, so the last duplicate's Via is
        // used.
        var viaByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (RelatedFeature related in Related)
        {
            viaByName[related.Name] = related.Via;
        }

        var path = new List<string> { target.Name };
        string? via = target.Via;
        // The length bound stops the loop if Via links form a cycle that never reaches the root; a
        // chain has at most Related.Count + 1 names.
        while (!string.IsNullOrEmpty(via) && path.Count <= Related.Count + 1)
        {
            path.Add(via);
            // Root-level features carry the root's name as Via, so reaching it ends the chain.
            if (string.Equals(via, FeatureName, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            // A Via naming no related feature ends the chain, so the path may not start at the
            // root.
            via = viaByName.TryGetValue(via, out string? next) ? next : null;
        }

        // The chain is built target-first; reversing makes it root-first.
        path.Reverse();
        return path;
    }

    /// <summary>Walk result for a root feature that could not be located in the document.</summary>
    public static FeatureRelationWalk NotFound(string featureName, FeatureGraphDirection direction) =>
        new(featureName, FeatureFound: false, direction, Array.Empty<RelatedFeature>());
}
