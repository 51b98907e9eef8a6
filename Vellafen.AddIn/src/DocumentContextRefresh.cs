using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core
{
    // The eager warm of a document's model context: a light baseline on open, plus the
    // RAG extraction when the account's index admits it. The cap/kind predicates are
    // EagerDocumentWarmPolicy.
    internal sealed class DocumentContextRefresh
    {
        /// <summary>
        /// Caps the whole chunk list, not only feature chunks: the document chunk counts toward the
        /// 400, so at most 399 feature chunks follow it.
        /// </summary>
        private const int MaxFeatureChunks = 400;
        /// <summary>
        /// Applies only when FeatureDetailsProjection gives no parameters for a node; then at most
        /// 8 scalar properties are written.
        /// </summary>
        private const int MaxScalarFactsPerChunk = 8;

        private readonly UnrequestedModelReads _reads;
        private readonly DocumentBaselineCache _baselineCache;
        private readonly RagClient _ragClient;
        private readonly RagIndexAdmission _ragAdmission;
        private readonly TimeProvider _clock;

        // Process-lifetime record of the (document, revision) pairs already indexed; a repeat open
        // of an unchanged file is then a no-op rather than a network round-trip.
        private readonly HashSet<string> _indexedRevisions = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards _indexedRevisions, which is touched from the STA caller and from the Task.Run
        /// continuation that releases a revision.
        /// </summary>
        private readonly object _ragIndexLock = new object();

        internal DocumentContextRefresh(
            UnrequestedModelReads reads,
            DocumentBaselineCache baselineCache,
            RagClient ragClient,
            RagIndexAdmission ragAdmission,
            TimeProvider clock)
        {
            _reads = reads ?? throw new ArgumentNullException(nameof(reads));
            _baselineCache = baselineCache ?? throw new ArgumentNullException(nameof(baselineCache));
            _ragClient = ragClient ?? throw new ArgumentNullException(nameof(ragClient));
            _ragAdmission = ragAdmission ?? throw new ArgumentNullException(nameof(ragAdmission));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        // One warm cycle for a document that is (re)opened. Returns the one-line summary the
        // caller logs on the UI thread (these reads must be on the SolidWorks STA).
        internal string Run(IModelDoc2 doc, string docId)
        {
            // The document-type check runs before the size gate, so a drawing is rejected without
            // reading its feature or component counts.
            if (!SupportsEagerDocument(doc, EagerWarmKind.BaselineMetadata, out string docTypeReason))
            {
                return $"skipped — {docTypeReason}";
            }

            if (!ShouldWarm(doc, EagerWarmKind.BaselineMetadata, out string reason))
            {
                return $"skipped — {reason}";
            }

            // Drop any prior revision's baseline so it is rebuilt against the document as it is NOW.
            _baselineCache.Invalidate(docId);

            long baselineStarted = _clock.GetTimestamp();
            PopulateBaselineCache(doc, docId);
            TimeSpan baselineDuration = _clock.GetElapsedTime(baselineStarted);

            long ragStarted = _clock.GetTimestamp();
            // The RAG step runs after the baseline and only queues its network call, so the
            // returned duration covers the read and chunking, not the index upload.
            string ragOutcome = IndexModelForRag(doc);
            TimeSpan ragDuration = _clock.GetElapsedTime(ragStarted);

            return $"baseline refreshed in {baselineDuration.TotalMilliseconds:0} ms; " +
                $"{ragOutcome} in {ragDuration.TotalMilliseconds:0} ms";
        }

        /// <summary>
        /// The key joins path, content revision and modification epoch with '|'. Changing any one
        /// of them yields a new key, so an edited file is indexed again while an unchanged reopen
        /// maps to the reserved entry.
        /// </summary>
        private static string RevisionKey(string docFilePath) =>
            docFilePath + "|" + DocumentBaselineCache.ComputeDocRevision(docFilePath) + "|"
            + DocumentModificationEpochs.For(docFilePath);

        // Claims a document's current revision if nobody else has, so repeated opens of an
        // unchanged document skip the size gate, the document read and the index call.
        private bool TryReserveRevision(string docFilePath)
        {
            string key = RevisionKey(docFilePath);

            lock (_ragIndexLock)
            {
                return _indexedRevisions.Add(key);
            }
        }

        private void ReleaseRevision(string docFilePath)
        {
            string key = RevisionKey(docFilePath);

            lock (_ragIndexLock)
            {
                _indexedRevisions.Remove(key);
            }
        }

        // The RAG corpus eager read, run right after the baseline. The admission check runs
        // first, so the document is only read for an account whose index would accept it.
        // The chunks are queued for a fire-and-forget index under the document path; any
        // failure releases the reserved revision so a later open retries it.
        private string IndexModelForRag(IModelDoc2 doc)
        {
            if (!SupportsEagerDocument(doc, EagerWarmKind.RagFeatureIndex, out string docTypeReason))
            {
                return $"RAG index skipped ({docTypeReason})";
            }

            // Admission is checked before the path read and the reservation, so an account whose
            // index would refuse the chunks never reserves a revision or reads the model.
            string admissionFailure = _ragAdmission.WhyItWouldNotLand();
            if (admissionFailure != null)
            {
                return $"RAG index skipped ({admissionFailure})";
            }

            string docFilePath;
            try { docFilePath = doc.GetPathName(); }
            catch (Exception ex) { return $"RAG index skipped (the document path could not be read: {ex.Message})"; }
            if (string.IsNullOrWhiteSpace(docFilePath))
            {
                return "RAG index skipped (the document has never been saved)";
            }

            // Reserving before the size gate means a concurrent or repeated open sees "already
            // holds" at once; every early exit below must therefore release it.
            if (!TryReserveRevision(docFilePath))
            {
                return "RAG index already holds this revision";
            }

            try
            {
                // For RagFeatureIndex this rejects any document with a known component count, even
                // though the type check already let parts through.
                if (!ShouldWarm(doc, EagerWarmKind.RagFeatureIndex, out string reason))
                {
                    ReleaseRevision(docFilePath);
                    return $"RAG index skipped ({reason})";
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[ContextPipeline] RAG size-gate check failed (non-fatal, skipping index): {ex.Message}");
                ReleaseRevision(docFilePath);
                return "RAG index skipped (the size check failed)";
            }

            List<string> chunks;
            try
            {
                // An exception here leaves the revision reserved unless released, so the catch
                // releases it.
                chunks = BuildRagChunks(_reads.IndexOutline(doc));
            }
            catch (Exception ex)
            {
                Logger.Warn($"[ContextPipeline] RAG extraction failed (non-fatal): {ex.Message}");
                ReleaseRevision(docFilePath);
                return "RAG extraction failed";
            }

            // An empty extraction is not recorded as indexed, so a later open tries again.
            if (chunks.Count == 0)
            {
                ReleaseRevision(docFilePath);
                return "RAG extraction found nothing to index";
            }

            // Fire-and-forget: the UI thread returns immediately, and
            // IndexTheReservedRevisionAsync owns releasing the reservation. chunks is not touched
            // again on this side.
            _ = Task.Run(() => IndexTheReservedRevisionAsync(docFilePath, chunks));
            return $"RAG extraction queued {chunks.Count} chunk(s)";
        }

        // The revision was reserved before queueing, so every non-success path releases it: a
        // later open can retry the same unchanged file.
        private async Task IndexTheReservedRevisionAsync(string filePath, IReadOnlyList<string> chunks)
        {
            RagOutcome<RagIndexed> outcome = await _ragClient.IndexAsync(
                    filePath, chunks, CancellationToken.None).ConfigureAwait(false);

            // The account just spoke to the RAG service: the admission verdict is updated from it.
            _ragAdmission.Heard(outcome);

            // Success with zero chunks counts as not landed, so the revision is released and
            // retried on the next open.
            if (outcome.Succeeded && outcome.Value.Chunks > 0)
            {
                return;
            }

            // A service failure message takes precedence; otherwise the reason depends on whether
            // the index retained the document with zero chunks or keeps nothing for the account.
            string why = outcome.Failure
                ?? (outcome.Value.Retained ? "the index reported 0 chunks" : "the index keeps nothing for this account");
            Logger.Warn(
                $"[ContextPipeline] RAG index of '{Path.GetFileName(filePath)}' did not land " +
                $"({why}); the revision is released so the next open retries it.");
            ReleaseRevision(filePath);
        }

        // True when this document type supports the given eager read.
        private static bool SupportsEagerDocument(IModelDoc2 doc, EagerWarmKind kind, out string reason)
        {
            try
            {
                return EagerDocumentWarmPolicy.SupportsEagerDocumentType(kind, doc.GetType(), out reason);
            }
            catch (Exception ex)
            {
                reason = $"document type could not be read ({ex.GetType().Name}); eager extraction skipped.";
                return false;
            }
        }

        private bool ShouldWarm(IModelDoc2 doc, EagerWarmKind kind, out string reason)
        {
            // A failed count read falls back to 0, which always passes the feature cap; the warm
            // then proceeds rather than being blocked by a read error.
            int featureCount = 0;
            try { featureCount = doc.GetFeatureCount(); }
            catch (Exception ex) { Logger.Debug("[ContextPipeline] GetFeatureCount: " + ex.Message); }

            // Stays null when the read throws, which ShouldWarm treats as "not an assembly".
            int? componentCount = null;
            try { componentCount = _reads.ComponentCount(doc); }
            catch (Exception ex) { Logger.Debug("[ContextPipeline] ExtractComponentCount: " + ex.Message); }

            return EagerDocumentWarmPolicy.ShouldWarm(kind, componentCount, featureCount, out reason);
        }

        // Reads the document-level facts and the top-level features, and parks a small
        // flattened view in the cache.
        private void PopulateBaselineCache(IModelDoc2 doc, string docId)
        {
            MetadataModel meta = _reads.DocumentMetadata(doc);

            // Top-level feature-node counts by type, derived from the extractor's own
            // node-type classification.
            var countByType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int rootNodeCount = 0;
            foreach (FeatureTreeNode node in _reads.TopLevelFeatures(doc))
            {
                rootNodeCount++;
                string type = node.TypeName ?? "Unknown";
                // Nodes with a null TypeName are grouped under "Unknown"; keys compare
                // case-insensitively, so "Extrude" and "extrude" share a count.
                countByType[type] = countByType.GetValueOrDefault(type) + 1;
            }

            var light = new DocumentBaselineCache.LightStats
            {
                RootNodeCount = rootNodeCount,
                RecursiveComponentCount = meta.ComponentCount,
                CountByTypeName = countByType.Count > 0 ? countByType : null
            };

            // Re-read here rather than passed in; an unsaved document gives an empty path and its
            // revision is computed from that.
            string docFilePath = doc.GetPathName();
            string docRevision = DocumentBaselineCache.ComputeDocRevision(docFilePath);
            _baselineCache.Put(docId, docFilePath, meta, light, docRevision, meta.ActiveConfiguration);
        }

        // The RAG corpus: the extractor's ModelIndexOutline turned into plain-text
        // chunks with general phrasing so the embedding model matches a conceptual
        // search query against them. Document-level facts first, then features
        // (bounded), level by level.
        private static List<string> BuildRagChunks(ModelIndexOutline outline)
        {
            var chunks = new List<string>();

            string documentChunk = DocumentChunk(outline.Document);
            if (documentChunk != null)
            {
                chunks.Add(documentChunk);
            }

            // Breadth-first walk: all top-level features are emitted before any child, so when the
            // 400 cap is hit, the deepest levels are what get dropped.
            var queue = new Queue<FeatureTreeNode>();
            foreach (FeatureTreeNode node in outline.Features)
            {
                if (node != null)
                {
                    queue.Enqueue(node);
                }
            }

            while (queue.Count > 0 && chunks.Count < MaxFeatureChunks)
            {
                FeatureTreeNode node = queue.Dequeue();

                // These folders still have their children queued; only their own chunk is skipped.
                // Unnamed nodes behave the same way.
                bool isSyntheticFolder = node.TypeName == "HistoryFolder" || node.TypeName == "SensorsFolder";
                if (!isSyntheticFolder && !string.IsNullOrWhiteSpace(node.Name))
                {
                    chunks.Add(BuildNodeChunk(node));
                }

                if (node.Children != null)
                {
                    foreach (FeatureTreeNode child in node.Children)
                    {
                        if (child != null)
                        {
                            queue.Enqueue(child);
                        }
                    }
                }
            }

            return chunks;
        }

        private static string DocumentChunk(DocumentIndexFacts document)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(document.Title))
            {
                parts.Add($"title {document.Title}");
            }
            if (!string.IsNullOrWhiteSpace(document.ActiveConfiguration))
            {
                parts.Add($"active config {document.ActiveConfiguration}");
            }

            // A zero or absent component count is omitted, so a part never reports "0 components".
            int componentCount = document.ComponentCount.GetValueOrDefault();
            if (document.ComponentCount.HasValue && componentCount > 0)
            {
                parts.Add($"{componentCount} components");
            }
            if (document.Mass.HasValue)
            {
                double massKg = document.Mass.GetValueOrDefault();
                parts.Add($"mass {massKg:0.###} kg");
            }

            // Null when no fact is present, which makes BuildRagChunks skip the document chunk
            // entirely.
            return parts.Count > 0 ? "Document: " + string.Join("; ", parts) : null;
        }

        // Names the node, its parent path, and the parameters from FeatureDetailsProjection;
        // without those, up to a few scalar properties, excluding host-driver bookkeeping keys.
        private static string BuildNodeChunk(FeatureTreeNode n)
        {
            var sentence =
                (string.IsNullOrWhiteSpace(n.NodeType) ? "Feature" : n.NodeType)
                + " " + n.Name
                + (string.IsNullOrWhiteSpace(n.TypeName) ? "" : " (type " + n.TypeName + ")");

            if (!string.IsNullOrWhiteSpace(n.Path))
            {
                // Drops the last path segment to get the parent. For "Body/Sketch1" this gives
                // "under Body"; a path with no '/' or a leading one adds nothing.
                int slash = n.Path.LastIndexOf('/');
                if (slash > 0)
                {
                    sentence += " under " + n.Path.Substring(0, slash);
                }
            }

            List<string> extras = FeatureDetailsProjection.DescribeParameters(n);
            if (extras.Count == 0 && n.Properties is { Count: > 0 })
            {
                extras = n.Properties
                    .Where(kv => IsScalarValue(kv.Value) && !IsBookkeepingKey(kv.Key))
                    .Take(MaxScalarFactsPerChunk)
                    .Select(kv => $"{kv.Key}={kv.Value}")
                    .ToList();
            }
            if (extras.Count > 0)
            {
                sentence += ": " + string.Join(", ", extras);
            }

            return sentence;
        }

        private static bool IsBookkeepingKey(string key)
        {
            return key == "featureId" || key == "isFolder" || key == "resolvedByName"
                || key == "displayText" || key == "treeItemObjectType";
        }

        private static bool IsScalarValue(object v)
        {
            // Only primitive scalars are emitted; nested objects or lists would print as type
            // names via string interpolation.
            return v is string || v is bool || v is int || v is long || v is double || v is float || v is decimal;
        }
    }
}
