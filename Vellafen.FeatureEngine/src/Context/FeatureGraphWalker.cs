namespace Vellafen.FeatureEngine.Context;

using System.Collections.Generic;

/// <summary>
/// Depth-bounded breadth-first walk over a feature-relation graph.
/// The walk itself is pure BFS; resolving the neighbours of a feature lives in the
/// <see cref="IFeatureGraphSource{TNode}"/> supplied by the caller, which keeps this
/// testable without Windows/COM.
/// </summary>
public static class FeatureGraphWalker
{
    /// <summary>
    /// Breadth-first walk from <paramref name="root"/> in the given direction.
    /// </summary>
    /// <param name="root">Starting feature. A cycle back to it dedups out.</param>
    /// <param name="source">Direction-agnostic neighbour enumerator over the host document.</param>
    /// <param name="direction">
    /// Direction passed to the source's neighbour enumeration; see the source implementation
    /// for the direction/API mapping.
    /// </param>
    /// <param name="maxDepth">
    /// Maximum BFS level to scan (children-of-children). Visited nodes are tracked so a
    /// revisited feature is not walked again.
    /// </param>
    /// <param name="maxNodes">Stop after this many related features; sets <see cref="FeatureRelationWalk.Truncated"/>.</param>
    public static FeatureRelationWalk Walk<TNode>(
        TNode root,
        IFeatureGraphSource<TNode> source,
        FeatureGraphDirection direction,
        int maxDepth,
        int maxNodes)
    {
        if (source is null)
        {
            throw new System.ArgumentNullException(nameof(source));
        }
        // A null root yields a not-found result with an empty name instead of throwing.
        if (root is null)
        {
            return FeatureRelationWalk.NotFound(string.Empty, direction);
        }

        FeatureGraphNodeInfo rootInfo = source.Describe(root);

        // Identity dedups the root and any revisited node; names are a secondary guard.
        var visited = new VisitedFeatures();
        visited.Add(rootInfo);

        var related = new List<RelatedFeature>();
        var frontier = new List<(TNode Node, string Name)> { (root, rootInfo.Name) };
        bool truncated = false;
        int depthScanned = 0;

        // maxDepth of zero or less scans nothing and returns an empty, untruncated result.
        for (int depth = 1; depth <= maxDepth && frontier.Count > 0; depth++)
        {
            var next = new List<(TNode Node, string Name)>();
            foreach ((TNode node, string name) in frontier)
            {
                foreach (TNode adjacent in source.Adjacent(node, direction))
                {
                    FeatureGraphNodeInfo info = source.Describe(adjacent);
                    // Marking a node visited before the cap check means the node that hits the cap
                    // is recorded but never returned.
                    if (!visited.Add(info))
                    {
                        continue;
                    }
                    // The cap is checked after dedup, so already-visited neighbours never trigger
                    // truncation; with maxNodes 0 the first new neighbour truncates.
                    if (related.Count >= maxNodes)
                    {
                        // Unexplored on-graph nodes remain beyond the cap — flag the walk
                        // as incomplete rather than silently returning a trimmed set.
                        truncated = true;
                        break;
                    }
                    // The parent's name is stored as Via, which PathTo follows back to the root.
                    related.Add(new RelatedFeature(info.Name, info.TypeName, info.IsSketch, depth, name));
                    next.Add((adjacent, info.Name));
                    depthScanned = depth;
                }

                if (truncated)
                {
                    break;
                }
            }

            if (truncated)
            {
                break;
            }
            frontier = next;

            // Stopped at the depth cap with nodes still left to expand.
            if (frontier.Count > 0 && depth == maxDepth)
            {
                truncated = true;
            }
        }

        return new FeatureRelationWalk(rootInfo.Name, true, direction, related)
        {
            DepthScanned = depthScanned,
            Truncated = truncated,
        };
    }

    // ---- visited-node tracking ------------------------------------------------
    // A node is identified by its feature identity and by its name. A node counts as new only
    // when neither key was seen before; a node with neither key is always treated as new.
    private sealed class VisitedFeatures
    {
        private readonly HashSet<string> _names = new(System.StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<long> _identities = new();

        /// <summary>True if the node is new — neither its name nor its identity was seen before.</summary>
        public bool Add(FeatureGraphNodeInfo info)
        {
            bool hasName = !string.IsNullOrEmpty(info.Name);
            // An identity of zero is treated as absent.
            bool hasIdentity = info.Identity != 0;
            if (!hasName && !hasIdentity)
            {
                // A node with neither key can't be deduped; treat it as new (BFS depth bounds terminate it).
                return true;
            }

            // Both sets are updated even when one key is already known, so a node sharing only its
            // name with a visited node is rejected.
            bool nameNew = !hasName || _names.Add(info.Name);
            bool identityNew = !hasIdentity || _identities.Add(info.Identity);
            return nameNew && identityNew;
        }
    }
}
