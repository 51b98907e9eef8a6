/*
 * Caches per-document baselines in memory, keyed case-insensitively by document id, with every
 * read and write under one lock. Put stamps each entry with the document's current modify
 * generation. Get evicts and returns null if that generation has since changed, or if the file's
 * write-time and length revision no longer matches. MarkModified bumps the generation and drops
 * the entry, while Invalidate forgets both. A closed record hierarchy describes a save-then-close
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// In-process cache of extracted baselines keyed by stable SolidWorks DocumentId.
    /// Invalidation: file last-write ticks and length + optional in-process save bump (MarkModified).
    /// </summary>
    public sealed class DocumentBaselineCache
    {
        /// <summary>
        /// Snapshot of one document. ModifyGeneration holds the generation current when Put stored
        /// it.
        /// </summary>
        public sealed class DocumentBaseline
        {
            public string DocId { get; set; } = "";
            public string? FilePath { get; set; }
            public Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.MetadataModel? DocMeta { get; set; }
            public LightStats? LightStats { get; set; }
            public string? DocRevision { get; set; }
            public string? ActiveConfiguration { get; set; }
            public long ModifyGeneration { get; set; }
        }

        public sealed class LightStats
        {
            public int RootNodeCount { get; set; }
            public int? RecursiveComponentCount { get; set; }
            public Dictionary<string, int>? CountByTypeName { get; set; }
        }

        private readonly object _lock = new();
        private readonly Dictionary<string, DocumentBaseline> _cache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept apart from _cache so a generation survives entry eviction and is picked up by the
        /// next Put.
        /// </summary>
        private readonly Dictionary<string, long> _modifyGeneration = new(StringComparer.OrdinalIgnoreCase);

        public void Put(string docId, string? filePath, Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.MetadataModel? docMeta, LightStats? lightStats, string? docRevision, string? activeConfig)
        {
            if (string.IsNullOrWhiteSpace(docId)) return;
            lock (_lock)
            {
                // A document never marked modified reads as generation 0.
                _modifyGeneration.TryGetValue(docId, out var g);
                _cache[docId] = new DocumentBaseline
                {
                    DocId = docId,
                    FilePath = filePath,
                    DocMeta = docMeta,
                    LightStats = lightStats,
                    DocRevision = docRevision,
                    ActiveConfiguration = activeConfig,
                    ModifyGeneration = g,
                };
            }
        }

        public DocumentBaseline? Get(string? docId)
        {
            if (string.IsNullOrWhiteSpace(docId)) return null;
            lock (_lock)
            {
                if (!_cache.TryGetValue(docId, out var b)) return null;
                _modifyGeneration.TryGetValue(docId, out var g);
                // An entry stored under an older generation is evicted instead of returned.
                if (g != b.ModifyGeneration)
                {
                    _cache.Remove(docId);
                    return null;
                }

                // The revision check runs only when both a revision and a path were stored. A null
                // recomputed revision (blank path) keeps the entry.
                if (!string.IsNullOrEmpty(b.DocRevision) && !string.IsNullOrEmpty(b.FilePath))
                {
                    // If reading the file fails, ComputeDocRevision returns "0:0", which differs
                    // from any stored real revision and so evicts.
                    var now = ComputeDocRevision(b.FilePath!);
                    if (now != null && now != b.DocRevision)
                    {
                        _cache.Remove(docId);
                        return null;
                    }
                }

                return b;
            }
        }

        public void MarkModified(string? docId)
        {
            if (string.IsNullOrWhiteSpace(docId)) return;
            lock (_lock)
            {
                _modifyGeneration.TryGetValue(docId, out var g);
                // Starts from 0 when absent, so the first MarkModified makes it 1.
                _modifyGeneration[docId] = g + 1;
                _cache.Remove(docId);
            }
        }

        public void Invalidate(string? docId)
        {
            if (string.IsNullOrWhiteSpace(docId)) return;
            lock (_lock)
            {
                _cache.Remove(docId);
                // Forgetting the generation means the next Put is stamped 0 again.
                _modifyGeneration.Remove(docId);
            }
        }

        public static string? ComputeDocRevision(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return null;
            try
            {
                var fi = new FileInfo(filePath);
                // Invariant culture keeps the text stable across locales. For example, 5 ticks and
                // 4096 bytes give "5:4096". A missing file makes Length throw, which lands in the
                // catch.
                return FormattableString.Invariant($"{fi.LastWriteTimeUtc.Ticks}:{fi.Length}");
            }
            catch
            {
                return "0:0";
            }
        }
    }

    internal abstract record SavedThenClosed
    {
        /// <summary>
        /// The private constructor lets only the nested records derive, making NotSaved and Closed
        /// the whole set of outcomes.
        /// </summary>
        private SavedThenClosed() { }

        public sealed record NotSaved(InPlaceSaved.NotSaved Save) : SavedThenClosed;
        public sealed record Closed(InPlaceSaved.Done Save, DocumentCloseReadback Readback) : SavedThenClosed;
    }
}
