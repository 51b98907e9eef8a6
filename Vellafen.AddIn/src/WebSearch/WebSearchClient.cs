using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.WebSearch;

public sealed class WebSearchClient : IWebSearch
{
    // The most results one request may ask for; requests are clamped to it.
    private const int MaxResultCeiling = 10;

    // How much of a query a log line carries. Long enough to tell one search from another; short
    // enough that a transcript of many queries stays readable.
    private const int QueryLogChars = 80;

    public WebSearchClient()
    {
        // This is logged once, at construction; sign-in state can change later, so each call
        // checks IsConfigured again.
        Logger.Info(IsConfigured
            ? "WebSearchClient initialized (hosted web search via VELLAFEN API)."
            : "WebSearchClient: not signed in or no API base URL. Web search will be disabled.");
    }

    // Configured only when the API has a base URL AND there is a login behind it.
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(VellafenApiBase.TryGetBaseUrl()) && UserAuthService.IsSignedIn;

    /// <summary>
    /// Searches the web. Returns a <see cref="WebSearchOutcome"/> that says not just what came back but
    /// whether the search RAN, and what failed when it did not.
    /// </summary>
    public async Task<WebSearchOutcome> SearchAsync(string query, int maxResults = 5, CancellationToken ct = default)
    {
        // Both the base URL and the login are checked per call, so signing out between calls
        // disables search without rebuilding the client.
        if (!IsConfigured)
        {
            // Logged per call, so each search that reaches here says why it did not run.
            Logger.Warn("WebSearchClient.SearchAsync called without configuration; returning null.");
            return WebSearchOutcome.Failed(WebResearchFailure.NotConfigured(
                "you are not signed in, or no VELLAFEN API base URL is configured, so the search never left this machine"));
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            return WebSearchOutcome.Failed(WebResearchFailure.OfStatus(HttpStatusCode.BadRequest, "the query was empty"));
        }

        try
        {
            // The API owns the search keys; this sends only the query and how many results.
            var endpoint = VellafenApiClient.BaseUrl() + "/api/v1/web-search";

            // The count is clamped to 1..10. Example: 0 becomes 1, 50 becomes 10, and 5 stays 5.
            var clampedResults = Math.Max(1, Math.Min(maxResults, MaxResultCeiling));
            // Null properties are left out of the request because of WhenWritingNull.
            var json = JsonSerializer.Serialize(new { query, maxResults = clampedResults }, SerializerOptions);

            // Five at a time, shared with fetch. See WebResearchGate for what the semaphore covers.
            using var response = await WebResearchGate.RunAsync(() => VellafenApiClient.SendAuthedAsync(
                () => new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                },
                ct,
                timeout: VellafenApiTimeouts.WebResearch), ct).ConfigureAwait(false);

            // A null response means nothing was sent, so this is reported as NotConfigured rather
            // than as a network fault.
            if (response == null)
            {
                // Null only when there is no usable login session.
                Logger.Warn("WebSearchClient: hosted web search requires an active login session.");
                return WebSearchOutcome.Failed(WebResearchFailure.NotConfigured(
                    "the hosted search needs an active login session and there is none"));
            }

            // The body is read first so that both the error log and ReasonFromBody can use it.
            var responseText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                Logger.Warn($"WebSearchClient: HTTP {(int)response.StatusCode}. Body: {TextTruncation.Ellipsize(responseText, 800)}");

                // OfStatus picks the fault from the status code alone; the body only supplies the
                // reason text shown to the model.
                return WebSearchOutcome.Failed(WebResearchFailure.OfStatus(
                    response.StatusCode,
                    ReasonFromBody(responseText, (int)response.StatusCode)));
            }

            // Here a body that is not JSON throws and is returned as an Upstream failure through
            // OfException.
            var parsed = JsonSerializer.Deserialize<HostedSearchResponse>(responseText, SerializerOptions);
            // A null body or a missing "results" still counts as a search that ran and found
            // nothing, not a failure.
            var results = parsed?.Results ?? new List<WebSearchResult>();

            // The query is cut to QueryLogChars so that long prompts do not swamp the log.
            Logger.Info($"WebSearchClient: {results.Count} results for '{TextTruncation.Ellipsize(query, QueryLogChars)}'.");

            // Failure is null here, so Searched is true even when the result list is empty.
            return new WebSearchOutcome(results, parsed?.Answer ?? "", Failure: null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation the caller asked for propagates. An internal timeout reaches the
            // general catch and is classified as TimedOut.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn($"WebSearchClient.SearchAsync failed: {ex.Message}");
            // Any other exception becomes a returned outcome; the agent never sees a throw from a
            // search except its own cancellation.
            return WebSearchOutcome.Failed(WebResearchFailure.OfException(ex));
        }
    }

    // Pull the API's own explanation out of an error body when there is one, so the model is told why
    // rather than a bare status number. "message" wins over "error"; a body that is not JSON falls back
    // to the status code.
    private static string ReasonFromBody(string responseText, int statusCode)
    {
        // This parse must not throw, because it runs while a failure is already being built.
        try
        {
            // A body of JSON null gives null here, and the ?. checks below then fall through to
            // the status message.
            var problem = JsonSerializer.Deserialize<HostedSearchResponse>(responseText, SerializerOptions);
            if (!string.IsNullOrWhiteSpace(problem?.Message))
                return problem.Message;
            if (!string.IsNullOrWhiteSpace(problem?.Error))
                return problem.Error;
        }
        catch (JsonException)
        {
        }

        return $"the search endpoint returned HTTP {statusCode}";
    }

    /// <summary>
    /// These options are shared by the request serializer and both response parsers.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The API's answer to a search: the result list, an optional answer, and error fields on failure.
    /// Declared here rather than shared.
    /// </summary>
    private sealed class HostedSearchResponse
    {
        [JsonPropertyName("results")]
        public List<WebSearchResult>? Results { get; set; }

        [JsonPropertyName("answer")]
        public string? Answer { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}

/// <summary>
/// What one search attempt produced — the results, and whether the search RAN at all — because
/// "search failed" and "search found nothing" call for opposite answers.
///
/// <c>Searched</c> is true when the search round-trip completed, false when it could not (not
/// configured, transport, timeout, or a backend error).
/// </summary>
public sealed record WebSearchOutcome(
    IReadOnlyList<WebSearchResult> Results,
    string Answer,
    WebResearchFailure? Failure
)
{
    /// <summary>True when the search round-trip completed — including one that found nothing.</summary>
    public bool Searched => Failure is null;

    /// <summary>Why the search did not run. Null when the search ran (it may still have returned no results).</summary>
    public string? FailureReason => Failure?.Reason;

    /// <summary>
    /// A failed outcome always gets a fresh empty list, so Results is never null for callers.
    /// </summary>
    public static WebSearchOutcome Failed(WebResearchFailure failure) =>
        new(new List<WebSearchResult>(), "", failure);
}

public sealed class WebSearchResult
{
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("snippet")] public string Snippet { get; set; } = string.Empty;
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("last_updated")] public string? LastUpdated { get; set; }
}
