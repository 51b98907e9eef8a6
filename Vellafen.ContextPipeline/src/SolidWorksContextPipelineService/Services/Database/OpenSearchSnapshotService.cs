/*
 * Stores and retrieves feature tree snapshots in an OpenSearch index, one index document per saved
 * snapshot, found by a hash of the lower-cased document path. The constructor picks the transport:
 * a cloud transport when PipelineApiBase says to use the hosted pipeline, and otherwise a direct
 * client that needs an endpoint and a region. Saving and loading both first make sure the index
 * and its keyword mappings exist, because the term queries for lookup and deletion depend on those
 * exact-match fields. A successful save then trims that document's snapshots to the three newest
 * by timestamp. Optional debug entries are appended to a local file when an environment flag
 * enables them.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.IO;

using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Http;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Processing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Database;

/// <summary>
/// Manages feature tree snapshots stored in OpenSearch for version 0 restoration.
/// Snapshots are stored as special documents with chunk_type: "snapshot".
/// </summary>
public sealed class OpenSearchSnapshotService : IDisposable
{
    /// <summary>
    /// Every stored snapshot carries this chunk_type, and every query filters on it together with
    /// document_hash.
    /// </summary>
    private const string SnapshotChunkType = "snapshot";
    /// <summary>
    /// Either a CloudOpenSearchTransport or a direct OpenSearchClient, chosen once in the
    /// constructor and released by Dispose.
    /// </summary>
    private readonly IOpenSearchTransport _client;
    private readonly OpenSearchOptions _options;
    private readonly ILogger<OpenSearchSnapshotService> _logger;
    /// <summary>
    /// Used for the nested snapshot payload on both save and load, so its property names
    /// round-trip. The outer index documents and queries use default options, so their snake_case
    /// names stay as written.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    // #region agent log
    private static readonly string DebugLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Vellafen",
        "debug",
        "pipeline-debug.log");
    // #endregion
    
    public OpenSearchSnapshotService(
        IOptions<OpenSearchOptions> options,
        ILogger<OpenSearchSnapshotService> logger)
    {
        _options = options.Value;
        _logger = logger;
        // In hosted mode the endpoint and region options are never checked, and the constructor
        // returns before the direct-client setup below.
        if (PipelineApiBase.ShouldUseHostedPipeline())
        {
            _client = new CloudOpenSearchTransport(logger);
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            return;
        }

        // Outside hosted mode, both endpoint and region must be set; otherwise construction fails
        // with InvalidOperationException before any client exists.
        if (string.IsNullOrWhiteSpace(_options.Endpoint))
        {
            throw new InvalidOperationException(
                "OPENSEARCH_ENDPOINT is required when not using the hosted pipeline. " +
                "Configure VELLAFEN_API_BASE_URL, or set VELLAFEN_PIPELINE_CLOUD=0 with OPENSEARCH_ENDPOINT for local OpenSearch.");
        }
        if (string.IsNullOrWhiteSpace(_options.Region))
        {
            throw new InvalidOperationException("AWS_REGION is required for direct OpenSearch signing.");
        }

        _client = new OpenSearchClient(_options.Endpoint, _options.Region);
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }
    
    /// <summary>
    /// Creates the snapshot index mapping if it doesn't exist
    /// </summary>
    public async Task EnsureIndexExistsAsync()
    {
        string indexName = _options.SnapshotIndexName;

        // A HEAD on the index path checks whether it exists. Any response that
        // OpenSearchClient.IsNotFound does not treat as not found counts as existing, and this
        // request runs on every save and load.
        HttpResponseMessage headResponse = await _client.SendAsync(HttpMethod.Head, "/" + indexName);
        if (!OpenSearchClient.IsNotFound(headResponse))
        {
            return; // Index already exists
        }

        // Keyword fields give exact-match term queries on chunk_type, snapshot_id and
        // document_hash. The long timestamp supports the descending sort used by load and cleanup,
        // and snapshot_data holds the whole serialized snapshot as one string.
        string indexMapping = JsonSerializer.Serialize(new
        {
            mappings = new
            {
                properties = new Dictionary<string, object>
                {
                    ["chunk_type"] = new { type = "keyword" },
                    ["snapshot_id"] = new { type = "keyword" },
                    ["document_hash"] = new { type = "keyword" },
                    ["document_path"] = new { type = "keyword" },
                    ["timestamp"] = new { type = "long" },
                    ["created_at"] = new { type = "date" },
                    ["segment_count"] = new { type = "integer" },
                    ["schema_version"] = new { type = "keyword" },
                    ["snapshot_data"] = new { type = "text" }
                }
            }
        });

        // A failed create is logged with the server's response body and then thrown, which aborts
        // the calling save or load.
        HttpResponseMessage response = await _client.SendAsync(HttpMethod.Put, "/" + indexName, indexMapping);
        if (!response.IsSuccessStatusCode)
        {
            string errorBody = await response.Content.ReadAsStringAsync();
            _logger.LogError(
                "Failed to create snapshot index {Index}: {Status} {Error}",
                indexName,
                response.StatusCode,
                errorBody);
            throw new InvalidOperationException($"OpenSearch snapshot index creation failed: {errorBody}");
        }
    }

    /// <summary>
    /// Saves a feature tree snapshot to OpenSearch
    /// </summary>
    public async Task SaveSnapshotAsync(FeatureTreeSnapshot snapshot)
    {
        // #region agent log
        if (snapshot == null)
        {
            // A null snapshot fails here, before the index is touched or any debug entry is
            // written.
            throw new ArgumentNullException(nameof(snapshot));
        }
        WriteDebugLog("debug-session", "run1", "F", "OpenSearchSnapshotService.SaveSnapshotAsync:86", "SaveSnapshotAsync entry", new { filePath = snapshot.DocumentPath, indexName = _options.SnapshotIndexName });
        // #endregion
        
        await EnsureIndexExistsAsync();
        
        // For example, a snapshot saved at timestamp 1000 ms gets snapshot_id <hash>_1000. This ID
        // is a stored field used later for deletion, not the OpenSearch document ID, which the
        // POST to _doc leaves for the server to assign.
        string documentHash = ComputeDocumentHash(snapshot.DocumentPath);
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string snapshotId = $"{documentHash}_{timestamp}";
        
        // #region agent log
        string? snapshotJsonForLog = JsonSerializer.Serialize(snapshot, _jsonOptions);
        int snapshotSizeBytes = snapshotJsonForLog?.Length ?? -1;
        WriteDebugLog("debug-session", "run1", "F", "OpenSearchSnapshotService.SaveSnapshotAsync:97", "Snapshot serialized", new { snapshotId, documentHash, snapshotSizeBytes });
        // #endregion
        
        string json = JsonSerializer.Serialize(new
        {
            chunk_type = SnapshotChunkType,
            snapshot_id = snapshotId,
            document_hash = documentHash,
            document_path = snapshot.DocumentPath,
            timestamp = timestamp,
            created_at = snapshot.CreatedAt.ToString("O"), // ISO 8601
            segment_count = snapshot.Tree.FeatureTree.Count,
            schema_version = snapshot.SchemaVersion,
            snapshot_data = snapshotJsonForLog // Store serialized snapshot (already serialized above)
        });
        
        // #region agent log
        WriteDebugLog("debug-session", "run1", "F", "OpenSearchSnapshotService.SaveSnapshotAsync:114", "About to POST snapshot (no ID - OpenSearch Serverless)", new { snapshotId, jsonSizeBytes = json?.Length ?? -1, url = $"/{_options.SnapshotIndexName}/_doc" });
        // #endregion
        
        HttpResponseMessage response = await _client.SendAsync(
            HttpMethod.Post,
            "/" + _options.SnapshotIndexName + "/_doc",
            json);
        
        // The body is read before the status check so that it can go both into the debug entry,
        // trimmed to 500 characters, and into the error log.
        string errorContent = await response.Content.ReadAsStringAsync();
        
        // #region agent log
        WriteDebugLog("debug-session", "run1", "F", "OpenSearchSnapshotService.SaveSnapshotAsync:119", "POST response received", new { snapshotId, statusCode = (int)response.StatusCode, isSuccess = response.IsSuccessStatusCode, errorContent = errorContent?.Length > 500 ? errorContent.Substring(0, 500) : errorContent });
        // #endregion
        
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Failed to save snapshot: {Status} {Error}", 
                response.StatusCode, errorContent);
            // A failed save throws before cleanup runs, so older snapshots are pruned only after a
            // new one has been stored.
            throw new InvalidOperationException("OpenSearch snapshot save failed.");
        }
        
        // Cleanup old snapshots (keep only 3)
        await CleanupOldSnapshotsAsync(snapshot.DocumentPath);
    }
    
    /// <summary>
    /// Loads the most recent snapshot for a document
    /// </summary>
    public async Task<FeatureTreeSnapshot?> LoadSnapshotAsync(string documentPath)
    {
        // A null or empty path returns null without contacting OpenSearch.
        if (string.IsNullOrEmpty(documentPath))
            return null;
        
        await EnsureIndexExistsAsync();
        
        // This is the same lower-cased hash that SaveSnapshotAsync computes, so the lookup ignores
        // letter case in the path.
        string documentHash = ComputeDocumentHash(documentPath);
        
        var searchBody = new
        {
            size = 5, // Get up to 5 most recent snapshots
            sort = new[]
            {
                new Dictionary<string, object> { ["timestamp"] = new { order = "desc" } }
            },
            query = new
            {
                @bool = new
                {
                    must = new object[]
                    {
                        new { term = new Dictionary<string, object> { ["chunk_type"] = SnapshotChunkType } },
                        new { term = new Dictionary<string, object> { ["document_hash"] = documentHash } }
                    }
                }
            }
        };
        
        // Serialized with default options, so the verbatim @bool member is written as the bool
        // query key.
        string json = JsonSerializer.Serialize(searchBody);
        HttpResponseMessage response = await _client.SendAsync(
            HttpMethod.Post,
            $"/{_options.SnapshotIndexName}/_search",
            json);
        
        // A non-success search reports that no snapshot exists instead of throwing.
        if (!response.IsSuccessStatusCode)
            return null;
        
        string responseJson = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseJson);
        var root = doc.RootElement;
        // GetProperty throws KeyNotFoundException if the response has no hits.hits, so such a body
        // reaches the caller as an exception.
        var hits = root.GetProperty("hits").GetProperty("hits");
        
        // Hits arrive newest first, and the first one whose snapshot_data deserializes is
        // returned. If the newest is unreadable, the next of the five is tried, and null comes
        // back when none of them parse.
        foreach (var hit in hits.EnumerateArray())
        {
            var source = hit.GetProperty("_source");
            if (source.TryGetProperty("snapshot_data", out var snapshotDataElement))
            {
                string snapshotJson = snapshotDataElement.GetString() ?? string.Empty;
                if (!string.IsNullOrEmpty(snapshotJson))
                {
                    try
                    {
                        return JsonSerializer.Deserialize<FeatureTreeSnapshot>(snapshotJson, _jsonOptions);
                    }
                    catch 
                    {
                        // Continue to next hit if deserialization fails
                    }
                }
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Removes old snapshots, keeping only the most recent 3
    /// </summary>
    private async Task CleanupOldSnapshotsAsync(string documentPath)
    {
        // Matches the same hash and chunk_type as the save that just completed.
        string documentHash = ComputeDocumentHash(documentPath);
        
        // Get all snapshots for document, sorted by timestamp
        var searchBody = new
        {
            size = 100, // Get all snapshots
            sort = new[]
            {
                new Dictionary<string, object> { ["timestamp"] = new { order = "desc" } }
            },
            query = new
            {
                @bool = new
                {
                    must = new object[]
                    {
                        new { term = new Dictionary<string, object> { ["chunk_type"] = SnapshotChunkType } },
                        new { term = new Dictionary<string, object> { ["document_hash"] = documentHash } }
                    }
                }
            }
        };
        
        // Only the 100 newest hits are fetched, so deletion considers ranks 4 through 100.
        string json = JsonSerializer.Serialize(searchBody);
        HttpResponseMessage response = await _client.SendAsync(
            HttpMethod.Post,
            $"/{_options.SnapshotIndexName}/_search",
            json);
        
        // A failed search leaves every snapshot in place without an error, since the save itself
        // has already succeeded.
        if (!response.IsSuccessStatusCode)
            return;
        
        string responseJson = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseJson);
        var root = doc.RootElement;
        // Example: with five snapshots sorted newest first, Skip(3) leaves the two oldest, and
        // each of their snapshot_id values gets its own delete request. Hits without a snapshot_id
        // are skipped.
        var hits = root.GetProperty("hits").GetProperty("hits");

        // Keep only the 3 most recent snapshots
        var snapshotsToDelete = hits.EnumerateArray()
            .Skip(3)
            .Select(hit => hit.GetProperty("_source").TryGetProperty("snapshot_id", out var idElement) 
                ? idElement.GetString() 
                : null)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList();

        if (!snapshotsToDelete.Any())
            return;

        // Each delete matches on snapshot_id by term, so every index document with that ID is
        // removed. Delete responses are not inspected.
        foreach (string? snapshotId in snapshotsToDelete)
        {
            string deleteBody = JsonSerializer.Serialize(new
            {
                query = new
                {
                    term = new Dictionary<string, object> { ["snapshot_id"] = snapshotId! }
                }
            });
            
            await _client.SendAsync(HttpMethod.Post, "/" + _options.SnapshotIndexName + "/_delete_by_query", deleteBody);
        }
    }
    
    private static string ComputeDocumentHash(string documentPath)
    {
        // Lower-casing first makes paths such as C:\Parts\A.SLDPRT and c:\parts\a.sldprt produce
        // the same hash, so they share snapshots.
        return HashUtils.ComputeHashPrefix(documentPath.ToLowerInvariant(), 16);
    }

    public void Dispose()
    {
        // Releases the transport created in the constructor.
        _client?.Dispose();
    }
    
    // #region agent log
    private static void WriteDebugLog(string sessionId, string runId, string hypothesisId, string location, string message, object data)
    {
        // Debug logging is off unless VELLAFEN_DEV_MODE or VELLAFEN_DEBUG_LOGS holds a truthy value.
        if (!IsDebugLoggingEnabled())
        {
            return;
        }

        try
        {
            // The debug directory is created on demand, so the first entry also works where the
            // folder does not exist yet.
            string debugDir = Path.GetDirectoryName(DebugLogPath) ?? string.Empty;
            if (!string.IsNullOrEmpty(debugDir) && !Directory.Exists(debugDir))
            {
                Directory.CreateDirectory(debugDir);
            }

            // The ID joins log_, the millisecond time, an underscore and a 32-character GUID into
            // about 50 characters, then keeps the first 40.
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
            // Each entry is one JSON object on its own line, appended in UTF-8.
            File.AppendAllText(DebugLogPath, JsonSerializer.Serialize(logEntry) + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
            // Logging should not affect runtime behavior.
        }
    }

    private static bool IsDebugLoggingEnabled()
    {
        // Either variable is enough to enable logging, and both are read again for every entry.
        string? devMode = Environment.GetEnvironmentVariable("VELLAFEN_DEV_MODE");
        string? debugLogs = Environment.GetEnvironmentVariable("VELLAFEN_DEBUG_LOGS");
        return IsTruthy(devMode) || IsTruthy(debugLogs);
    }

    private static bool IsTruthy(string? value)
    {
        // Case-insensitive match on 1, true, yes or on. For example, TRUE enables logging, while
        // 0, false or an unset variable (null) does not.
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
    }
    // #endregion
}
