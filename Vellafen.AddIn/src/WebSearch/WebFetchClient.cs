using System;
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

/// <summary>
/// Asks the hosted API to fetch a URL and hand back its readable text.
///
/// The API does the fetching; this side builds the request, sends it authenticated, hands back the
/// text, and returns a failed <see cref="WebPageText"/> rather than throw when it cannot be reached.
///
/// Deliberately the same shape as <see cref="WebSearchClient"/> so the two web tools fail the same way.
/// </summary>
public sealed class WebFetchClient
{
    /// <summary>True once the API is reachable and there is a login behind the request.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(VellafenApiBase.TryGetBaseUrl())
        && UserAuthService.IsSignedIn;

    /// <summary>
    /// Fetch a page, returning its readable text — or a failed result saying why that could not be done:
    /// there is no login, no url was given, the API could not be reached, or it answered with an error.
    ///
    /// Only cancellation is thrown; every other failure is returned.
    /// </summary>
    public async Task<WebPageText> FetchAsync(string url, int maxChars, CancellationToken ct = default)
    {
        // Checked before the url, so a signed-out user gets the login reason even when the url is
        // also blank.
        if (!IsConfigured)
            return WebPageText.Failed(url, "you are not signed in, so the fetch never left this machine");

        if (string.IsNullOrWhiteSpace(url))
            return WebPageText.Failed(url, "no url was given");

        // Everything from here on is inside the try, so a bad body, a transport error or a timeout
        // becomes a failed result instead of escaping to the agent.
        try
        {
            var endpoint = VellafenApiClient.BaseUrl() + "/api/v1/web-fetch";
            // The request body carries url and maxChars only; this side does no trimming itself.
            var json = JsonSerializer.Serialize(new { url, maxChars });

            // Same five-at-a-time ceiling as search; the slot is held until the call returns.
            using var response = await WebResearchGate.RunAsync(() => VellafenApiClient.SendAuthedAsync(
                () => new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                },
                ct,
                timeout: VellafenApiTimeouts.WebResearch), ct).ConfigureAwait(false);

            // No request went out in this case, so the login reason is reported rather than a
            // network one.
            if (response == null)
            {
                // Null only when there is no usable login session.
                return WebPageText.Failed(url, "the hosted fetch needs an active login session and there is none");
            }

            // The body is read before the status check so that an error answer can still be logged
            // with its text.
            var responseText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // The logged body is cut to 800 characters so that a large error page does not
                // flood the log.
                Logger.Warn($"WebFetchClient: HTTP {(int)response.StatusCode}. Body: {TextTruncation.Ellipsize(responseText, 800)}");

                return WebPageText.Failed(url, $"the fetch endpoint returned HTTP {(int)response.StatusCode}");
            }

            // A body that is not JSON throws here and lands in the general catch; a literal JSON
            // null comes back as null and is handled below.
            var parsed = JsonSerializer.Deserialize<FetchResponse>(responseText, SerializerOptions);
            if (parsed == null)
                return WebPageText.Failed(url, "the fetch endpoint returned no readable body");

            // The API can answer 200 and still report a failure in "error"; that counts as a
            // failed fetch, not an empty page.
            if (!string.IsNullOrWhiteSpace(parsed.Error))
                return WebPageText.Failed(url, parsed.Error);

            // Missing fields are tolerated: the url falls back to the one requested, and the title
            // and text fall back to empty.
            return new WebPageText(
                Url: parsed.Url ?? url,
                Title: parsed.Title ?? "",
                Text: parsed.Text ?? "",
                Truncated: parsed.Truncated,
                FailureReason: null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown. A timeout inside the call also
            // surfaces as OperationCanceledException, but with ct not signalled it falls through
            // and is returned as a failure.
            throw;
        }
        catch (Exception ex)
        {
            // Only the message is logged and returned; the model sees the exception text as the
            // reason.
            Logger.Warn($"WebFetchClient.FetchAsync failed: {ex.Message}");
            return WebPageText.Failed(url, ex.Message);
        }
    }

    // The API's response shape, declared here rather than shared.
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private sealed class FetchResponse
    {
        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("truncated")]
        public bool Truncated { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
