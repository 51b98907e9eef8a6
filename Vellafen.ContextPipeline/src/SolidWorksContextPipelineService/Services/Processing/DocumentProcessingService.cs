/*
 * Keeps a stored feature-tree snapshot and a search index in step with an open SolidWorks
 * document, choosing between full extraction, incremental extraction or skipping.
 * ProcessDocumentAsync compares the file's last-write time with the time stored in the previous
 * snapshot. It also checks whether indexed chunks exist, then hands off to the full or incremental
 * path. Both paths run every SolidWorks API call through RunOnSolidWorksThread, then hash or
 * update the tree, save a new snapshot, notify the pipeline client and re-chunk and index into
 * OpenSearch. The pipeline client and the indexing services are optional, and each step is skipped
 * when its service is null.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Extensions;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Client;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Database;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Utilities;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Processing;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Processing;

/// <summary>
/// Service responsible for processing SolidWorks documents (extraction, hashing, chunking, indexing)
/// </summary>
public sealed class DocumentProcessingService
{
    /// <summary>
    /// Required collaborators: the constructor rejects null for the extractor, incremental
    /// extractor, snapshot service, logger and logger factory.
    /// </summary>
    private readonly FeatureTreeExtractor _extractor;
    private readonly IncrementalExtractor _incrementalExtractor;
    private readonly OpenSearchSnapshotService _snapshotService;
    /// <summary>
    /// Optional collaborators: null disables the pipeline notification, and indexing runs only when
    /// all three of OpenSearch, embedding and chunking services are present.
    /// </summary>
    private readonly ContextPipelineClient? _pipelineClient;
    private readonly OpenSearchService? _openSearchService;
    private readonly EmbeddingService? _embeddingService;
    private readonly ChunkingService? _chunkingService;
    private readonly VisionService? _visionService;
    private readonly ILogger<DocumentProcessingService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Resolved anew on each RunOnSolidWorksThread call, so the invoke target can be created after
    /// this service; a null provider or a null result means calls run on the caller's thread.
    /// </summary>
    private readonly Func<ISynchronizeInvoke>? _uiInvokeTargetProvider;
    /// <summary>
    /// Debug log file under the user's local application data folder, written only when
    /// WriteDebugLog's environment switch is on.
    /// </summary>
    private static readonly string DebugLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Vellafen", "debug", "pipeline-debug.log");

    public DocumentProcessingService(
        FeatureTreeExtractor extractor,
        IncrementalExtractor incrementalExtractor,
        OpenSearchSnapshotService snapshotService,
        ContextPipelineClient? pipelineClient,
        OpenSearchService? openSearchService,
        EmbeddingService? embeddingService,
        ChunkingService? chunkingService,
        VisionService? visionService,
        ILogger<DocumentProcessingService> logger,
        ILoggerFactory loggerFactory,
        Func<ISynchronizeInvoke>? uiInvokeTargetProvider = null)
    {
        _extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
        _incrementalExtractor = incrementalExtractor ?? throw new ArgumentNullException(nameof(incrementalExtractor));
        _snapshotService = snapshotService ?? throw new ArgumentNullException(nameof(snapshotService));
        _pipelineClient = pipelineClient;
        _openSearchService = openSearchService;
        _embeddingService = embeddingService;
        _chunkingService = chunkingService;
        _visionService = visionService;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _uiInvokeTargetProvider = uiInvokeTargetProvider;
    }

    /// <summary>
    /// Runs a SolidWorks API call on the thread that owns the invoke target and returns its result,
    /// so async continuations on pool threads never touch COM objects directly.
    /// </summary>
    private T RunOnSolidWorksThread<T>(Func<T> action)
    {
        if (action == null) throw new ArgumentNullException(nameof(action));

        // When the target reports InvokeRequired, the delegate is marshalled synchronously and
        // this call blocks until it finishes; otherwise it runs inline.
        var invokeTarget = _uiInvokeTargetProvider?.Invoke();
        if (invokeTarget != null && invokeTarget.InvokeRequired)
        {
            // ISynchronizeInvoke.Invoke returns object, so the delegate's return value is cast
            // back to T; a value tuple comes back boxed and unboxes here.
            return (T)invokeTarget.Invoke(action, null!);
        }

        return action();
    }

    /// <summary>
    /// Processes a SolidWorks document: extracts feature tree, computes hashes, and stores in OpenSearch
    /// </summary>
    public async Task<ProcessingResult> ProcessDocumentAsync(
        IModelDoc2 doc,
        bool isModification,
        string? orgId,
        string? projectId,
        CancellationToken ct)
    {
        // A null document is a caller error; cancellation is checked only here, before any
        // SolidWorks or storage work starts.
        if (doc == null) throw new ArgumentNullException(nameof(doc));
        if (ct.IsCancellationRequested) return ProcessingResult.Cancelled;

        // Get document info from UI thread
        string docPath = RunOnSolidWorksThread(() => doc.GetPathName() ?? "");
        // An unsaved document has an empty path, which gives a null time and disables the
        // modification comparison below.
        DateTime? docModifiedTime = GetFileModifiedTime(docPath);

        LoggingExtensions.LogSectionHeader(_logger, "📊 Processing Document", docPath);

        // Try to load snapshot for incremental processing
        Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Processing.FeatureTreeSnapshot? previousSnapshot = await _snapshotService.LoadSnapshotAsync(docPath);
        // fileWasModified needs both times present and different, so a snapshot saved without a
        // time never counts as modified; for example, stored 10:00:00 against current 10:05:00
        // gives true and takes the full path.
        bool hasSnapshot = previousSnapshot != null;
        
        // Check if file was modified by comparing file modification time
        bool fileWasModified = hasSnapshot && 
                               docModifiedTime.HasValue && 
                               previousSnapshot != null &&
                               previousSnapshot.DocumentModifiedTime.HasValue &&
                               docModifiedTime.Value != previousSnapshot.DocumentModifiedTime.Value;

        // Decision logic: use full extraction if no snapshot exists or the file was modified
        if (!hasSnapshot || fileWasModified)
        {
            // No snapshot means no hashes to diff against, so the whole tree must be extracted; a
            // changed file time also forces a full rebuild.
            return await ProcessFullExtractionAsync(doc, docPath, docModifiedTime, orgId, projectId, previousSnapshot, ct);
        }

        // No changes detected - check if we need to index even though document unchanged
        // This handles the case where the service restarts and snapshot exists but chunks don't
        if (!isModification && !fileWasModified)
        {
            // Document not modified and file unchanged - check if chunks exist in OpenSearch
            string? stableDocId = RunOnSolidWorksThread(() =>
            {
                // Document id resolution order: the shared utility first, then the SolidWorks
                // title, then the file name without extension.
                var computed = DocumentIdUtility.ComputeDocumentId(doc, _logger);
                if (!string.IsNullOrWhiteSpace(computed)) return computed;
                return doc.GetTitle() ?? Path.GetFileNameWithoutExtension(docPath);
            });

            bool chunksExist = false;
            // Without an OpenSearch service chunksExist stays false, so every unmodified-document
            // call falls through to a full extraction.
            if (_openSearchService != null)
            {
                chunksExist = await _openSearchService.ChunksExistForDocumentAsync(stableDocId);
            }

            // A snapshot with no matching chunks means the index is behind the snapshot store, so
            // a full extraction is run to rebuild it.
            if (!chunksExist)
            {
                // Snapshot exists but no chunks - this happens after service restart
                // We need to index from the existing snapshot
                LoggingExtensions.LogInfo(_logger, "Document unchanged but no chunks found - re-indexing", "🔄");
                return await ProcessFullExtractionAsync(doc, docPath, docModifiedTime, orgId, projectId, previousSnapshot, ct);
            }

            LoggingExtensions.LogInfo(_logger, "Document unchanged - skipping processing", "⏭️");
            // Only an unmodified document whose file time matches and whose chunks already exist
            // is skipped; reaching the incremental call below needs isModification true with an
            // unchanged file time.
            return ProcessingResult.Skipped;
        }

        // Process incremental extraction using snapshot
        return await ProcessIncrementalExtractionAsync(doc, docPath, docModifiedTime, orgId, projectId, previousSnapshot!, ct);
    }

    /// <summary>
    /// Extracts the whole feature tree and dependency graph, hashes it, saves it as the new
    /// snapshot, sends a full update and replaces every indexed chunk of the document;
    /// previousSnapshot only chooses the logged reason.
    /// </summary>
    private async Task<ProcessingResult> ProcessFullExtractionAsync(
        IModelDoc2 doc,
        string docPath,
        DateTime? docModifiedTime,
        string? orgId,
        string? projectId,
        FeatureTreeSnapshot? previousSnapshot,
        CancellationToken ct)
    {
        // #region agent log
        WriteDebugLog("debug-session", "run1", "F", "DocumentProcessingService.ProcessFullExtractionAsync:128", "ProcessFullExtractionAsync ENTRY",
            new { docPath, orgId, projectId, hasPreviousSnapshot = previousSnapshot != null });
        // #endregion
        
        string reason = previousSnapshot == null
            ? "No snapshot found"
            : "Document file modification time changed";
        // The false argument marks this as a non-incremental decision for the shared logging
        // helper.
        LoggingExtensions.LogExtractionDecision(_logger, false, reason);

        // Extract using UI thread only
        // Extract both feature tree and dependency graph using SolidWorks API relationships
        DateTime extractionStartTime = DateTime.UtcNow;
        (Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.FeatureTreeDocument featureTreeDoc, string stableDocId, Dictionary<string, Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.DependencyNode>? dependencyGraph) = RunOnSolidWorksThread(() =>
        {
            // Extract feature tree
            var extractedTree = _extractor.Extract(doc, null);
            // Compute stable document ID from the actual open document
            var stableDocId = DocumentIdUtility.ComputeDocumentId(doc, _logger);
            
            // Extract dependency graph using SolidWorks API relationship methods
            Dictionary<string, Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.DependencyNode>? dependencyGraph = null;
            // Dependency-graph failure is tolerated: the graph stays null, the tree and id are
            // still returned, and no dependency chunks are added later.
            try
            {
                _logger.LogInformation("Extracting dependency graph using SolidWorks Parent/Child Relationships API...");
                var dependencyExtractor = new Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.DependencyGraphExtractor(
                    _loggerFactory.CreateLogger<Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.DependencyGraphExtractor>());
                dependencyGraph = dependencyExtractor.ExtractDependencyGraph(extractedTree.FeatureTree, doc);
                _logger.LogInformation("✅ Dependency graph extracted: {Count} nodes with dependency relationships", dependencyGraph.Count);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to extract dependency graph - continuing without it");
            }
            
            // Tree, id and graph are produced in one marshalled call so all three read the same
            // document state.
            return (extractedTree, stableDocId, dependencyGraph);
        });

        // Duration covers only the marshalled extraction, not hashing, snapshot saving or
        // indexing.
        TimeSpan extractionDuration = DateTime.UtcNow - extractionStartTime;
        LoggingExtensions.LogInfo(_logger, $"Extracted {featureTreeDoc.FeatureTree.Count} root nodes in {extractionDuration.TotalSeconds:F2}s", "📦");

        // Compute hashes
        var hasher = new FeatureTreeHasher(_loggerFactory.CreateLogger<FeatureTreeHasher>());
        // The snapshot stores the file time read at the start, which the next ProcessDocumentAsync
        // compares; it is saved before notification and indexing, so an exception there still
        // leaves the new snapshot in place.
        var snapshot = new FeatureTreeSnapshot
        {
            Tree = featureTreeDoc,
            Level1Hashes = hasher.ComputeLevel1Hashes(featureTreeDoc.FeatureTree),
            FullHashes = hasher.ComputeFullHashes(featureTreeDoc.FeatureTree),
            DocumentPath = docPath,
            DocumentModifiedTime = docModifiedTime
        };

        // #region agent log
        WriteDebugLog("debug-session", "run1", "F", "DocumentProcessingService.ProcessFullExtractionAsync:168", "About to call SaveSnapshotAsync",
            new { docPath, featureCount = featureTreeDoc.FeatureTree?.Count ?? -1 });
        // #endregion
        
        // Save snapshot
        await _snapshotService.SaveSnapshotAsync(snapshot);
        
        // #region agent log
        WriteDebugLog("debug-session", "run1", "F", "DocumentProcessingService.ProcessFullExtractionAsync:172", "SaveSnapshotAsync completed successfully",
            new { docPath });
        // #endregion

        // Send full snapshot to pipeline
        if (_pipelineClient != null)
        {
            // The pipeline receives the full tree and path, not the chunked form.
            await _pipelineClient.SendFullUpdate(featureTreeDoc, docPath);
        }
        else
        {
            LoggingExtensions.LogWarning(_logger, "Pipeline client is null, skipping full update");
        }

        // Index chunks to OpenSearch using full refresh (refreshes entire document)
        if (_openSearchService != null && _embeddingService != null && _chunkingService != null)
        {
            // An empty utility id falls back to the metadata document name so chunks still get a
            // document id.
            string docIdToUse = stableDocId;
            if (string.IsNullOrWhiteSpace(docIdToUse))
            {
                // Fallback: use Metadata.DocumentName if DocumentIdUtility returns empty
                docIdToUse = featureTreeDoc.Metadata.DocumentName;
                _logger.LogWarning("[Indexing] DocumentIdUtility returned empty, falling back to Metadata.DocumentName: '{DocId}'", docIdToUse);
            }
            else
            {
                _logger.LogInformation("[Indexing] Computed docId for indexing: '{DocId}' (using shared utility)", docIdToUse);
            }
            // #region agent log
            WriteDebugLog("debug-session", "run1", "A", "DocumentProcessingService.ProcessFullExtractionAsync:177", "docId computed using DocumentIdUtility",
                new { stableDocId = docIdToUse, docPath, metadataDocName = featureTreeDoc.Metadata?.DocumentName, metadataDocType = featureTreeDoc.Metadata?.DocumentType });
            // #endregion
            
            // Create minimal document info (no need for SolidWorks IModelDoc2)
            var chunks = _chunkingService.Chunkify(featureTreeDoc, orgId, projectId, docIdToUse, featureTreeDoc.Metadata.DocumentType);
            // #region agent log
            WriteDebugLog("debug-session", "run1", "B", "DocumentProcessingService.ProcessFullExtractionAsync:180", "Chunks created by Chunkify",
                new { chunkCount = chunks?.Count ?? -1, docId = docIdToUse, firstChunkKeys = chunks?.Take(3).Select(c => c.ChunkKey).ToList() });
            // #endregion
            
            // Add dependency graph chunks if available
            if (dependencyGraph != null && dependencyGraph.Count > 0)
            {
                // Dependency chunks share the document id and type with the tree chunks and are
                // appended to the same list, so RefreshDocumentAsync replaces both kinds together.
                var dependencyChunks = _chunkingService.ChunkifyDependencyGraph(dependencyGraph, orgId, projectId, docIdToUse, featureTreeDoc.Metadata.DocumentType);
                chunks.AddRange(dependencyChunks);
                _logger.LogInformation("Added {Count} dependency graph chunks", dependencyChunks.Count);
            }
            
            // #region agent log
            WriteDebugLog("debug-session", "run1", "A,B", "DocumentProcessingService.ProcessFullExtractionAsync:232", "About to call RefreshDocumentAsync",
                new { docId = docIdToUse, chunkCount = chunks?.Count ?? -1 });
            // #endregion
            
            _logger.LogInformation("[Indexing] Indexing {ChunkCount} chunks to OpenSearch with docId: '{DocId}'", chunks.Count, docIdToUse);
            // Use RefreshDocumentAsync to delete ALL old chunks and replace with new ones
            // This is critical for full saves where the document structure may have changed
            await _openSearchService.RefreshDocumentAsync(docIdToUse, chunks, _embeddingService);
            _logger.LogInformation("[Indexing] RefreshDocumentAsync completed for docId: '{DocId}'", docIdToUse);
            // #region agent log
            WriteDebugLog("debug-session", "run1", "A,B", "DocumentProcessingService.ProcessFullExtractionAsync:236", "RefreshDocumentAsync completed",
                new { docId = docIdToUse, chunkCount = chunks?.Count ?? -1 });
            // #endregion
        }

        // Success is reported whenever the path completes; exceptions from extraction, saving, the
        // pipeline or indexing propagate to the caller instead.
        return new ProcessingResult
        {
            Success = true,
            ExtractionType = "Full",
            DocumentPath = docPath,
            ModifiedTime = docModifiedTime,
            Duration = extractionDuration
        };
    }

    /// <summary>
    /// Diffs the open document against the previous snapshot, saves the updated snapshot and
    /// pipeline update, then picks incremental index update, full refresh or no index change from
    /// the change and deletion counts.
    /// </summary>
    private async Task<ProcessingResult> ProcessIncrementalExtractionAsync(
        IModelDoc2 doc,
        string docPath,
        DateTime? docModifiedTime,
        string? orgId,
        string? projectId,
        FeatureTreeSnapshot previousSnapshot,
        CancellationToken ct)
    {
        LoggingExtensions.LogExtractionDecision(_logger, true, "Snapshot found - using incremental extraction");

        // The start time covers the marshalled update call and the id computation.
        DateTime extractionStartTime = DateTime.UtcNow;

        // Extract using UI thread only and capture the stable doc id from the actual open document
        var (result, stableDocId) = RunOnSolidWorksThread(() =>
        {
            // Update and id computation share one marshalled call, so both read the same document
            // state.
            var update = _incrementalExtractor.Update(doc, previousSnapshot);
            var computed = DocumentIdUtility.ComputeDocumentId(doc, _logger);
            return (result: update, stableDocId: computed);
        });
        // Falls back to the metadata document name here, so the later empty-id checks only trigger
        // when that name is also blank.
        if (string.IsNullOrWhiteSpace(stableDocId))
        {
            stableDocId = result.UpdatedTree.Metadata.DocumentName;
        }

        TimeSpan extractionDuration = DateTime.UtcNow - extractionStartTime;

        // totalCount counts root nodes only, while changedCount counts the segment ids reported by
        // the incremental extractor; both feed ShouldUseIncremental.
        int totalCount = result.UpdatedTree.FeatureTree?.Count ?? 0;
        int changedCount = result.ChangedSegmentIds.Count;
        
        LoggingExtensions.LogExtractionDecision(_logger, true, "Incremental extraction completed", changedCount, totalCount);
        LoggingExtensions.LogInfo(_logger, $"   Duration: {extractionDuration.TotalSeconds:F2}s", "⏱️");
        LoggingExtensions.LogInfo(_logger, $"   Changes: {changedCount} modified, {result.UnchangedSegmentIds.Count} unchanged", "📈");

        // Update snapshot
        var updatedSnapshot = new FeatureTreeSnapshot
        {
            Tree = result.UpdatedTree,
            Level1Hashes = result.Level1Hashes,
            FullHashes = result.FullHashes,
            DocumentPath = docPath,
            DocumentModifiedTime = docModifiedTime
        };

        // Save updated snapshot (always)
        await _snapshotService.SaveSnapshotAsync(updatedSnapshot);

        // Send changes to pipeline
        if (_pipelineClient != null)
        {
            await _pipelineClient.SendIncrementalUpdate(
                result.UpdatedTree,
                docPath,
                result.ChangedSegmentIds.ToArray(),
                result.UnchangedSegmentIds.ToArray());
        }
        else
        {
            LoggingExtensions.LogWarning(_logger, "Pipeline client is null, skipping incremental update");
        }

        // Incremental indexing: only update changed chunks
        if (_openSearchService != null && _embeddingService != null && _chunkingService != null)
        {
            // Get all stable IDs (including children) for comparison
            var currentStableIds = result.UpdatedTree.FeatureTree?.SelectMany(n => GetAllStableIds(n)).Select(n => n.StableId).Where(id => !string.IsNullOrEmpty(id)).ToList() ?? new List<string>();
            // Stable ids are gathered from every node at every depth, skipping null or empty ids,
            // in both the current and previous trees.
            var previousStableIds = previousSnapshot.Tree.FeatureTree?.SelectMany(n => GetAllStableIds(n)).Select(n => n.StableId).Where(id => !string.IsNullOrEmpty(id)).ToList() ?? new List<string>();
            // Deleted ids are those present before but absent now; for example, previous {a, b, c}
            // and current {a, c, d} give {b}. List.Contains makes this a scan of the current list
            // per previous id.
            var deletedIds = previousStableIds.Where(id => !currentStableIds.Contains(id)).ToList();

            // Decide: incremental vs full refresh
            if (_openSearchService.ShouldUseIncremental(totalCount, changedCount, deletedIds.Count) && changedCount > 0)
            {
                // Incremental indexing needs ShouldUseIncremental to agree and at least one
                // changed segment; a deletions-only diff goes to the else branch.
                string docIdToUse = stableDocId;
                if (string.IsNullOrWhiteSpace(docIdToUse))
                {
                    // Fallback: use Metadata.DocumentName
                    docIdToUse = result.UpdatedTree.Metadata.DocumentName;
                    _logger.LogWarning("[Indexing] DocumentIdUtility returned empty in incremental path, falling back to Metadata.DocumentName: '{DocId}'", docIdToUse);
                }
                else
                {
                    _logger.LogInformation("[Indexing] Computed docId for incremental indexing: '{DocId}' (using shared utility)", docIdToUse);
                }
                // Chunk the full tree; only changed segments are updated in the index
                var chunks = _chunkingService.Chunkify(result.UpdatedTree, orgId, projectId, docIdToUse, result.UpdatedTree.Metadata.DocumentType);
                
                // Extract dependency graph for incremental update
                Dictionary<string, Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.DependencyNode>? dependencyGraph = null;
                // Graph extraction failure only logs a warning; the tree chunks are still sent
                // without dependency chunks.
                try
                {
                    var dependencyExtractor = new Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.DependencyGraphExtractor(
                        _loggerFactory.CreateLogger<Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.DependencyGraphExtractor>());
                    // The graph is extracted on the SolidWorks thread, and a null feature tree is
                    // replaced by an empty list.
                    dependencyGraph = RunOnSolidWorksThread(() =>
                        dependencyExtractor.ExtractDependencyGraph(result.UpdatedTree.FeatureTree ?? new List<Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.FeatureTreeNode>(), doc));
                    
                    if (dependencyGraph != null && dependencyGraph.Count > 0)
                    {
                        var dependencyChunks = _chunkingService.ChunkifyDependencyGraph(dependencyGraph, orgId, projectId, docIdToUse, result.UpdatedTree.Metadata.DocumentType);
                        chunks.AddRange(dependencyChunks);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to extract dependency graph for incremental update");
                }
                
                LoggingExtensions.LogInfo(_logger, "[INCREMENTAL INDEX] Updating only changed chunks", "⚡");

                // All chunks are passed, together with changed segment ids and deleted stable ids,
                // for IncrementalUpdateAsync to apply.
                await _openSearchService.IncrementalUpdateAsync(
                    docIdToUse,
                    chunks,
                    _embeddingService,
                    result.ChangedSegmentIds,
                    deletedIds);
            }
            else
            {
                // Full refresh: >40% changed
                if (changedCount > 0 || deletedIds.Count > 0)
                {
                    // Reached when ShouldUseIncremental declines or when nothing changed but ids
                    // were deleted; for example, changedCount 0 with two deletions refreshes the
                    // whole document.
                    LoggingExtensions.LogInfo(_logger, "[FULL INDEX] Refreshing all chunks (>40% changed or too many deletions)", "🔄");
                    
                    // The document id resolution matches the incremental branch, so both branches
                    // index under the same id.
                    string docIdToUse = stableDocId;
                    if (string.IsNullOrWhiteSpace(docIdToUse))
                    {
                        // Fallback: use Metadata.DocumentName
                        docIdToUse = result.UpdatedTree.Metadata.DocumentName;
                        _logger.LogWarning("[Indexing] DocumentIdUtility returned empty in full refresh path, falling back to Metadata.DocumentName: '{DocId}'", docIdToUse);
                    }
                    else
                    {
                        _logger.LogInformation("[Indexing] Computed docId for full refresh indexing: '{DocId}' (using shared utility)", docIdToUse);
                    }
                    // Create all chunks when doing full refresh
                    var chunks = _chunkingService.Chunkify(result.UpdatedTree, orgId, projectId, docIdToUse, result.UpdatedTree.Metadata.DocumentType);
                    
                    // Extract dependency graph for full refresh
                    Dictionary<string, Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.DependencyNode>? dependencyGraph = null;
                    try
                    {
                        var dependencyExtractor = new Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.DependencyGraphExtractor(
                            _loggerFactory.CreateLogger<Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.DependencyGraphExtractor>());
                        dependencyGraph = RunOnSolidWorksThread(() =>
                            dependencyExtractor.ExtractDependencyGraph(result.UpdatedTree.FeatureTree ?? new List<Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.FeatureTreeNode>(), doc));
                        
                        if (dependencyGraph != null && dependencyGraph.Count > 0)
                        {
                            var dependencyChunks = _chunkingService.ChunkifyDependencyGraph(dependencyGraph, orgId, projectId, docIdToUse, result.UpdatedTree.Metadata.DocumentType);
                            chunks.AddRange(dependencyChunks);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to extract dependency graph for full refresh");
                    }
                    
                    // RefreshDocumentAsync receives the complete chunk set, as on the full
                    // extraction path.
                    await _openSearchService.RefreshDocumentAsync(
                        docIdToUse,
                        chunks,
                        _embeddingService);
                }
                else
                {
                    // No changed segments and no deleted ids leave the index untouched, although
                    // the snapshot was still saved above.
                    LoggingExtensions.LogInfo(_logger, "[NO INDEX UPDATE] No changes detected", "✅");
                }
            }
        }

        // ChangedCount is set only on this path; the full path leaves it at its default.
        return new ProcessingResult
        {
            Success = true,
            ExtractionType = "Incremental",
            DocumentPath = docPath,
            ModifiedTime = docModifiedTime,
            Duration = extractionDuration,
            ChangedCount = changedCount
        };
    }

    /// <summary>
    /// Maps the numeric SolidWorks document type to a name; null and any type other than part,
    /// assembly or drawing give "Unknown".
    /// </summary>
    private static string GetDocumentTypeName(IModelDoc2 doc)
    {
        if (doc == null) return "Unknown";
        // IModelDoc2.GetType returns an int, which the cast turns into swDocumentTypes_e before
        // matching.
        return ((swDocumentTypes_e)doc.GetType()) switch
        {
            swDocumentTypes_e.swDocPART => "Part",
            swDocumentTypes_e.swDocASSEMBLY => "Assembly",
            swDocumentTypes_e.swDocDRAWING => "Drawing",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Flattens a node and all its descendants in pre-order, with the node before its children;
    /// callers read StableId from the returned nodes.
    /// </summary>
    private static List<Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.FeatureTreeNode> GetAllStableIds(Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.FeatureTreeNode node)
    {
        var result = new List<Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core.FeatureTreeNode> { node };
        // Null Children marks a leaf, so recursion stops there; depth of recursion equals the tree
        // depth.
        if (node.Children != null)
        {
            foreach (var child in node.Children)
            {
                result.AddRange(GetAllStableIds(child));
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the file's last-write time, or null when the path is empty, the file is missing or
    /// reading the time throws.
    /// </summary>
    private static DateTime? GetFileModifiedTime(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return null;

        try
        {
            // GetLastWriteTime returns local time, and the snapshot comparison is an exact
            // equality test on this value.
            return File.GetLastWriteTime(filePath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Appends one JSON line per call to the debug log when the environment switch is on; all
    /// failures are swallowed so logging cannot affect processing.
    /// </summary>
    private static void WriteDebugLog(string sessionId, string runId, string hypothesisId, string location, string message, object data)
    {
        // The switch is read on every call, so changing the environment variables affects later
        // calls in the same process.
        if (!IsDebugLoggingEnabled()) return;
        try
        {
            // The folder is created on first use because AppendAllText does not create
            // directories.
            var dir = Path.GetDirectoryName(DebugLogPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The id is cut to 40 characters: "log_" plus a 13-digit millisecond timestamp and an
            // underscore use 18, leaving 22 of the GUID's 32 hex digits.
            var logEntry = new
            {
                id = $"log_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}".Substring(0, 40),
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                sessionId,
                runId,
                hypothesisId,
                location,
                message,
                data
            };
            // Each entry ends with a newline, so the file holds one JSON object per line in UTF-8.
            File.AppendAllText(DebugLogPath, JsonSerializer.Serialize(logEntry) + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Either variable alone turns debug logging on.
    /// </summary>
    private static bool IsDebugLoggingEnabled()
    {
        var vellafenDevMode = Environment.GetEnvironmentVariable("VELLAFEN_DEV_MODE");
        var vellafenDebugLogs = Environment.GetEnvironmentVariable("VELLAFEN_DEBUG_LOGS");

        return IsTruthy(vellafenDevMode) || IsTruthy(vellafenDebugLogs);
    }

    /// <summary>
    /// Case-insensitive match of "1", "true", "yes" or "on"; null, empty and any other value such
    /// as "2" give false.
    /// </summary>
    private static bool IsTruthy(string? value)
    {
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
    }

}
