/*
 * Keeps an OpenSearch vector index of document chunks and answers questions against it. Every
 * public read or write first calls EnsureIndexExistsAsync, which creates the index with a
 * faiss/hnsw knn_vector mapping, or deletes and recreates it when the stored vector mapping
 * differs, and then caches that success in a flag. Writes go through EmbedAndUpsertAsync, which
 * embeds chunk text in batches of 50 and sends NDJSON _bulk requests. Full refreshes first delete
 * old chunks by doc_id, and incremental updates delete them by chunk_key. Reads use term filters
 * on keyword fields, and RetrieveAsync runs a filtered kNN search for twice the requested count,
 * reranks with keyword heuristics and trims the list. All HTTP goes through one transport chosen
 * in the constructor.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Extensions;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Http;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Database;

/// <summary>
/// Disposable because it owns the transport it creates. The readiness cache lives per instance, so
/// each new instance repeats the index check once before its first request.
/// </summary>
public sealed class OpenSearchService : IDisposable
{
    /// <summary>
    /// Set once in the constructor and used for every request. It is the hosted transport when the
    /// hosted pipeline is selected, otherwise the direct client built from endpoint and region.
    /// Released in Dispose.
    /// </summary>
    private readonly IOpenSearchTransport _client;
    private readonly OpenSearchOptions _options;
    private readonly AiOptions _aiOptions;
    private readonly Microsoft.Extensions.Logging.ILogger<OpenSearchService> _logger;
    /// <summary>
    /// True once the index has been confirmed or created by this instance, so later calls skip the
    /// HEAD and mapping checks. DeleteIndexAsync clears it, and it stays false whenever a check
    /// throws, so the next call repeats the whole sequence.
    /// </summary>
    private bool _indexReady;

    public OpenSearchService(
        IOptions<OpenSearchOptions> options,
        IOptions<AiOptions> aiOptions,
        Microsoft.Extensions.Logging.ILogger<OpenSearchService> logger)
    {
        _options = options.Value;
        _aiOptions = aiOptions.Value;
        _logger = logger;
        // The hosted branch returns before any endpoint or region validation, so those options may
        // be blank in that mode.
        if (PipelineApiBase.ShouldUseHostedPipeline())
        {
            _client = new CloudOpenSearchTransport(logger);
            return;
        }

        // Direct mode needs both an endpoint and a region. A blank or whitespace value fails
        // construction itself rather than the first request.
        if (string.IsNullOrWhiteSpace(_options.Endpoint))
        {
            throw new InvalidOperationException(
                "OPENSEARCH_ENDPOINT is required when not using the hosted pipeline. " +
                "Configure VELLAFEN_API_BASE_URL (and omit VELLAFEN_PIPELINE_CLOUD=0), or set VELLAFEN_PIPELINE_CLOUD=0 with OPENSEARCH_ENDPOINT for local OpenSearch.");
        }

        if (string.IsNullOrWhiteSpace(_options.Region))
        {
            throw new InvalidOperationException(
                "AWS_REGION is required for direct OpenSearch signing.");
        }

        _client = new OpenSearchClient(_options.Endpoint, _options.Region);
    }

    /// <summary>
    /// Returns at once after one success in this instance. Otherwise the HEAD result decides: a 404
    /// goes straight to creation, and an existing index is kept when its mapping passes the check
    /// or is deleted and then created afresh. Any exception leaves _indexReady false.
    /// </summary>
    public async Task EnsureIndexExistsAsync()
    {
        if (_indexReady) return;

        var index = _options.IndexName;
        var headResponse = await _client.SendAsync(HttpMethod.Head, $"/{index}");
        
        // Auth or server errors stop here, so an unreachable index is never treated as missing.
        // A mapping that cannot be read also stops here rather than triggering recreation.
        if (!headResponse.IsSuccessStatusCode && !OpenSearchClient.IsNotFound(headResponse))
        {
            throw new InvalidOperationException("OpenSearch index check failed: " + headResponse.StatusCode);
        }

        // Reached only with a success status or a 404, and only the success case inspects the
        // mapping.
        if (!OpenSearchClient.IsNotFound(headResponse))
        {
            // Index exists - check if it needs recreation
            var needsRecreation = await CheckIfIndexNeedsRecreationAsync(index);
            if (needsRecreation)
            {
                _logger.LogWarning("[OpenSearch] Index '{Index}' exists but has incorrect mapping (needs faiss engine for filter support). Deleting and recreating...", index);
                // After deletion, control falls through to the create call below, the same path a
                // missing index takes.
                await DeleteIndexAsync(index);
            }
            else
            {
                _indexReady = true;
                return;
            }
        }

        await CreateIndexWithKnnMappingAsync(index);
        _indexReady = true;
    }

    /// <summary>
    /// Returns false only when the vector property exists with type knn_vector and has a method
    /// whose engine is faiss. Any other shape, including a missing vector field, returns true and
    /// leads to deletion. The mapping is looked up under a top-level key equal to the index name,
    /// then mappings.properties.vector.
    /// </summary>
    private async Task<bool> CheckIfIndexNeedsRecreationAsync(string index)
    {
        try
        {
            var mappingResponse = await _client.SendAsync(HttpMethod.Get, $"/{index}/_mapping");
            if (!mappingResponse.IsSuccessStatusCode)
            {
                _logger.LogWarning("[OpenSearch] Failed to get mapping for index '{Index}': {Status}", index, mappingResponse.StatusCode);
                // An unreadable mapping fails the check so the index is kept and checked again later.
                throw new InvalidOperationException("Failed to get OpenSearch index mapping: " + mappingResponse.StatusCode);
            }

            var mappingJson = await mappingResponse.Content.ReadAsStringAsync();
            using var mappingDoc = JsonDocument.Parse(mappingJson);
            
            // Check if mapping has correct knn_vector structure
            if (mappingDoc.RootElement.TryGetProperty(index, out var indexMapping) &&
                indexMapping.TryGetProperty("mappings", out var mappings) &&
                mappings.TryGetProperty("properties", out var properties) &&
                properties.TryGetProperty("vector", out var vectorField))
            {
                // Check if vector field is correct knn_vector type
                if (!vectorField.TryGetProperty("type", out var vectorType) || 
                    vectorType.GetString() != "knn_vector")
                {
                    _logger.LogWarning("[OpenSearch] Index '{Index}' has vector field with incorrect type", index);
                    return true;
                }

                // Check if method and engine are specified (required for filter support)
                if (!vectorField.TryGetProperty("method", out var methodField) ||
                    !methodField.TryGetProperty("engine", out var engineField))
                {
                    _logger.LogWarning("[OpenSearch] Index '{Index}' is missing method/engine specification (likely NMSLIB default, filters not supported)", index);
                    return true;
                }

                var engine = engineField.GetString();
                if (engine == "faiss")
                {
                    _logger.LogDebug("[OpenSearch] Index '{Index}' has correct knn_vector mapping with faiss engine", index);
                    return false;
                }
                else
                {
                    _logger.LogWarning("[OpenSearch] Index '{Index}' uses engine '{Engine}' instead of 'faiss' (filters not supported)", index, engine);
                    return true;
                }
            }
            
            _logger.LogWarning("[OpenSearch] Index '{Index}' is missing vector field in mapping", index);
            return true;
        }
        catch (Exception ex)
        {
            // Rethrowing after the log means a transport, status or JSON failure propagates out of
            // EnsureIndexExistsAsync instead of being read as needing recreation.
            _logger.LogWarning(ex, "[OpenSearch] Error checking mapping for index '{Index}'", index);
            throw;
        }
    }

    /// <summary>
    /// Deletes the whole index with every document in it, and a 404 counts as success. It is used
    /// only before recreation, so it also clears the readiness flag.
    /// </summary>
    private async Task DeleteIndexAsync(string index)
    {
        _logger.LogInformation("[OpenSearch] Deleting index '{Index}'...", index);
        var deleteResponse = await _client.SendAsync(HttpMethod.Delete, $"/{index}");
        
        // Allow 404 if index was already deleted or doesn't exist
        if (!deleteResponse.IsSuccessStatusCode && !OpenSearchClient.IsNotFound(deleteResponse))
        {
            var error = await deleteResponse.Content.ReadAsStringAsync();
            _logger.LogError("[OpenSearch] Failed to delete index '{Index}': {Status} {Error}", 
                index, deleteResponse.StatusCode, error);
            throw new InvalidOperationException("Failed to delete OpenSearch index: " + error);
        }
        
        _logger.LogInformation("[OpenSearch] Index '{Index}' deleted successfully", index);
        _indexReady = false;

        // OpenSearch can take a moment to fully remove an index; creating immediately can transiently fail.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var existsCheck = await _client.SendAsync(HttpMethod.Head, $"/{index}");
            if (OpenSearchClient.IsNotFound(existsCheck))
            {
                break;
            }
            // The waits are 200, 400, 600, 800 and then 1000 ms across the five attempts, up to
            // 3000 ms in all. If the index still answers after the fifth check, the method returns
            // anyway and creation proceeds.
            await Task.Delay(200 + (attempt * 200));
        }
    }

    /// <summary>
    /// Sends a single PUT carrying both settings and mapping, and any non-success status throws
    /// with the response body as the message. The vector dimension comes from VectorSize, so every
    /// embedding written later must have exactly that length.
    /// </summary>
    private async Task CreateIndexWithKnnMappingAsync(string index)
    {
        _logger.LogInformation("[OpenSearch] Creating index '{Index}' with KNN mapping (vector dimension: {Dimension}, engine: faiss, method: hnsw)...", 
            index, _aiOptions.VectorSize);
        
        // knn = true enables k-NN search on the index, and the hnsw graph uses l2 distance with
        // ef_construction 128 and m 16. The faiss engine is what CheckIfIndexNeedsRecreationAsync
        // later requires. The keyword fields back the exact term filters in the search, delete and
        // retrieve queries, while name, text and path are analyzed text.
        var mapping = JsonSerializer.Serialize(new
        {
            settings = new { 
                index = new { 
                    knn = true
                } 
            },
            mappings = new
            {
                properties = new Dictionary<string, object>
                {
                    ["vector"] = new
                    {
                        type = "knn_vector",
                        dimension = _aiOptions.VectorSize,
                        method = new
                        {
                            name = "hnsw",
                            space_type = "l2",
                            engine = "faiss",
                            parameters = new
                            {
                                ef_construction = 128,
                                m = 16
                            }
                        }
                    },
                    // Keyword fields for deterministic filtering and updates
                    ["doc_id"] = new { type = "keyword" },
                    ["org_id"] = new { type = "keyword" },
                    ["project_id"] = new { type = "keyword" },
                    ["chunk_type"] = new { type = "keyword" },
                    ["feature_category"] = new { type = "keyword" },
                    ["feature_type"] = new { type = "keyword" },
                    ["chunk_key"] = new { type = "keyword" },
                    ["snapshot_id"] = new { type = "keyword" },
                    ["document_hash"] = new { type = "keyword" },
                    ["name"] = new { type = "text" },
                    ["text"] = new { type = "text" },
                    ["path"] = new { type = "text" }
                }
            }
        });

        var response = await _client.SendAsync(HttpMethod.Put, $"/{index}", mapping, "application/json");
        if (!response.IsSuccessStatusCode)
        {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Failed to create OpenSearch index {Index}: {Status} {Error}", index, response.StatusCode, error);
                throw new InvalidOperationException("OpenSearch index creation failed: " + error);
            }
        
        _logger.LogInformation("[OpenSearch] Index '{Index}' created successfully with KNN mapping (faiss/hnsw)", index);
    }

    /// <summary>
    /// Opt-in only: <c>_search</c> immediately after bulk often returns 0 hits due to OpenSearch refresh visibility — do not call from normal ingest.
    /// </summary>
    private static bool ShouldVerifyAfterRefresh()
    {
        // Reads the variable on every call. Only 1, true or yes in any letter case enable it, and
        // an unset variable yields null and therefore false.
        var v = Environment.GetEnvironmentVariable("VELLAFEN_OPENSEARCH_VERIFY_REFRESH");
        return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces one document in full: after the index check, every stored chunk with this doc_id is
    /// removed, and the given chunks are embedded and written again. An empty list therefore leaves
    /// the document with no chunks at all. The optional verification that follows only logs and
    /// never throws on a failed search.
    /// </summary>
    public async Task RefreshDocumentAsync(
        string docId,
        List<VellafenChunk> chunks,
        IEmbeddingService embeddingService)
    {
        _logger.LogInformation("[OpenSearch] RefreshDocumentAsync called with docId: '{DocId}', chunkCount: {ChunkCount}", 
            docId, chunks.Count);
        
        await EnsureIndexExistsAsync();
        _logger.LogDebug("[OpenSearch] Deleted existing chunks for docId: '{DocId}'", docId);
        // Deletion must come before the upsert, because the bulk index actions carry no _id and
        // would otherwise add duplicates next to the old chunks.
        await DeleteByDocIdAsync(docId);
        
        if (chunks.Count == 0)
        {
            _logger.LogWarning("[OpenSearch] No chunks to index for docId: '{DocId}'", docId);
            return;
        }
        
        _logger.LogInformation("[OpenSearch] Embedding and upserting {ChunkCount} chunks for docId: '{DocId}'", 
            chunks.Count, docId);
        await EmbedAndUpsertAsync(chunks, embeddingService);
        _logger.LogInformation("[OpenSearch] EmbedAndUpsertAsync completed for docId: '{DocId}'", docId);

        if (!ShouldVerifyAfterRefresh())
        {
            return;
        }

        _logger.LogDebug("[OpenSearch] Verifying chunks are searchable for docId: '{DocId}'", docId);
        var verified = false;
        // Each delay is awaited before its query, so the fourth and last search starts after 3750
        // ms in total.
        var delaysMs = new[] { 250, 500, 1000, 2000 };
        
        // Query for chunks with this docId (search visibility can lag after refresh; not a durability failure)
        for (int retry = 0; retry < delaysMs.Length; retry++)
        {
            await Task.Delay(delaysMs[retry]);
            var verifyQuery = JsonSerializer.Serialize(new 
            { 
                size = 1, 
                query = new { term = new { doc_id = docId } } 
            });
            var verifyResponse = await _client.SendAsync(HttpMethod.Post, $"/{_options.IndexName}/_search", verifyQuery, "application/json");
            if (verifyResponse.IsSuccessStatusCode)
            {
                using var verifyDoc = JsonDocument.Parse(await verifyResponse.Content.ReadAsStringAsync());
                // Only the length of the returned hits array is used, and with size 1 it is either
                // 0 or 1.
                var hits = verifyDoc.RootElement.GetProperty("hits").GetProperty("hits").GetArrayLength();
                if (hits > 0)
                {
                    verified = true;
                    _logger.LogInformation("[OpenSearch] ✅ Verified {VerifyCount} chunk(s) are searchable for docId: '{DocId}' (retry {Retry})", 
                        hits, docId, retry + 1);
                    break;
                }
            }
            else
            {
                var error = await verifyResponse.Content.ReadAsStringAsync();
                _logger.LogWarning("[OpenSearch] Verification query failed for docId '{DocId}' (retry {Retry}): {Status} {Error}", 
                    docId, retry + 1, verifyResponse.StatusCode, error);
            }
        }
        
        if (!verified)
        {
            _logger.LogWarning("[OpenSearch] ⚠️ Could not verify chunks are searchable for docId: '{DocId}' after {RetryCount} retries", 
                docId, delaysMs.Length);
            
            // Last-ditch: see if *anything* exists (helps interpret term-query failures without assuming ingest wrote nothing)
            try
            {
                // Searches the whole index rather than this doc_id, which tells an empty index
                // apart from one that holds other documents.
                var matchAllQuery = JsonSerializer.Serialize(new { size = 1, query = new { match_all = new { } } });
                var matchAllResponse = await _client.SendAsync(HttpMethod.Post, $"/{_options.IndexName}/_search", matchAllQuery, "application/json");
                if (matchAllResponse.IsSuccessStatusCode)
                {
                    using var matchAllDoc = JsonDocument.Parse(await matchAllResponse.Content.ReadAsStringAsync());
                    var totalHits = matchAllDoc.RootElement.GetProperty("hits").GetProperty("hits").GetArrayLength();
                    // Takes doc_id from the first hit's _source when both exist. A hit without
                    // _source or doc_id gives null, which is logged as none.
                    var sampleDocId = totalHits > 0
                        ? matchAllDoc.RootElement.GetProperty("hits").GetProperty("hits")[0]
                            .TryGetProperty("_source", out var sampleSource) && sampleSource.TryGetProperty("doc_id", out var did)
                            ? did.GetString()
                            : null
                        : null;
                    _logger.LogWarning(
                        "[OpenSearch] Verification fallback: match_all returned {HitCount} hit(s) (sample doc_id: {SampleDocId})",
                        totalHits,
                        sampleDocId ?? "none");
                }
                else
                {
                    var error = await matchAllResponse.Content.ReadAsStringAsync();
                    _logger.LogWarning("[OpenSearch] match_all verification failed: {Status} {Error}", matchAllResponse.StatusCode, error);
                }
            }
            catch (Exception matchAllEx)
            {
                _logger.LogWarning(matchAllEx, "[OpenSearch] match_all verification threw an exception");
            }
        }
    }

    /// <summary>
    /// Incremental update: only update chunks for changed segments and delete stale chunks.
    /// </summary>
    public async Task<IncrementalIndexResult> IncrementalUpdateAsync(
        string docId,
        List<VellafenChunk> allChunks,
        IEmbeddingService embeddingService,
        IReadOnlyList<string> changedSegmentIds,
        IReadOnlyList<string> deletedSegmentIds)
    {
        // Deletes the feature chunks of removed segments by reconstructed key, then re-embeds a
        // subset of allChunks: every summary and vision_summary chunk plus any chunk whose
        // native_id matches a changed segment. DeletedCount counts segment IDs, not removed
        // documents, and UnchangedCount is allChunks minus the rewritten subset.
        await EnsureIndexExistsAsync();
        
        var result = new IncrementalIndexResult();
        
        // Delete chunks for deleted segments
        if (deletedSegmentIds.Count > 0)
        {
            await DeleteChunksBySegmentIdsAsync(docId, deletedSegmentIds);
            result.DeletedCount = deletedSegmentIds.Count;
        }
        
        // Update chunks for changed segments
        // Strategy: Update all summary chunks (global) + chunks for changed segments
        var changedStableIds = new HashSet<string>(changedSegmentIds);
        // Matching is by substring in either direction, so changed id F7 selects a chunk with
        // native_id F7-edge. Chunks without a native_id that are not summaries are never rewritten
        // here.
        var chunksToUpdate = allChunks.Where(chunk =>
        {
            // Always include global chunks (summary, vision_summary)
            var chunkType = chunk.Payload.GetValueOrDefault("chunk_type")?.AsStringOrEmpty();
            if (chunkType is "summary" or "vision_summary") return true;
            
            // Include feature chunks that match changed segments
            if (chunk.Payload.TryGetValue("native_id", out var nativeId))
            {
                var nativeIdStr = nativeId.AsStringOrEmpty();
                // Match if native_id contains or matches any changed segment ID
                return changedStableIds.Any(id => nativeIdStr.Contains(id) || id.Contains(nativeIdStr) || nativeIdStr == id);
            }
            
            return false;
        }).ToList();
        
        if (chunksToUpdate.Count > 0)
        {
            // Existing documents with these chunk keys are removed first, since _bulk appends new
            // documents with generated ids. Duplicate keys are collapsed before the terms query is
            // built.
            var chunkKeys = chunksToUpdate.Select(c => c.ChunkKey).Distinct().ToList();
            var deleteQuery = JsonSerializer.Serialize(new
            {
                query = new { terms = new { chunk_key = chunkKeys } }
            });
            await _client.SendAsync(HttpMethod.Post, $"/{_options.IndexName}/_delete_by_query", deleteQuery, "application/json");
            await EmbedAndUpsertAsync(chunksToUpdate, embeddingService);
            result.UpdatedCount = chunksToUpdate.Count;
        }
        
        // Example: 30 chunks with 6 selected gives UpdatedCount 6 and UnchangedCount 24.
        result.UnchangedCount = allChunks.Count - chunksToUpdate.Count;
        
        return result;
    }

    /// <summary>
    /// Check if incremental update should be used (and evaluate cost/benefit).
    /// </summary>
    public bool ShouldUseIncremental(int totalChunks, int changedCount, int deletedCount)
    {
        // If no existing chunks, must do full update
        if (totalChunks == 0) return false;
        
        // Use incremental if change rate is below threshold
        var changeRate = (changedCount + deletedCount) / (double)totalChunks;
        // Example: 20 chunks with 5 changed and 2 deleted gives 7 / 20 = 0.35, which is under 0.4.
        var threshold = 0.4; // 40% changes
        
        // Also ensure we're not doing incremental for tiny documents (overhead not worth it)
        var minChunksForIncremental = 10;
        
        // Both conditions are strict, so a rate of exactly 0.4 or exactly 10 total chunks chooses
        // the full path. A total of 0 returns earlier, which also avoids dividing by zero.
        return changeRate < threshold && totalChunks > minChunksForIncremental;
    }

    /// <summary>
    /// Check if chunks exist for a given document in OpenSearch.
    /// </summary>
    public async Task<bool> ChunksExistForDocumentAsync(string docId)
    {
        // A failed search also returns false, with the status and body logged as a warning.
        await EnsureIndexExistsAsync();
        
        var searchQuery = JsonSerializer.Serialize(new
        {
            size = 1,
            query = new
            {
                term = new
                {
                    doc_id = docId
                }
            }
        });

        var response = await _client.SendAsync(HttpMethod.Post, $"/{_options.IndexName}/_search", searchQuery, "application/json");
        
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogWarning("[OpenSearch] ChunksExistForDocumentAsync failed: {Status} {Error}", response.StatusCode, error);
            return false;
        }

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var hits = doc.RootElement.GetProperty("hits").GetProperty("hits");
        return hits.GetArrayLength() > 0;
    }

    /// <summary>
    /// Retrieves the existing vision summary chunk for a SolidWorks document from OpenSearch.
    /// Returns null if no vision_summary chunk exists for the document.
    /// </summary>
    public async Task<VectorSearchResult?> GetVisionSummaryAsync(string docId, string? orgId = null, string? projectId = null)
    {
        // A blank docId returns null before any request is made, including the index check.
        if (string.IsNullOrWhiteSpace(docId))
        {
            return null;
        }

        await EnsureIndexExistsAsync();

        // All terms sit in a bool filter, so every one must match. The org and project terms are
        // added only when non-blank.
        var filters = new List<object>
        {
            new { term = new { doc_id = docId } },
            new { term = new { chunk_type = "vision_summary" } }
        };

        if (!string.IsNullOrWhiteSpace(orgId))
        {
            filters.Add(new { term = new { org_id = orgId } });
        }

        if (!string.IsNullOrWhiteSpace(projectId))
        {
            filters.Add(new { term = new { project_id = projectId } });
        }

        // The vector is excluded from _source, so the returned payload never has a vector key.
        var searchQuery = JsonSerializer.Serialize(new
        {
            size = 1,
            _source = new { excludes = new[] { "vector" } },
            query = new
            {
                @bool = new
                {
                    filter = filters
                }
            }
        });

        var response = await _client.SendAsync(HttpMethod.Post, $"/{_options.IndexName}/_search", searchQuery, "application/json");
        
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogWarning("[OpenSearch] GetVisionSummaryAsync failed for docId '{DocId}': {Status} {Error}", docId, response.StatusCode, error);
            return null;
        }

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var hits = doc.RootElement.GetProperty("hits").GetProperty("hits");

        if (hits.GetArrayLength() == 0)
        {
            return null;
        }

        var hit = hits[0];
        var id = hit.TryGetProperty("_id", out var idProp) ? (idProp.GetString() ?? string.Empty) : string.Empty;
        // A _score that is absent or not a number, such as null, becomes 1.0.
        var score = hit.TryGetProperty("_score", out var scoreProp) && scoreProp.ValueKind == JsonValueKind.Number
            ? (float)scoreProp.GetDouble()
            : 1.0f;
        var sourceElement = hit.GetProperty("_source");
        // The raw _source is deserialized into a dictionary, and a JSON null result is replaced by
        // an empty one.
        var payload = JsonSerializer.Deserialize<Dictionary<string, object?>>(sourceElement.GetRawText()) ?? new Dictionary<string, object?>();

        _logger.LogInformation("[OpenSearch] Found existing vision_summary for docId '{DocId}'", docId);
        return new VectorSearchResult
        {
            Id = id,
            Score = score,
            Payload = payload
        };
    }

    /// <summary>
    /// Embeds the question, runs a filtered kNN search for topK * 2 candidates, reranks them and
    /// returns at most topK. Transport errors and non-success statuses are logged and yield an
    /// empty list, so an empty result can also mean a failure. Example: topK 8 requests 16
    /// neighbours and returns the best 8 after reranking.
    /// </summary>
    public async Task<List<VectorSearchResult>> RetrieveAsync(
        string question,
        string docId,
        IEmbeddingService embeddingService,
        int topK = 8,
        string? orgId = null,
        string? projectId = null)
    {
        await EnsureIndexExistsAsync();
        
        var questionVector = await embeddingService.EmbedAsync(question);
        
        // kNN path: filters inside the knn clause bound graph exploration to this doc's segments (not only post-search).
        object knnFilter = string.IsNullOrEmpty(orgId) || string.IsNullOrEmpty(projectId)
            ? new
            {
                term = new { doc_id = docId }
            }
            : new
            {
                @bool = new
                {
                    filter = new object[]
                    {
                        new { term = new { doc_id = docId } },
                        new { term = new { org_id = orgId } },
                        new { term = new { project_id = projectId } }
                    }
                }
            };

        // knnFilter, built above, carries org and project terms only when both are non-empty. If
        // either is missing, doc_id alone narrows the search. size and k are both topK * 2, so the
        // response can hold every neighbour the knn clause returns.
        var searchQuery = JsonSerializer.Serialize(new
        {
            size = topK * 2, // Get more candidates for reranking
            query = new
            {
                knn = new
                {
                    vector = new
                    {
                        vector = questionVector,
                        k = topK * 2,
                        filter = knnFilter
                    }
                }
            }
        });

        HttpResponseMessage response;
        string json;
        // Sending and reading the body share one try, so a failure in either yields an empty list.
        // The body is read before the status check so it can be logged on failure.
        try
        {
            response = await _client.SendAsync(HttpMethod.Post, $"/{_options.IndexName}/_search", searchQuery, "application/json");
            json = await response.Content.ReadAsStringAsync();
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogError(httpEx, "OpenSearch connection error (SSL/HTTP): {Message}", httpEx.Message);
            return new List<VectorSearchResult>();
        }
        catch (System.Net.Sockets.SocketException socketEx)
        {
            _logger.LogError(socketEx, "OpenSearch socket error: {Message}", socketEx.Message);
            return new List<VectorSearchResult>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OpenSearch query error: {Message}", ex.Message);
            return new List<VectorSearchResult>();
        }
        
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("OpenSearch search failed: {Status} {Error}", response.StatusCode, json);
            return new List<VectorSearchResult>();
        }

        using var doc = JsonDocument.Parse(json);
        var hits = doc.RootElement.GetProperty("hits").GetProperty("hits");

        var results = new List<VectorSearchResult>();
        foreach (var hit in hits.EnumerateArray())
        {
            var id = hit.GetProperty("_id").GetString() ?? string.Empty;
            // A missing _score counts as 0, which places that hit last after reranking unless
            // boosts apply to others equally.
            var score = hit.TryGetProperty("_score", out var scoreProp) ? (float)scoreProp.GetDouble() : 0f;
            var sourceElement = hit.GetProperty("_source");
            var payload = JsonSerializer.Deserialize<Dictionary<string, object?>>(sourceElement.GetRawText()) ?? new Dictionary<string, object?>();
            
            results.Add(new VectorSearchResult
            {
                Id = id,
                Score = score,
                Payload = payload
            });
        }

        // Apply category-aware reranking
        var categoryHints = DetectCategoryHints(question);
        // Reranking scales the scores and caps them at 1.0. The Take below keeps the first topK
        // results of that sorted order.
        var rerankedResults = RerankResults(results, categoryHints, question);

        // Return reranked results only up to topK
        return rerankedResults.Take(topK).ToList();
    }

    /// <summary>
    /// Removes every document carrying this doc_id anywhere in the index.
    /// </summary>
    private async Task DeleteByDocIdAsync(string docId)
    {
        var query = JsonSerializer.Serialize(new
        {
            query = new { term = new { doc_id = docId } }
        });

        await _client.SendAsync(HttpMethod.Post, $"/{_options.IndexName}/_delete_by_query", query, "application/json");
    }

    private async Task EmbedAndUpsertAsync(List<VellafenChunk> chunks, IEmbeddingService embeddingService)
    {
        // Batch embed and use _bulk API for efficient upsert
        var totalBatches = (chunks.Count + 50 - 1) / 50;
        _logger.LogInformation("[OpenSearch] EmbedAndUpsertAsync: Processing {ChunkCount} chunks in {BatchCount} batch(es)", 
            chunks.Count, totalBatches);
        
        // Logs the distinct doc_id values of at most the first five chunks, and a missing value
        // shows as null.
        var docIdsInChunks = chunks.Take(5).Select(c => c.Payload.GetValueOrDefault("doc_id")?.ToString() ?? "null").Distinct().ToList();
        _logger.LogInformation("[OpenSearch] Sample docIds from chunks: {DocIds}", string.Join(", ", docIdsInChunks));
        
        for (var i = 0; i < chunks.Count; i += 50)
        {
            var batch = chunks.Skip(i).Take(50).ToList();
            var batchNum = (i / 50) + 1;
            _logger.LogDebug("[OpenSearch] Processing batch {BatchNum}/{TotalBatches} ({BatchSize} chunks)", 
                batchNum, totalBatches, batch.Count);
            
            // Batch embed all chunks in this bulk
            var vectors = await embeddingService.EmbedBatchAsync(batch.Select(c => c.Text));
            
            // Build bulk request in NDJSON format
            var bulkLines = new List<string>();
            for (var j = 0; j < batch.Count; j++)
            {
                var chunk = batch[j];
                // vectors is indexed in step with batch, so the embedding service must return one
                // vector per input in the same order.
                var vector = vectors[j];
                // The action names only the index, so OpenSearch assigns each document a new id.
                // This is why callers delete old chunks first.
                var action = JsonSerializer.Serialize(new
                {
                    index = new
                    {
                        _index = _options.IndexName
                    }
                });
                
                // Copies the chunk payload so the additions leave the chunk unchanged. vector,
                // text and chunk_key overwrite any payload keys with the same names.
                var payload = new Dictionary<string, object?>(chunk.Payload)
                {
                    ["vector"] = vector,
                    ["text"] = chunk.Text,
                    ["chunk_key"] = chunk.ChunkKey
                };
                
                var document = JsonSerializer.Serialize(payload);
                
                bulkLines.Add(action);
                bulkLines.Add(document);
            }
            
            // NDJSON bulk bodies must end with a newline after the last line, which the appended
            // \n supplies.
            var bulkBody = string.Join("\n", bulkLines) + "\n";
            
            _logger.LogDebug("[OpenSearch] Sending bulk request for batch {BatchNum}/{TotalBatches}", batchNum, totalBatches);
            // The path has no index segment, because each action line names the target index.
            var response = await _client.SendAsync(HttpMethod.Post, "/_bulk", bulkBody, "application/x-ndjson");
            var bulkJson = await response.Content.ReadAsStringAsync();
            
            // A failing batch throws before later batches run, so batches already sent stay
            // written.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("[OpenSearch] Bulk upsert failed for batch {BatchNum}/{TotalBatches}: {Status} {Error}", 
                    batchNum, totalBatches, response.StatusCode, bulkJson);
                throw new InvalidOperationException("OpenSearch bulk upsert failed.");
            }
            
            _logger.LogDebug("[OpenSearch] Batch {BatchNum}/{TotalBatches} indexed successfully", batchNum, totalBatches);
            
            try
            {
                if (string.IsNullOrWhiteSpace(bulkJson))
                {
                    _logger.LogError("[OpenSearch] Bulk upsert returned empty response body for batch {BatchNum}/{TotalBatches}", batchNum, totalBatches);
                    throw new InvalidOperationException("OpenSearch bulk upsert failed: empty response body.");
                }

                using var bulkDoc = JsonDocument.Parse(bulkJson);

                // A success status can still carry per-item failures. When errors is true, error
                // objects found among the first five items are joined into the log before
                // throwing.
                if (bulkDoc.RootElement.TryGetProperty("errors", out var errorsProp)
                    && errorsProp.GetBoolean()
                    && bulkDoc.RootElement.TryGetProperty("items", out var items))
                {
                    var sampleErrors = new List<string>();

                    foreach (var item in items.EnumerateArray().Take(5))
                    {
                        if (item.TryGetProperty("index", out var indexItem)
                            && indexItem.TryGetProperty("error", out var errorObj))
                        {
                            sampleErrors.Add(errorObj.GetRawText());
                        }
                    }

                    var details = sampleErrors.Count > 0
                        ? string.Join("; ", sampleErrors)
                        : "Bulk response indicates errors but no item details were found.";
                    _logger.LogError("OpenSearch bulk upsert had item errors: {Errors}", details);
                    throw new InvalidOperationException("OpenSearch bulk upsert failed with item-level errors.");
                }
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException thrown above passes through unchanged so its
                // message survives, and any other parse failure is wrapped below.
                throw;
            }
            catch (Exception parseEx)
            {
                _logger.LogError(parseEx, "[OpenSearch] Bulk response parse failed for batch {BatchNum}/{TotalBatches}. Response length: {Length}",
                    batchNum, totalBatches, bulkJson?.Length ?? 0);
                throw new InvalidOperationException("OpenSearch bulk upsert failed: invalid response format.");
            }
        }

        try
        {
            // After all batches, one match_all search is sent and its body read and discarded.
            // Failures here only log a warning, so ingest never fails at this step.
            var matchAllQuery = JsonSerializer.Serialize(new { size = 1, query = new { match_all = new { } } });
            var matchAllResponse = await _client.SendAsync(HttpMethod.Post, $"/{_options.IndexName}/_search", matchAllQuery, "application/json");
            _ = await matchAllResponse.Content.ReadAsStringAsync();
        }
        catch (Exception matchAllEx)
        {
            _logger.LogWarning(matchAllEx, "[OpenSearch] match_all diagnostic after bulk indexing threw an exception");
        }
    }

    /// <summary>
    /// Delete chunks for specific segment IDs.
    /// </summary>
    private async Task DeleteChunksBySegmentIdsAsync(string docId, IReadOnlyList<string> segmentIds)
    {
        // An empty list sends no requests.
        if (segmentIds.Count == 0) return;
        
        // Feature chunks have chunk_key = docId:feature:{featureId}
        foreach (var segmentId in segmentIds)
        {
            // Construct the chunk key that would have been generated for this segment
            var featureChunkKey = $"{docId}:feature:{segmentId}";
            
            // One delete-by-query per segment, in list order, with an exact term on chunk_key,
            // such as d1:feature:42 for docId d1 and segment 42.
            var query = JsonSerializer.Serialize(new
            {
                query = new
                {
                    term = new { chunk_key = featureChunkKey }
                }
            });
            
            await _client.SendAsync(HttpMethod.Post, $"/{_options.IndexName}/_delete_by_query", query, "application/json");
        }
    }

    /// <summary>
    /// Returns every category whose keyword list has a substring match in the lowercased question.
    /// For example, "how deep is the threaded bore?" yields hole only, through thread and bore.
    /// </summary>
    private List<string> DetectCategoryHints(string question)
    {
        var hints = new List<string>();
        var lowerQuestion = question.ToLowerInvariant();
        
        // Map question keywords to feature categories
        var categoryMap = new Dictionary<string, string[]>
        {
            ["hole"] = new[] { "hole", "drill", "bore", "tap", "thread" },
            ["fillet"] = new[] { "fillet", "round", "radius", "smooth edge" },
            ["chamfer"] = new[] { "chamfer", "bevel", "angled edge" },
            ["extrusion"] = new[] { "extrude", "extrusion", "boss", "protrusion" },
            ["cut"] = new[] { "cut", "remove", "pocket", "slot", "groove" },
            ["pattern"] = new[] { "pattern", "array", "copies", "repeat" },
            ["mirror"] = new[] { "mirror", "symmetric" },
            ["revolution"] = new[] { "revolve", "revolution", "lathe" },
            ["sweep"] = new[] { "sweep", "path" },
            ["loft"] = new[] { "loft", "blend" },
            ["shell"] = new[] { "shell", "hollow", "thin wall" },
            ["reference_plane"] = new[] { "plane", "reference plane", "datum" },
            ["sketch"] = new[] { "sketch", "2d", "profile" },
            ["mate_group"] = new[] { "mate", "constraint" }
        };
        
        foreach (var (category, keywords) in categoryMap)
        {
            if (keywords.Any(k => lowerQuestion.Contains(k)))
            {
                hints.Add(category);
            }
        }
        
        return hints;
    }

    /// <summary>
    /// Multiplies each kNN score by independent boosts that compound, then sorts in descending
    /// order. Example: 0.8 with a category match becomes 0.92, and two matching name words then
    /// multiply by 1.10 to 1.012, capped at 1.0. Each result is a new object with a copied payload.
    /// </summary>
    private List<VectorSearchResult> RerankResults(
        List<VectorSearchResult> results,
        List<string> categoryHints,
        string question)
    {
        var lowerQuestion = question.ToLowerInvariant();
        
        return results
            .Select(r =>
            {
                var baseScore = r.Score;
                
                // Category boost: if payload has feature_category matching hints, boost score
                var featureCategory = r.Payload.GetValueOrDefault("feature_category")?.AsStringOrEmpty();
                if (!string.IsNullOrEmpty(featureCategory) && categoryHints.Contains(featureCategory))
                {
                    baseScore *= 1.15f; // 15% boost for category match
                }
                
                // Name match boost: if feature name contains question keywords
                var name = r.Payload.GetValueOrDefault("name")?.AsStringOrEmpty() ?? string.Empty;
                var nameWords = name.ToLowerInvariant().Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
                // Question words shorter than three letters are dropped, and name words match by
                // substring in either direction. For "where is the fillet radius?" and the name
                // Fillet-Radius_2, fillet and radius match but 2 does not, so the boost is 1.10.
                var questionWords = lowerQuestion.Split(new[] { ' ', '?', '!' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.Length > 2).ToHashSet();
                var nameMatchCount = nameWords.Count(w => questionWords.Any(q => w.Contains(q) || q.Contains(w)));
                if (nameMatchCount > 0)
                {
                    baseScore *= 1.0f + (0.05f * nameMatchCount); // 5% boost per matching word
                }
                
                // Chunk type priority: summary and vision_summary chunks get a small boost
                var chunkType = r.Payload.GetValueOrDefault("chunk_type")?.AsStringOrEmpty() ?? string.Empty;
                if (chunkType is "summary" or "vision_summary")
                {
                    baseScore *= 1.05f; // 5% boost for summary chunks
                }
                
                // Dependency chunks: boost if question mentions dependencies
                if (chunkType == "dependency")
                {
                    // Dependency chunks get the 1.20 boost only when the question contains depend,
                    // parent or child, as in dependencies or children.
                    if (lowerQuestion.Contains("depend") || lowerQuestion.Contains("parent") || lowerQuestion.Contains("child"))
                    {
                        baseScore *= 1.20f; // 20% boost for dependency-related questions
                    }
                }
                
                // Capping at 1.0 can make several results tie. OrderByDescending is a stable sort,
                // so tied results keep their kNN order.
                return new VectorSearchResult
                {
                    Id = r.Id,
                    Score = Math.Min(baseScore, 1.0f), // Cap at 1.0
                    Payload = new Dictionary<string, object?>(r.Payload)
                };
            })
            .OrderByDescending(r => r.Score)
            .ToList();
    }

    /// <summary>
    /// Disposes the transport chosen in the constructor.
    /// </summary>
    public void Dispose()
    {
        _client?.Dispose();
    }
}
