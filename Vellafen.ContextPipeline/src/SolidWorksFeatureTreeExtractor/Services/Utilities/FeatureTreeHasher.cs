using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

/// <summary>
/// Computes tiered SHA256 hashes for feature tree nodes to detect changes efficiently.
/// Level 1 hash: node metadata + children metadata (for parent change detection)
/// Level N hash: full subtree recursively (for pagination detection)
/// </summary>
public sealed class FeatureTreeHasher
{
    private readonly ILogger<FeatureTreeHasher>? _logger;

    public FeatureTreeHasher(ILogger<FeatureTreeHasher>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Compute Level 1 hash: node metadata + children metadata (one level only).
    /// Used to detect when a specific parent node changed.
    /// </summary>
    public string ComputeLevel1Hash(FeatureTreeNode node)
    {
        // Level 1 input covers the node and only its direct children, so a change deeper down does
        // not alter this hash.
        if (node == null) throw new ArgumentNullException(nameof(node));

        var sb = new StringBuilder();
        // Include StableId so duplicate (Name, Path) nodes are distinguishable.
        sb.Append($"stableId:{node.StableId}|");
        // Fields are written as key:value pairs with separators so adjacent values cannot run
        // together into the same text.
        sb.Append($"path:{node.Path}|");
        sb.Append($"name:{node.Name}|");
        sb.Append($"nodeType:{node.NodeType}|");
        sb.Append($"typeName:{node.TypeName ?? ""}|");
        // Add persistent reference ID if available (more stable across rebuilds)
        if (!string.IsNullOrEmpty(node.PersistentReferenceId))
        {
            sb.Append($"prid:{node.PersistentReferenceId}|");
        }

        if (node.Children != null && node.Children.Count > 0)
        {
            // The child count is written before the children, so adding or removing a child
            // changes the hash even if the text would otherwise line up.
            sb.Append($"children:{node.Children.Count}|");
            foreach (var child in node.Children)
            {
                // Include immediate children metadata
                sb.Append($"childStableId:{child.StableId}|");
                sb.Append($"childName:{child.Name}|childType:{child.NodeType}|childTypeName:{child.TypeName ?? ""};");
                if (!string.IsNullOrEmpty(child.PersistentReferenceId))
                {
                    sb.Append($"prid:{child.PersistentReferenceId};");
                }
            }
        }
        else
        {
            // An empty and a null Children list hash the same.
            sb.Append("children:0|");
        }

        return ComputeHash(sb.ToString());
    }

    /// <summary>
    /// Compute Level N hash: full subtree recursively.
    /// Used to detect when a page of features changed.
    /// </summary>
    public string ComputeFullHash(FeatureTreeNode node)
    {
        if (node == null) throw new ArgumentNullException(nameof(node));

        // Serialize a canonical, key-ordered form for a deterministic hash
        var json = JsonSerializer.Serialize(
            CanonicalizeNode(node),
            new JsonSerializerOptions { WriteIndented = false });
        return ComputeHash(json);
    }

    /// <summary>
    /// Compute Level 1 hashes for all nodes in the tree.
    /// </summary>
    public Dictionary<string, string> ComputeLevel1Hashes(List<FeatureTreeNode> featureTree)
    {
        _logger?.LogDebug("Computing Level 1 hashes for {NodeCount} nodes", featureTree.Count);

        var hashes = new Dictionary<string, string>();
        foreach (var node in featureTree)
        {
            var hash = ComputeLevel1Hash(node);
            // Nodes sharing a StableId overwrite each other, so the result can hold fewer entries
            // than the input list.
            hashes[node.StableId] = hash;
            // Only the first 8 hex characters are logged; Math.Min guards a shorter string.
            _logger?.LogTrace("Computed Level 1 hash for {NodeId} ({NodeName}): {Hash}", node.StableId, node.Name, hash.Substring(0, Math.Min(8, hash.Length)));
        }

        _logger?.LogDebug("Computed {HashCount} Level 1 hashes", hashes.Count);
        return hashes;
    }

    /// <summary>
    /// Compute full subtree hashes for all nodes in the tree.
    /// </summary>
    public Dictionary<string, string> ComputeFullHashes(List<FeatureTreeNode> featureTree)
    {
        _logger?.LogDebug("Computing full subtree hashes for {NodeCount} nodes", featureTree.Count);

        var hashes = new Dictionary<string, string>();
        foreach (var node in featureTree)
        {
            var hash = ComputeFullHash(node);
            hashes[node.StableId] = hash;
            _logger?.LogTrace("Computed full hash for {NodeId} ({NodeName}): {Hash}", node.StableId, node.Name, hash.Substring(0, Math.Min(8, hash.Length)));
        }

        _logger?.LogDebug("Computed {HashCount} full subtree hashes", hashes.Count);
        return hashes;
    }

    /// <summary>
    /// Compute SHA256 hash and return as hex string.
    /// </summary>
    private static string ComputeHash(string input)
    {
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        var hashBytes = sha256.ComputeHash(bytes);
        // Lowercase hex of SHA-256: always 64 characters.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    private static SortedDictionary<string, object?> CanonicalizeNode(FeatureTreeNode node)
    {
        return new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["id"] = node.Id,
            ["stableId"] = node.StableId,
            ["path"] = node.Path,
            ["name"] = node.Name,
            ["nodeType"] = node.NodeType,
            ["typeName"] = node.TypeName,
            ["persistentReferenceId"] = node.PersistentReferenceId,
            ["properties"] = CanonicalizeValue(node.Properties),
            ["children"] = node.Children == null
                ? null
                : node.Children.Select(CanonicalizeNode).ToList()
        };
    }

    private static object? CanonicalizeValue(object? value)
    {
        if (value == null) return null;

        // Prefer stable primitives
        if (value is string or bool) return value;
        if (value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal)
            return value;

        // IDictionary<string, object?> (common in our reflection/interop payloads)
        if (value is IDictionary<string, object?> genericDict)
        {
            var ordered = new SortedDictionary<string, object?>(StringComparer.Ordinal);
            foreach (var kvp in genericDict.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                ordered[kvp.Key] = CanonicalizeValue(kvp.Value);
            }
            return ordered;
        }

        // IDictionary (non-generic)
        if (value is IDictionary dict)
        {
            var ordered = new SortedDictionary<string, object?>(StringComparer.Ordinal);
            // Keys are ordered by their string form; two keys with the same text collapse into one
            // entry and the later one wins.
            var keys = dict.Keys.Cast<object?>()
                .OrderBy(k => k?.ToString() ?? "", StringComparer.Ordinal);
            foreach (var key in keys)
            {
                // A null key is stored under the empty string with a null value.
                ordered[key?.ToString() ?? ""] = key == null ? null : CanonicalizeValue(dict[key]);
            }
            return ordered;
        }

        // IEnumerable (arrays/lists), but exclude string (already handled above)
        if (value is IEnumerable enumerable && value is not string)
        {
            var list = new List<object?>();
            // Element order is kept as given, so a reordered list produces a different hash.
            foreach (var item in enumerable)
            {
                list.Add(CanonicalizeValue(item));
            }
            return list;
        }

        // A FeatureTreeNode is enumerable only if its type implements IEnumerable; otherwise this
        // check is reached and the node is canonicalized in full.
        if (value is FeatureTreeNode childNode) return CanonicalizeNode(childNode);
        // Fallback: stringify unknown types deterministically
        return value.ToString();
    }
}
