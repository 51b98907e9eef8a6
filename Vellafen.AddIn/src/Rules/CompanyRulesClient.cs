using System;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Rules;

/// <summary>
/// Fetches the user's uploaded engineering-standards digest so it can be injected
/// into the LLM system prompt as MANDATORY rules.
///
/// Requests carry the user's bearer token (<see cref="UserAuthService"/>).
///
/// Lookups are best-effort: base URL not configured, signed-out, network error
/// and empty digest all degrade to "no standards block" rather than blocking or
/// failing the user's request. A short local cache keeps the prompt path off the
/// network on every message.
/// </summary>
public sealed class CompanyRulesClient
{
    /// <summary>
    /// One shared client for all instances, so connections are reused. Downloads and deletes fail
    /// after 15 seconds.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    // Positive digests change rarely, so cache them for a while. An EMPTY digest
    // can flip to non-empty as soon as an upload finishes digesting, so it
    // expires much sooner.
    private static readonly TimeSpan DigestTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan EmptyDigestTtl = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The cache is static, so every instance and every user session in the process shares one
    /// digest.
    /// </summary>
    private static readonly object CacheLock = new();
    private static string? _cachedDigestJson;
    private static DateTimeOffset _cachedAt = DateTimeOffset.MinValue;
    private static bool _cachedEmpty;

