using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One chat's memo of probe results, keyed by tool and canonical input. Document-state answers
/// hold only while their stamp names the current document and <see cref="DocRevision"/>; static
/// answers hold until the chat ends. A change to the document bumps the revision and drops the
/// document-state answers.
/// </summary>
public sealed class ProbeResultCache
{
    /// <summary>Model indexes are keyed by tree content, so documents with one tree share one; the
    /// set is bounded and starts over when full.</summary>
    private const int ModelIndexCapacity = 64;

    private static readonly object ModelIndexGate = new();
    private static readonly Dictionary<string, CadModelIndex> ModelIndexes = new(StringComparer.Ordinal);

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<FeatureTreeNode>> _identityTrees = new(StringComparer.OrdinalIgnoreCase);
    private long _docRevision;
    private long _hits;
    private long _misses;

    /// <summary>The revision of the document state the cached answers belong to.</summary>
    public long DocRevision { get { lock (_gate) return _docRevision; } }

    public long Hits { get { lock (_gate) return _hits; } }

    public long Misses { get { lock (_gate) return _misses; } }

    /// <summary>Whether a tool's answers may be kept at all.</summary>
    public static bool IsCacheable(string toolName) => AgentToolRegistry.IsCacheable(toolName);

    /// <summary>Whether a tool's answers hold across documents and revisions.</summary>
    public static bool IsStaticCacheable(string toolName) => AgentToolRegistry.IsStaticCacheable(toolName);

    /// <summary>
    /// The stored answer for this tool and input, when it still holds: a document-state answer
    /// must be stamped for <paramref name="modelEpoch"/> at <paramref name="docRevision"/>.
    /// </summary>
    public bool TryGet(string toolName, IReadOnlyDictionary<string, object?>? input, Guid modelEpoch, long docRevision,
        out string? json)
    {
        var key = KeyOf(toolName, input);
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var stored)
                && (IsStaticCacheable(toolName)
                    || !VellafenToolResultEpoch.IsDocStatePayloadStale(stored, modelEpoch, docRevision)))
            {
                _hits++;
                json = stored;
                return true;
            }

            _misses++;
            json = null;
            return false;
        }
    }

    /// <summary>Keeps an answer for this tool and input, replacing any earlier one.</summary>
    public void Store(string toolName, IReadOnlyDictionary<string, object?>? input, string json)
    {
        if (string.IsNullOrEmpty(json)) return;
        var key = KeyOf(toolName, input);
        lock (_gate) _entries[key] = json;
    }

    /// <summary>
    /// The document changed: bumps <see cref="DocRevision"/>, drops every document-state answer and
    /// the identity trees, keeps the static answers, and returns the new revision.
    /// </summary>
    public long InvalidateDocState(string reason, string? changedTool = null)
    {
        long revision;
        int dropped;
        lock (_gate)
        {
            revision = ++_docRevision;
            var stale = _entries.Keys.Where(key => !IsStaticCacheable(ToolOf(key))).ToList();
            foreach (var key in stale) _entries.Remove(key);
            dropped = stale.Count;
            _identityTrees.Clear();
        }

        Logger.Debug($"[ProbeCache] doc state invalidated ({reason}{(changedTool is null ? "" : ", tool=" + changedTool)}): " +
                     $"docRev={revision} dropped={dropped}");
        return revision;
    }

    /// <summary>The document's feature tree read once per revision.</summary>
    public List<FeatureTreeNode> GetOrBuildIdentityFeatureTree(string documentKey, Func<List<FeatureTreeNode>> build)
    {
        lock (_gate)
        {
            if (_identityTrees.TryGetValue(documentKey, out var tree)) return tree;
        }

        var built = build();
        lock (_gate) _identityTrees[documentKey] = built;
        return built;
    }

    /// <summary>The model index for a tree content key, built once per process.</summary>
    public static CadModelIndex GetOrBuildModelIndex(string key, Func<CadModelIndex> build)
    {
        lock (ModelIndexGate)
        {
            if (ModelIndexes.TryGetValue(key, out var index)) return index;
        }

        var built = build();
        lock (ModelIndexGate)
        {
            if (ModelIndexes.Count >= ModelIndexCapacity) ModelIndexes.Clear();
            ModelIndexes[key] = built;
        }

        return built;
    }

    /// <summary>Logs the hits and misses one run added.</summary>
    public static void LogRunDelta(ProbeResultCache cache, long hitsAtStart, long missesAtStart, string label)
    {
        var hits = cache.Hits - hitsAtStart;
        var misses = cache.Misses - missesAtStart;
        if (hits == 0 && misses == 0) return;
        Logger.Info($"[ProbeCache] {label}: hits={hits} misses={misses} docRev={cache.DocRevision}");
    }

    private static string KeyOf(string toolName, IReadOnlyDictionary<string, object?>? input)
    {
        var canonical = input is null
            ? "{}"
            : "{" + string.Join(",", input
                  .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                  .Select(pair => JsonConvert.SerializeObject(pair.Key) + ":" + ValueText(pair.Value))) + "}";
        return toolName.ToLowerInvariant() + "\n" + canonical;
    }

    private static string ToolOf(string key) => key.Substring(0, key.IndexOf('\n'));

    private static string ValueText(object? value) => value switch
    {
        JsonElement element => element.GetRawText(),
        _ => JsonConvert.SerializeObject(value),
    };
}
