/*
 * Sends OpenSearch HTTP calls through the hosted API rather than straight to a cluster. SendAsync
 * wraps the method, path, body and content type in a JSON envelope and posts it with session
 * headers to the pipeline OpenSearch endpoint. It then unwraps the `statusCode` and `body` from
 * the reply into a new HttpResponseMessage. Callers therefore see OpenSearch's own status, while a
 * failure of the proxy itself throws. Every instance shares one static HttpClient, so Dispose
 * leaves it alone.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Http;
using Microsoft.Extensions.Logging;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Database
{
    /// <summary>
    /// Routes OpenSearch HTTP calls through Vellafen.Cloud (session-authenticated).
    /// </summary>
    public sealed class CloudOpenSearchTransport : IOpenSearchTransport, IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Static, so all transports reuse one client and its connections. The five-minute timeout
        /// covers the whole proxy round trip, including the OpenSearch call made behind it.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromMinutes(5),
        };

        public CloudOpenSearchTransport(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<HttpResponseMessage> SendAsync(
            HttpMethod method,
            string path,
            string? jsonBody = null,
            string contentType = "application/json")
        {
            // The base URL is looked up on every call, so a configuration change is picked up
            // without creating a new transport.
            var baseUrl = PipelineApiBase.TryGetBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException(
                    "Hosted API base URL is not configured (VELLAFEN_API_BASE_URL, Vellafen.Api.json, or registry).");

            // The caller's verb travels inside the envelope as a string such as "DELETE"; the
            // request to the proxy is always a POST.
            var proxyRequest = new
            {
                method = method.Method,
                path,
                body = jsonBody,
                contentType,
            };

            // TrimEnd keeps the joined URL to a single slash: a base of "host/" or "host" both
            // become "host/api/v1/pipeline/opensearch".
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/api/v1/pipeline/opensearch");
            PipelineCloudHttp.ApplySessionHeaders(req);
            req.Content = new StringContent(JsonSerializer.Serialize(proxyRequest), Encoding.UTF8, "application/json");

            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            var outer = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            // Only a non-success status from the proxy throws here. An OpenSearch error such as
            // 404 comes back inside a successful wrapper and is returned as a response, not
            // thrown.
            if (!resp.IsSuccessStatusCode)
            {
                // The log keeps at most the first 500 characters of the body, while the exception
                // message below carries the whole body.
                _logger.LogWarning("OpenSearch proxy HTTP {Status}: {Body}", (int)resp.StatusCode,
                    outer.Length > 500 ? outer[..500] : outer);
                throw new InvalidOperationException($"OpenSearch proxy error {(int)resp.StatusCode}: {outer}");
            }

            // An empty or whitespace reply is parsed as "{}", so it fails on the missing
            // statusCode check below rather than with a JSON parse error.
            using var wrapper = JsonDocument.Parse(string.IsNullOrWhiteSpace(outer) ? "{}" : outer);
            var wr = wrapper.RootElement;
            if (!wr.TryGetProperty("statusCode", out var scEl))
                throw new InvalidOperationException("OpenSearch proxy response missing statusCode.");

            // GetInt32 throws if statusCode is not a JSON number. A null or absent body becomes an
            // empty string.
            int osStatus = scEl.GetInt32();
            string osBody = wr.TryGetProperty("body", out var bodyEl) ? bodyEl.GetString() ?? "" : "";

            // The rebuilt response is always labelled application/json, whatever contentType the
            // caller sent.
            return new HttpResponseMessage((HttpStatusCode)osStatus)
            {
                Content = new StringContent(osBody, Encoding.UTF8, "application/json"),
            };
        }

        public void Dispose()
        {
            // Shared HttpClient — do not dispose.
        }
    }
}