    /// <summary>
    /// Upload size limit of 25,000,000 bytes, checked locally before sending.
    /// </summary>
    public const long MaxRulesPdfBytes = 25_000_000;
    /// <summary>
    /// Separate client with a longer timeout so a large PDF upload is not cut off at 15 seconds.
    /// </summary>
    private static readonly HttpClient UploadHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(3)
    };

    /// <summary>
    /// The per-user digest JSON, or null when there is nothing to enforce
    /// (not configured / signed out / API error / no standards uploaded).
    /// </summary>
    public async Task<string?> GetDigestJsonAsync(CancellationToken cancellationToken = default)
    {
        lock (CacheLock)
        {
            // Example: an empty digest fetched 30 seconds ago is past its 20-second lifetime and
            // is refetched, while a non-empty one stays cached for 5 minutes.
            var ttl = _cachedEmpty ? EmptyDigestTtl : DigestTtl;
            if (DateTimeOffset.UtcNow - _cachedAt < ttl)
            {
                // A cached null is returned as-is. A failed fetch is therefore also cached, for
                // the short empty lifetime.
                return _cachedDigestJson;
            }
        }

        // The fetch runs outside the lock, so concurrent callers that miss may each fetch, and the
        // last write wins.
        var json = await FetchAsync("/api/v1/company-standards/digest", cancellationToken)
            .ConfigureAwait(false);

        lock (CacheLock)
        {
            _cachedDigestJson = json;
            _cachedEmpty = string.IsNullOrWhiteSpace(json);
            _cachedAt = DateTimeOffset.UtcNow;
        }

        return json;
    }

    /// <summary>Drop the digest cache so the next GetDigestJsonAsync refetches.</summary>
    public static void InvalidateCache()
    {
        lock (CacheLock)
        {
            _cachedDigestJson = null;
            _cachedEmpty = false;
            // MinValue puts the cache timestamp past every lifetime, so the next call always
            // fetches.
            _cachedAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// When a document list shows a document finished digesting, drop the cached
    /// digest so the NEXT message picks the standards up immediately.
    /// </summary>
    public static void InvalidateCacheIfDigestReady(string? listJson)
    {
        if (string.IsNullOrWhiteSpace(listJson))
        {
            return;
        }

        try
        {
            var docs = JObject.Parse(listJson)["documents"] as JArray;
            if (docs == null)
            {
                return;
            }

            foreach (var d in docs)
            {
                var status = d?["digestStatus"]?.ToString();
                // A single ready document is enough to drop the cache. Other statuses leave it
                // untouched.
                if (string.Equals(status, "ready", StringComparison.OrdinalIgnoreCase))
                {
                    InvalidateCache();
                    return;
                }
            }
        }
        catch
        {
            // Ignore malformed list JSON.
        }
    }

    /// <summary>
    /// On-demand deep detail for a single digested topic. <c>null</c> when unavailable.
    /// </summary>
    public async Task<string?> GetTopicDetailJsonAsync(string topic, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(topic))
        {
            return null;
        }

        // The topic is trimmed and escaped, so spaces or an ampersand cannot break the query
        // string.
        return await FetchAsync(
                "/api/v1/company-standards/detail?topic=" + Uri.EscapeDataString(topic.Trim()),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the MANDATORY company-standards block from a digest JSON payload
    /// (core rules + per-document topic outlines). Null when the payload carries
    /// nothing to enforce.
    /// </summary>
    public static string? BuildPromptSection(string? digestJson)
    {
        if (string.IsNullOrWhiteSpace(digestJson))
        {
            return null;
        }

        JObject doc;
        try
        {
            doc = JObject.Parse(digestJson);
        }
        catch
        {
            return null;
        }

        var coreRules = doc["coreRules"] as JArray;
        var index = doc["index"] as JArray;

        bool hasRules = coreRules != null && coreRules.Count > 0;
        bool hasIndex = index != null && index.Count > 0;
        // Only coreRules and index produce output. A digest carrying neither adds no block to the
        // prompt.
        if (!hasRules && !hasIndex)
        {
            return null;
        }

        var sb = new StringBuilder();
        sb.AppendLine("## Company engineering standards (MANDATORY)");
        sb.AppendLine("This organization has uploaded engineering standards. Every answer and every model/drawing change MUST follow these rules:");
        sb.AppendLine("When you offer options or defaults that come from these standards (materials, fasteners, tolerances, finishes, title-block conventions, etc.), briefly ground them in the company standard — lead with a short phrase like \"Your company standard typically specifies…\" instead of \"common options\", so the user sees the guidance comes from their standards. Keep it to one short lead-in; do not lecture or restate the whole standard.");

        if (hasRules)
        {
            foreach (var el in coreRules!)
            {
                // Each array element is stringified, so a non-string rule appears as its JSON
                // text. Blank rules are skipped.
                var rule = el.ToString().Trim();
                if (rule.Length > 0)
                {
                    sb.AppendLine("- " + rule);
                }
            }
        }

        if (hasIndex)
        {
            sb.AppendLine();
            // This tool name must match the tool the prompt side registers, or the model will be
            // told to call a tool that does not exist.
            sb.AppendLine("Detailed sections are available via the get_company_standard_detail tool (call it before work that touches one of these topics):");
            foreach (var entry in index!)
            {
                // A missing fileName shows as "document", and a missing topics array yields no
                // lines for that entry.
                var fileName = entry["fileName"]?.ToString() ?? "document";
                var topics = entry["topics"] as JArray ?? new JArray();

                foreach (var t in topics)
                {
                    var topic = t["topic"]?.ToString();
                    if (string.IsNullOrWhiteSpace(topic))
                    {
                        continue;
                    }

                    var summary = t["summary"]?.ToString();
                    sb.AppendLine($"- {topic} ({fileName}){(string.IsNullOrWhiteSpace(summary) ? "" : ": " + summary)}");
                }
            }
        }

        // TrimEnd drops the trailing newline so callers can join sections without blank gaps.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Lists the user's uploaded standards docs (raw API JSON), or null.</summary>
    public async Task<string?> ListDocsJsonAsync(CancellationToken cancellationToken = default)
    {
        var json = await FetchAsync("/api/v1/company-standards", cancellationToken).ConfigureAwait(false);
        // Listing also picks up documents that finished digesting since the last fetch.
        InvalidateCacheIfDigestReady(json);
        return json;
    }

    /// <summary>Uploads a PDF; returns the API's JSON response, or null on failure.</summary>
    public async Task<string?> UploadPdfJsonAsync(string fileName, string localPath,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = VellafenApiBase.TryGetBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl) ||
            string.IsNullOrWhiteSpace(fileName) ||
            string.IsNullOrWhiteSpace(localPath))
        {
            return null;
        }

        var fi = new FileInfo(localPath);
        // Empty and oversized files are rejected here without a request, and the caller gets the
        // same null as for a server error.
        if (!fi.Exists || fi.Length == 0 || fi.Length > MaxRulesPdfBytes)
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(localPath);
            using var req = new HttpRequestMessage(HttpMethod.Post,
                baseUrl.TrimEnd('/') + "/api/v1/company-standards?fileName=" + Uri.EscapeDataString(fileName));
            // The file is streamed rather than loaded into memory. The stream stays open until the
            // request finishes.
            req.Content = new StreamContent(stream);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            if (!await UserAuthService.ApplyBearerAsync(req).ConfigureAwait(false))
            {
                return null;
            }

            using var resp = await UploadHttp.SendAsync(req, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so it can go into the failure log.
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"CompanyRulesClient upload '{fileName}' failed: HTTP {(int)resp.StatusCode} {body}");
                return null;
            }

            InvalidateCache(); // new doc → cached digest is stale
            return body;
        }
        catch (Exception ex)
        {
            Logger.Warn($"CompanyRulesClient upload '{fileName}' failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Deletes one owned standards doc; true on 2xx.</summary>
    public async Task<bool> DeleteDocAsync(string docId, CancellationToken cancellationToken = default)
    {
        var baseUrl = VellafenApiBase.TryGetBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(docId))
        {
            return false;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete,
                baseUrl.TrimEnd('/') + "/api/v1/company-standards/" + Uri.EscapeDataString(docId));
            if (!await UserAuthService.ApplyBearerAsync(req).ConfigureAwait(false))
            {
                return false;
            }

            // Uses the short-timeout client, unlike uploads.
            using var resp = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                InvalidateCache();
            }
            else
            {
                Logger.Warn($"CompanyRulesClient delete '{docId}' failed: HTTP {(int)resp.StatusCode}");
            }

            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Logger.Warn($"CompanyRulesClient delete '{docId}' failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>GETs an API path with the user's bearer; the body on 2xx, otherwise null.</summary>
    private static async Task<string?> FetchAsync(string path, CancellationToken cancellationToken)
    {
        var baseUrl = VellafenApiBase.TryGetBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + path);
            // Not signed in, or no token available, returns null without sending any request.
            if (!await UserAuthService.ApplyBearerAsync(req).ConfigureAwait(false))
            {
                return null;
            }

            using var resp = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
        }
        catch (Exception ex)
        {
            Logger.Warn($"CompanyRulesClient {path} failed: {ex.Message}");
            return null;
        }
    }
}
