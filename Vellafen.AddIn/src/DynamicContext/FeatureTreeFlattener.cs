using System;
using System.Collections.Generic;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Walks a <see cref="FeatureTreeNode"/> snapshot into the ordered list the timeline renders.
///
/// The projection must be consumed in walk order, not a sorted view: every consumer
/// iterates the returned list directly.
/// </summary>
public static class FeatureTreeFlattener
{
    /// <summary>
    /// Flattens the snapshot into an ordered, de-duplicated list.
    ///
    /// Sketch-internal nodes are dropped before the walk descends. One row per persistent id.
    /// </summary>
    public static List<FeatureTreeNode> Flatten(List<FeatureTreeNode>? roots)
    {
        List<FeatureTreeNode> ordered = new List<FeatureTreeNode>();
        // Walk fills the list in tree order; de-duplication runs afterwards so the first row in
        // that order is the one kept.
        Walk(roots, ordered);

        // The same persistent id can appear more than once; keep the first row for each.
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        List<FeatureTreeNode> deduped = new List<FeatureTreeNode>(ordered.Count);
        foreach (FeatureTreeNode node in ordered)
        {
            // Nodes without a persistent id are always kept, so several id-less rows can remain.
            string id = node.PersistentReferenceId ?? "";
            if (id.Length == 0 || seen.Add(id))
            {
                deduped.Add(node);
            }
        }

        return deduped;
    }

    private static void Walk(List<FeatureTreeNode>? nodes, List<FeatureTreeNode> sink)
    {
        if (nodes == null)
        {
            return;
        }

        foreach (FeatureTreeNode node in nodes)
        {
            // Sketch-internal nodes are skipped along with their whole subtree.
            if (IsSketchInternal(node))
            {
                continue;
            }

            sink.Add(node);
            // Container and scene-helper nodes are listed but not descended into.
            if (!FeatureTreeScaffold.IsContainerOrSceneNode(node.TypeName ?? node.NodeType))
            {
                Walk(node.Children, sink);
            }
        }
    }

    private static bool IsSketchInternal(FeatureTreeNode node)
    {
        // "__Entities" matches the name in any letter case.
        if (string.Equals(node.Name, "__Entities", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string type = node.TypeName ?? node.NodeType;
        return string.Equals(type, "SketchSegment", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "SketchPoint", System.StringComparison.OrdinalIgnoreCase);
    }
}
