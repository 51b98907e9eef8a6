/*
 * Runs best-effort web searches, either directly against the Perplexity search endpoint with a
 * local API key or through the hosted API's web-search route using the signed-in user's bearer
 * token. SearchAsync picks the route: a non-blank local key always wins, otherwise the hosted path
 * is used, and IsConfigured gates both. Each path clamps its limits, posts JSON, and turns HTTP
 * errors, parse errors and other exceptions into a logged null. An empty result set comes back as
 * an empty list, so callers can tell "nothing found" from "failed". Caller cancellation is
 * rethrown, and the HttpClient is disposed only when this class created it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Perplexity;

/// <summary>
/// Thin wrapper around https://api.perplexity.ai/search.
///
/// Configuration:
///  - Reads PERPLEXITY_API_KEY via EnvLoader. Without it, searches go through the
///    hosted API when a base URL is configured and the user is signed in.
///  - All failure paths are best-effort: caller never depends on success. We log via
///    Vellafen.AddIn.Utils.Logger and return null on any error.
/// </summary>
public sealed class PerplexityClient : IDisposable
{
    /// <summary>
    /// Used only by the direct path; the hosted path builds its URL from the configured base URL
    /// instead.
    /// </summary>
    private const string SearchEndpoint = "https://api.perplexity.ai/search";

    /// <summary>
    /// Shared by requests and responses: null properties are left out when writing, and property
    /// names match regardless of case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _httpClient;
    private readonly string _apiKey;
    /// <summary>
    /// Records whether the constructor created _httpClient, so Dispose never disposes an injected
    /// client its owner may still be using.
    /// </summary>
    private readonly bool _ownsHttpClient;

    /// <summary>
    /// Reads PERPLEXITY_API_KEY through EnvLoader with an empty default, and builds its own
    /// HttpClient.
    /// </summary>
    public PerplexityClient()
        : this(EnvLoader.GetEnv("PERPLEXITY_API_KEY", string.Empty), httpClient: null)
    {
    }

    public PerplexityClient(string apiKey, HttpClient? httpClient = null)
    {
        // A null key becomes empty, so the later IsNullOrWhiteSpace checks are the only test for
        // "has a local key".
        _apiKey = apiKey ?? string.Empty;

        if (httpClient == null)
        {
            // Own client gets a 30-second timeout; an injected client keeps whatever timeout its
            // owner set.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            _ownsHttpClient = true;
        }
        else
        {
            _httpClient = httpClient;
            _ownsHttpClient = false;
        }

        // Logs which route is usable at construction time only; sign-in state can change later and
        // is re-checked on each call through IsConfigured.
        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            Logger.Info("PerplexityClient initialized (local API key).");
        }
        else if (CanUseHostedSearch())
        {
            Logger.Info("PerplexityClient initialized (hosted web search via VELLAFEN API).");
        }
        else
        {
            Logger.Warn("PerplexityClient: PERPLEXITY_API_KEY is not set and hosted API is unavailable. Web search will be disabled.");
        }
    }

    /// <summary>
    /// Evaluated on every access, so signing in or out after construction changes the answer.
    /// </summary>
    public bool IsConfigured
        => !string.IsNullOrWhiteSpace(_apiKey) || CanUseHostedSearch();

    /// <summary>
    /// Hosted search needs both a non-blank base URL and a signed-in user.
    /// </summary>
    private static bool CanUseHostedSearch()
        => !string.IsNullOrWhiteSpace(VellafenApiBase.TryGetBaseUrl())
           && UserAuthService.IsSignedIn;

    /// <summary>
    /// Web search. Uses the local Perplexity key when set; otherwise routes
    /// through the hosted API with the user's session.
    /// </summary>
    /// <returns>Result list (possibly empty), or null on failure / not configured.</returns>
    public async Task<List<PerplexitySearchResult>?> SearchAsync(
        string query,
        int maxResults = 5,
        int maxTokensPerPage = 512,
        CancellationToken ct = default)
    {
        // Both "not configured" and a blank query return null, the same value as a failure, not an
        // empty list.
        if (!IsConfigured)
        {
            Logger.Warn("PerplexityClient.SearchAsync called without configuration; returning null.");
            return null;
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        // The local key takes priority even when the user is also signed in; maxTokensPerPage is
        // sent only on this path.
        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            return await SearchDirectAsync(query, maxResults, maxTokensPerPage, ct).ConfigureAwait(false);
        }

        return await SearchViaHostedApiAsync(query, maxResults, ct).ConfigureAwait(false);
    }

    private async Task<List<PerplexitySearchResult>?> SearchDirectAsync(
        string query,
        int maxResults,
        int maxTokensPerPage,
        CancellationToken ct)
    {
        try
        {
            // Clamps to 1..10; for example 0 becomes 1 and 25 becomes 10.
            var clampedMax = Math.Max(1, Math.Min(maxResults, 10));
            // Clamps to 64..2048; for example the default 512 passes through unchanged, 10 becomes
            // 64 and 5000 becomes 2048.
            var clampedTokens = Math.Max(64, Math.Min(maxTokensPerPage, 2048));

            var requestBody = new SearchRequest
            {
                Query = query,
                MaxResults = clampedMax,
                MaxTokensPerPage = clampedTokens
            };

            var json = JsonSerializer.Serialize(requestBody, SerializerOptions);

            using var request = new HttpRequestMessage(HttpMethod.Post, SearchEndpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // The key is set on this request only, not on the client's default headers, so an
            // injected client is not changed.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check so that error responses can be logged, cut
            // to 500 characters.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                Logger.Warn(
                    $"PerplexityClient.SearchAsync: HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Body: {Truncate(body, 500)}");
                return null;
            }

            // A missing or empty results array is logged and returned as an empty list rather than
            // null.
            var parsed = JsonSerializer.Deserialize<SearchResponse>(body, SerializerOptions);
            if (parsed?.Results == null || parsed.Results.Count == 0)
            {
                Logger.Info($"PerplexityClient.SearchAsync: empty result set for query '{Truncate(query, 80)}'.");
                return new List<PerplexitySearchResult>();
            }

            Logger.Info($"PerplexityClient.SearchAsync: returned {parsed.Results.Count} results for '{Truncate(query, 80)}'.");
            return parsed.Results;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation is rethrown rather than turned into null, so callers can stop the
            // search.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn($"PerplexityClient.SearchAsync failed: {ex.Message}");
            return null;
        }
    }

    private async Task<List<PerplexitySearchResult>?> SearchViaHostedApiAsync(
        string query,
        int maxResults,
        CancellationToken ct)
    {
        try
        {
            // RequireBaseUrl sits inside the try, so if it throws, the failure is logged and null
            // is returned like any other error.
            var baseUrl = VellafenApiBase.RequireBaseUrl();
            var clampedMax = Math.Max(1, Math.Min(maxResults, 10));
            // The anonymous object serializes with the names query and maxResults, unlike the
            // snake_case names of the direct request.
            var body = JsonSerializer.Serialize(new { query, maxResults = clampedMax }, SerializerOptions);

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                baseUrl.TrimEnd('/') + "/api/v1/web-search")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };

            // If no bearer token can be applied, the request is never sent and null is returned.
            var authed = await UserAuthService.ApplyBearerAsync(request).ConfigureAwait(false);
            if (!authed)
            {
                Logger.Warn("PerplexityClient: hosted web search requires an active login session.");
                return null;
            }

            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                Logger.Warn(
                    $"PerplexityClient hosted search: HTTP {(int)response.StatusCode}. Body: {Truncate(responseBody, 500)}");
                return null;
            }

            // Results use the same PerplexitySearchResult shape as the direct path, so callers get
            // one item type from both routes.
            var parsed = JsonSerializer.Deserialize<HostedSearchResponse>(responseBody, SerializerOptions);
            if (parsed?.Results == null || parsed.Results.Count == 0)
            {
                Logger.Info($"PerplexityClient hosted search: empty results for '{Truncate(query, 80)}'.");
                return new List<PerplexitySearchResult>();
            }

            Logger.Info($"PerplexityClient hosted search: {parsed.Results.Count} results for '{Truncate(query, 80)}'.");
            return parsed.Results;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only caller cancellation escapes; an HttpClient timeout also raises
            // OperationCanceledException, but with ct not cancelled, so it falls through to the
            // general catch and yields null.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn($"PerplexityClient hosted search failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Disposes only a client this instance created; an injected HttpClient is left to its owner.
    /// </summary>
    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// Returns empty for null and the input unchanged when it fits; otherwise it returns the first
    /// max characters plus "...", so a 600-character body with max 500 logs 500 characters and the
    /// ellipsis.
    /// </summary>
    private static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s) || s.Length <= max)
        {
            return s ?? string.Empty;
        }
        return s.Substring(0, max) + "...";
    }

    /// <summary>
    /// Request body for the direct endpoint, with its snake_case JSON names set explicitly.
    /// </summary>
    private sealed class SearchRequest
    {
        [JsonPropertyName("query")]
        public string Query { get; set; } = string.Empty;

        [JsonPropertyName("max_results")]
        public int MaxResults { get; set; }

        [JsonPropertyName("max_tokens_per_page")]
        public int MaxTokensPerPage { get; set; }
    }

    private sealed class SearchResponse
    {
        [JsonPropertyName("results")]
        public List<PerplexitySearchResult>? Results { get; set; }
    }

    private sealed class HostedSearchResponse
    {
        [JsonPropertyName("results")]
        public List<PerplexitySearchResult>? Results { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}

/// <summary>
/// One search hit, shared by both routes; Title, Url and Snippet default to empty, while Date and
/// LastUpdated stay null when absent.
/// </summary>
public sealed class PerplexitySearchResult
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("snippet")]
    public string Snippet { get; set; } = string.Empty;

    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonPropertyName("last_updated")]
    public string? LastUpdated { get; set; }
}
