/*
 * Sends feature tree documents to the context pipeline service over HTTP and probes its health
 * route. One instance owns a single HttpClient with a 30-second timeout and a camelCase serializer
 * setup, both fixed by the constructor. The full and incremental senders each build an anonymous
 * request object, serialize it and POST it to the same /api/tree/update route. The server tells
 * the two apart by the updateType field. Inside their try blocks, non-success statuses and
 * exceptions are logged and returned as false rather than thrown. Dispose releases the HttpClient,
 * so the instance must not be used after that.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Client;

/// <summary>
/// HTTP client for sending updates to the Context Pipeline service
/// </summary>
public sealed class ContextPipelineClient : IDisposable
{
    /// <summary>
    /// Created and owned by this instance, used by every request it makes, and released in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Stored without trailing slashes so that each route can be appended with a single leading
    /// slash.
    /// </summary>
    private readonly string _baseUrl;
    /// <summary>
    /// CamelCase naming mainly shapes the nested document's properties, because the anonymous
    /// request fields are already written in camelCase.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly ILogger<ContextPipelineClient>? _logger;

    /// <summary>
    /// Initializes a new instance of the ContextPipelineClient
    /// </summary>
    /// <param name="baseUrl">Base URL of the context pipeline service (e.g., http://localhost:8080)</param>
    /// <param name="logger">Optional logger instance</param>
    public ContextPipelineClient(string baseUrl, ILogger<ContextPipelineClient>? logger = null)
    {
        _baseUrl = baseUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(baseUrl));
        _logger = logger;
        // A request that runs past the 30-second timeout surfaces as an exception, which the send
        // and health methods catch and report as false.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
        _logger?.LogDebug("ContextPipelineClient initialized. Base URL: {BaseUrl}", _baseUrl);
    }

    /// <summary>
    /// Sends a full feature tree update to the context pipeline service
    /// </summary>
    /// <param name="document">Feature tree document to send</param>
    /// <param name="documentPath">Path to the SolidWorks document</param>
    /// <returns>True if successful, false otherwise</returns>
    public async Task<bool> SendFullUpdate(FeatureTreeDocument document, string documentPath)
    {
        _logger?.LogInformation("Sending full update to context pipeline: {DocumentPath}", documentPath);
        // Because of ?., these arguments are evaluated only when a logger is present, and this
        // line runs before the try block.
        _logger?.LogDebug("Update contains {NodeCount} root nodes", document.FeatureTree.Count);

        try
        {
            var updateRequest = new
            {
                documentPath,
                updateType = "full",
                document
            };

            // Serialization happens inside the try, so a serializer exception is logged and yields
            // false instead of propagating.
            string json = JsonSerializer.Serialize(updateRequest, _jsonOptions);
            // The logged size counts the UTF-8 bytes of the JSON text, which matches the encoding
            // StringContent sends.
            int payloadSize = Encoding.UTF8.GetByteCount(json);
            _logger?.LogDebug("Payload size: {PayloadSize} bytes", payloadSize);
            
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            string url = $"{_baseUrl}/api/tree/update";
            _logger?.LogDebug("POST {Url}", url);
            
            // The timing wraps only the POST, so serialization time is not part of the logged
            // duration.
            var startTime = DateTime.UtcNow;
            HttpResponseMessage response = await _httpClient.PostAsync(url, content);
            var duration = DateTime.UtcNow - startTime;

            // Any 2xx status counts as success. The response body is read only on failure, and
            // only for the warning log.
            if (response.IsSuccessStatusCode)
            {
                _logger?.LogInformation("Full update sent successfully in {Duration}ms. Status: {StatusCode}", 
                    duration.TotalMilliseconds, response.StatusCode);
                return true;
            }
            else
            {
                string responseBody = await response.Content.ReadAsStringAsync();
                _logger?.LogWarning(
                    "Full update failed. Status: {StatusCode}, Response: {ResponseBody}",
                    response.StatusCode, responseBody);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error sending full update to {BaseUrl}: {ErrorMessage}", _baseUrl, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Sends an incremental feature tree update to the context pipeline service
    /// </summary>
    /// <param name="updatedTree">Full updated tree document (includes both changed and unchanged segments)</param>
    /// <param name="documentPath">Path to the SolidWorks document</param>
    /// <param name="changedSegmentIds">IDs of segments that changed</param>
    /// <param name="unchangedSegmentIds">IDs of segments that remained unchanged</param>
    /// <returns>True if successful, false otherwise</returns>
    public async Task<bool> SendIncrementalUpdate(
        FeatureTreeDocument updatedTree,
        string documentPath,
        string[] changedSegmentIds,
        string[] unchangedSegmentIds)
    {
        _logger?.LogInformation("Sending incremental update to context pipeline: {DocumentPath}", documentPath);
        // With a logger present, both arrays must be non-null here, because their Length is read
        // before the try block.
        _logger?.LogDebug("Update: {ChangedCount} changed, {UnchangedCount} unchanged segments",
            changedSegmentIds.Length, unchangedSegmentIds.Length);

        try
        {
            // Carries the whole updated tree together with the two ID lists. The lists are sent
            // exactly as given, and this method does not compare them with the tree.
            var updateRequest = new
            {
                documentPath,
                updateType = "incremental",
                document = updatedTree,
                changedSegmentIds,
                unchangedSegmentIds
            };

            string json = JsonSerializer.Serialize(updateRequest, _jsonOptions);
            int payloadSize = Encoding.UTF8.GetByteCount(json);
            _logger?.LogDebug("Payload size: {PayloadSize} bytes", payloadSize);
            
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Same route as SendFullUpdate; only the updateType value and the extra ID arrays
            // differ.
            string url = $"{_baseUrl}/api/tree/update";
            _logger?.LogDebug("POST {Url}", url);
            
            var startTime = DateTime.UtcNow;
            HttpResponseMessage response = await _httpClient.PostAsync(url, content);
            var duration = DateTime.UtcNow - startTime;

            if (response.IsSuccessStatusCode)
            {
                _logger?.LogInformation("Incremental update sent successfully in {Duration}ms. Status: {StatusCode}", 
                    duration.TotalMilliseconds, response.StatusCode);
                return true;
            }
            else
            {
                string responseBody = await response.Content.ReadAsStringAsync();
                _logger?.LogWarning(
                    "Incremental update failed. Status: {StatusCode}, Response: {ResponseBody}",
                    response.StatusCode, responseBody);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error sending incremental update to {BaseUrl}: {ErrorMessage}", _baseUrl, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks if the context pipeline service is available
    /// </summary>
    /// <returns>True if service is available, false otherwise</returns>
    public async Task<bool> IsAvailableAsync()
    {
        // Only the status code matters: any 2xx from the health route means available, and the
        // body is never read.
        string url = $"{_baseUrl}/api/health";
        _logger?.LogDebug("Checking context pipeline service availability: GET {Url}", url);
        
        try
        {
            var startTime = DateTime.UtcNow;
            HttpResponseMessage response = await _httpClient.GetAsync(url);
            var duration = DateTime.UtcNow - startTime;
            bool isAvailable = response.IsSuccessStatusCode;
            _logger?.LogDebug("Health check completed in {Duration}ms. Status: {StatusCode}, Available: {IsAvailable}", 
                duration.TotalMilliseconds, response.StatusCode, isAvailable);
            return isAvailable;
        }
        catch (Exception ex)
        {
            // Network failures and the 30-second timeout land here and report the service as
            // unavailable instead of throwing.
            _logger?.LogWarning(ex, "Health check failed: {ErrorMessage}", ex.Message);
            return false;
        }
    }

    public void Dispose()
    {
        _httpClient?.Dispose();
    }
}
