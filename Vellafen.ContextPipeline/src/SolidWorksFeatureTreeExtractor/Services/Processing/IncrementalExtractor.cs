using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Processing;

/// <summary>
/// Performs incremental updates to feature trees by comparing hashes and only replacing changed branches.
/// </summary>
public sealed class IncrementalExtractor
{
    private readonly FeatureTreeExtractor _extractor;
    private readonly FeatureTreeHasher _hasher;
    private readonly ILogger<IncrementalExtractor>? _logger;

    public IncrementalExtractor(
        FeatureTreeExtractor extractor,
        FeatureTreeHasher hasher,
        ILogger<IncrementalExtractor>? logger = null)
    {
        _extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _logger = logger;
    }

    /// <summary>
    /// Performs an incremental update by comparing hashes and only replacing changed segments of the feature tree.
    /// Operates on complete feature tree segments (root node + all descendants).
    /// </summary>
    /// <param name="modelDoc">Current model document.</param>
    /// <param name="previousSnapshot">Previous feature tree snapshot.</param>
    /// <returns>Result holding the updated feature tree document and its hashes.</returns>
    public IncrementalUpdateResult Update(IModelDoc2 modelDoc, FeatureTreeSnapshot previousSnapshot)
    {
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));
        if (previousSnapshot == null)
            throw new ArgumentNullException(nameof(previousSnapshot));

        _logger?.LogDebug("Starting incremental update. Previous snapshot has {SegmentCount} root segments", 
            previousSnapshot.Tree.FeatureTree.Count);

        // Step 1: Extract Level 1 tree (root nodes + direct children only)
        _logger?.LogDebug("Extracting Level 1 tree (root + direct children only)...");
        var level1Stopwatch = DateTime.UtcNow;
        var level1Tree = _extractor.ExtractLevel1(modelDoc);
        var level1Duration = DateTime.UtcNow - level1Stopwatch;
        _logger?.LogDebug("Level 1 extraction completed in {Duration}ms. Found {NodeCount} root nodes", 
            level1Duration.TotalMilliseconds, level1Tree.Count);

        // Step 2: Compute Level 1 hashes
        _logger?.LogDebug("Computing Level 1 hashes...");
        var hashStopwatch = DateTime.UtcNow;
        var currentLevel1Hashes = _hasher.ComputeLevel1Hashes(level1Tree);
        var hashDuration = DateTime.UtcNow - hashStopwatch;
        _logger?.LogDebug("Level 1 hash computation completed in {Duration}ms", hashDuration.TotalMilliseconds);

        // Step 3: Compare hashes node-by-node to identify changed segments (root-level only)
        _logger?.LogDebug("Comparing Level 1 hashes with previous snapshot...");
        var changedSegmentIds = new List<string>();
        var unchangedSegmentIds = new List<string>();
        var newSegmentIds = new List<string>();
        var deletedSegmentIds = new List<string>();

        // Compare each root node in the new tree
        foreach (var kvp in currentLevel1Hashes)
        {
            var stableId = kvp.Key;
            var currentHash = kvp.Value;

            // Find matching root node in previous snapshot by StableId
            var previousNode = previousSnapshot.Tree.FeatureTree
                .FirstOrDefault(n => n.StableId == stableId);

            if (previousNode == null)
            {
                // New root segment - doesn't exist in previous snapshot
                newSegmentIds.Add(stableId);
                changedSegmentIds.Add(stableId);
                _logger?.LogDebug("New segment detected: {StableId}", stableId);
                continue;
            }

            // Compare Level 1 hashes: current node hash vs previous snapshot hash
            var previousLevel1Hash = previousSnapshot.Level1Hashes.GetValueOrDefault(stableId);

            // A missing stored hash counts as changed, so a snapshot whose Level1Hashes lack an id
            // forces that segment to be re-extracted. Hashes compare case-insensitively, so hex
            // strings differing only in letter case match.
            if (previousLevel1Hash == null || 
                !previousLevel1Hash.Equals(currentHash, StringComparison.OrdinalIgnoreCase))
            {
                // Root node hash changed - this segment needs updates
                changedSegmentIds.Add(stableId);
                _logger?.LogDebug("Segment changed: {StableId} ({NodeName})", stableId, previousNode.Name);
            }
            else
            {
                // Hashes match - this segment is unchanged
                unchangedSegmentIds.Add(stableId);
            }
        }

        // Check for deleted segments (exist in previous but not in current)
        foreach (var previousNode in previousSnapshot.Tree.FeatureTree)
        {
            if (!currentLevel1Hashes.ContainsKey(previousNode.StableId))
            {
                deletedSegmentIds.Add(previousNode.StableId);
                // Deleted ids go into changedSegmentIds too, so the replacement loop below removes
                // them; they are absent from level1Tree, which routes them to RemoveSegment.
                changedSegmentIds.Add(previousNode.StableId);
                _logger?.LogDebug("Segment deleted: {StableId} ({NodeName})", 
                    previousNode.StableId, previousNode.Name);
            }
        }

        // Exclude newSegmentIds and deletedSegmentIds from existingChangedSegmentIds
        var existingChangedSegmentIds = changedSegmentIds
            .Except(newSegmentIds)
            .Except(deletedSegmentIds)
            .Distinct()
            .ToList();
        
        _logger?.LogInformation(
            "Hash comparison completed: {AffectedCount} affected ({ExistingChangedCount} existing-changed, {NewCount} new, {DeletedCount} deleted), {UnchangedCount} unchanged",
            changedSegmentIds.Count, existingChangedSegmentIds.Count, newSegmentIds.Count, deletedSegmentIds.Count, unchangedSegmentIds.Count);

        // Step 4: Replace changed segments with freshly extracted ones
        _logger?.LogDebug("Re-extracting {ChangedCount} changed segments...", changedSegmentIds.Count);
        
        // Start with a copy of the previous tree structure (for unchanged segments)
        var updatedTree = CloneTree(previousSnapshot.Tree.FeatureTree);
        
        // Extract full tree once to get all changed segments
        _logger?.LogDebug("Extracting full tree for segment replacement...");
        var fullTreeStopwatch = DateTime.UtcNow;
        // The full tree is extracted once even if only one segment changed, so the incremental
        // path still pays for a complete extraction; it saves only the merge work.
        var fullTree = _extractor.Extract(modelDoc);
        // Filter out empty StableId before creating dictionary
        var fullTreeSegments = fullTree.FeatureTree
            .Where(n => !string.IsNullOrWhiteSpace(n.StableId))
            .ToDictionary(n => n.StableId, n => n);
        var fullTreeDuration = DateTime.UtcNow - fullTreeStopwatch;
        _logger?.LogDebug("Full tree extraction completed in {Duration}ms", fullTreeDuration.TotalMilliseconds);
        
        // Now replace only the changed segments
        foreach (var changedId in changedSegmentIds)
        {
            // A changed id missing from the level-1 tree is treated as deleted; the level-1 and
            // full extractions are separate calls, so a root present in one but not the other
            // lands in the warning or removal branch.
            var changedNode = level1Tree.FirstOrDefault(n => n.StableId == changedId);
            if (changedNode != null)
            {
                // Segment exists in the current tree - replace it
                var extractedSegmentForReplacement = fullTreeSegments.GetValueOrDefault(changedId);

                if (extractedSegmentForReplacement != null && updatedTree != null)
                {
                    _logger?.LogDebug("Replacing segment: {NodeId} ({NodeName})", changedId, changedNode.Name);
                    // New roots are appended here; the root list is reordered to the current
                    // feature order after all segments are merged.
                    if (newSegmentIds.Contains(changedId))
                        updatedTree.Add(CloneNode(extractedSegmentForReplacement));
                    else
                        ReplaceSegment(updatedTree, changedId, extractedSegmentForReplacement);
                }
                else
                {
                    _logger?.LogWarning("Could not find matching segment in full tree for {NodeId}", changedId);
                }
            }
            else if (updatedTree != null)
            {
                // Deleted segment - remove from tree
                _logger?.LogDebug("Removing deleted segment: {NodeId}", changedId);
                RemoveSegment(updatedTree, changedId);
            }
        }
        
        // Put root segments in the current model's feature order
        var rootOrder = level1Tree.Select(n => n.StableId).ToList();
        updatedTree = updatedTree
            .OrderBy(n => { var index = rootOrder.IndexOf(n.StableId); return index < 0 ? int.MaxValue : index; })
            .ToList();

        // Step 5: Recompute hashes for the updated tree
        _logger?.LogDebug("Recomputing hashes for updated tree...");
        var recomputeStopwatch = DateTime.UtcNow;
        // Hashes are recomputed from the merged tree rather than reused from the level-1 pass, so
        // stored hashes describe exactly the nodes in the result.
        var finalLevel1Hashes = _hasher.ComputeLevel1Hashes(updatedTree);
        var finalFullHashes = _hasher.ComputeFullHashes(updatedTree);
        var recomputeDuration = DateTime.UtcNow - recomputeStopwatch;
        _logger?.LogDebug("Hash recomputation completed in {Duration}ms", recomputeDuration.TotalMilliseconds);

        var result = new IncrementalUpdateResult
        {
            ChangedSegmentIds = changedSegmentIds,
            UnchangedSegmentIds = unchangedSegmentIds,
            UpdatedTree = new FeatureTreeDocument
            {
                Metadata = previousSnapshot.Tree.Metadata,
                FeatureTree = updatedTree
            },
            Level1Hashes = finalLevel1Hashes,
            FullHashes = finalFullHashes
        };

        return result;
    }

    /// <summary>
    /// Performs a full extraction (used as fallback when incremental update is not possible).
    /// </summary>
    public FeatureTreeDocument FullExtract(IModelDoc2 modelDoc)
    {
        return _extractor.Extract(modelDoc);
    }

    /// <summary>
    /// Determines if an incremental update is worthwhile based on the number of changed segments.
    /// </summary>
    public bool ShouldUseIncremental(FeatureTreeSnapshot? previousSnapshot, int changedSegmentCount)
    {
        // Without a previous snapshot, or with zero roots, there is nothing to compare and the
        // ratio below would divide by zero.
        if (previousSnapshot == null || previousSnapshot.Tree.FeatureTree.Count == 0)
        {
            _logger?.LogDebug("ShouldUseIncremental: false (no previous snapshot or empty tree)");
            return false;
        }

        // If more than 50% of the tree changed, incremental might not be worth it
        var totalSegments = previousSnapshot.Tree.FeatureTree.Count;
        // The ratio can exceed 1 because new and deleted roots both count; for example 3 changed
        // of 4 previous roots gives 0.75, which is not incremental.
        var changeRatio = (double)changedSegmentCount / totalSegments;
        
        // The threshold is strict: 2 changed of 4 gives exactly 0.5 and returns false.
        var shouldUse = changeRatio < 0.5;
        _logger?.LogDebug("ShouldUseIncremental: {ShouldUse} (changed: {ChangedCount}/{TotalCount} = {ChangeRatio:P0})", 
            shouldUse, changedSegmentCount, totalSegments, changeRatio);
        
        return shouldUse;
    }

    /// <summary>
    /// Checks if two nodes match using StableId (primary) or PersistentReferenceId (fallback).
    /// </summary>
    private bool NodesMatch(FeatureTreeNode node1, FeatureTreeNode node2, bool compareChildren = true)
    {
        // Primary: match by StableId
        if (!string.IsNullOrWhiteSpace(node1.StableId) && !string.IsNullOrWhiteSpace(node2.StableId))
        {
            return node1.StableId == node2.StableId;
        }

        // Fallback: match by PersistentReferenceId if both have it
        if (!string.IsNullOrEmpty(node1.PersistentReferenceId) && !string.IsNullOrEmpty(node2.PersistentReferenceId))
        {
            return node1.PersistentReferenceId == node2.PersistentReferenceId;
        }

        // If no stable identifiers, check if the children count matches
        if (compareChildren)
        {
            var children1Count = node1.Children?.Count ?? 0;
            var children2Count = node2.Children?.Count ?? 0;
            if (children1Count != children2Count)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Creates a deep copy of a feature tree.
    /// </summary>
    private List<FeatureTreeNode> CloneTree(List<FeatureTreeNode> tree)
    {
        var cloned = new List<FeatureTreeNode>();
        foreach (var node in tree)
        {
            cloned.Add(CloneNode(node));
        }
        return cloned;
    }

    /// <summary>
    /// Creates a deep copy of a feature tree node.
    /// </summary>
    private FeatureTreeNode CloneNode(FeatureTreeNode node)
    {
        return new FeatureTreeNode
        {
            Id = node.Id,
            StableId = node.StableId,
            Path = node.Path,
            Name = node.Name,
            NodeType = node.NodeType,
            TypeName = node.TypeName,
            PersistentReferenceId = node.PersistentReferenceId,
            Properties = new Dictionary<string, object>(node.Properties),
            Children = node.Children != null ? CloneTree(node.Children) : null
        };
    }

    /// <summary>
    /// Replaces a segment (node and its children) in the tree with a new segment.
    /// </summary>
    private void ReplaceSegment(List<FeatureTreeNode> tree, string segmentStableId, FeatureTreeNode newSegment)
    {
        for (int i = 0; i < tree.Count; i++)
        {
            if (tree[i].StableId == segmentStableId)
            {
                // Replacement swaps the whole node, so the previous children are dropped and the
                // fresh branch's descendants take their place; only the first match is replaced,
                // and a match at root level ends the search before descending.
                tree[i] = CloneNode(newSegment);
                return;
            }

            if (tree[i].Children != null)
            {
                // Recursion keeps going after a nested replacement because the call gives no
                // signal back; with a unique StableId at most one node changes, but a duplicate id
                // elsewhere in another branch would also be replaced.
                ReplaceSegment(tree[i].Children, segmentStableId, newSegment);
            }
        }
    }

    /// <summary>
    /// Removes a segment from the tree.
    /// </summary>
    private void RemoveSegment(List<FeatureTreeNode> tree, string segmentStableId)
    {
        // Walking backwards keeps earlier indices valid after RemoveAt; the loop still returns on
        // the first root-level hit, while nested removals continue through the rest of the list.
        for (int i = tree.Count - 1; i >= 0; i--)
        {
            if (tree[i].StableId == segmentStableId)
            {
                tree.RemoveAt(i);
                return;
            }

            if (tree[i].Children != null)
            {
                RemoveSegment(tree[i].Children, segmentStableId);
            }
        }
    }
}

/// <summary>
/// Result of an incremental update operation.
/// </summary>
public sealed class IncrementalUpdateResult
{
    /// <summary>
    /// List of segment StableIds that changed.
    /// </summary>
    public List<string> ChangedSegmentIds { get; set; } = new();

    /// <summary>
    /// List of segment StableIds that remained unchanged.
    /// </summary>
    public List<string> UnchangedSegmentIds { get; set; } = new();

    /// <summary>
    /// Updated feature tree document.
    /// </summary>
    public FeatureTreeDocument UpdatedTree { get; set; } = new();

    /// <summary>
    /// Level 1 hashes for the entire updated tree.
    /// </summary>
    public Dictionary<string, string> Level1Hashes { get; set; } = new();

    /// <summary>
    /// Full hashes for the entire updated tree.
    /// </summary>
    public Dictionary<string, string> FullHashes { get; set; } = new();
}

/// <summary>
/// Represents a snapshot of a feature tree with its hashes.
/// </summary>
public sealed class FeatureTreeSnapshot
{
    /// <summary>
    /// Version of the snapshot format.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;

    /// <summary>
    /// Timestamp when the snapshot was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Path to the document this snapshot is for.
    /// </summary>
    public string DocumentPath { get; set; } = "";

    /// <summary>
    /// Last modified time of the document when snapshot was created (if available).
    /// </summary>
    public DateTime? DocumentModifiedTime { get; set; }

    /// <summary>
    /// The feature tree document.
    /// </summary>
    public FeatureTreeDocument Tree { get; set; } = new();

    /// <summary>
    /// Level 1 hashes for quick segment comparison.
    /// </summary>
    public Dictionary<string, string> Level1Hashes { get; set; } = new();

    /// <summary>
    /// Full hashes for detailed comparison.
    /// </summary>
    public Dictionary<string, string> FullHashes { get; set; } = new();
}
