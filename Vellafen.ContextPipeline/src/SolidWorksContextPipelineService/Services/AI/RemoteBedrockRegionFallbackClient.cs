/*
 * Implements the Bedrock client interface by forwarding each call to the hosted API over HTTP.
 * Each call resolves the base URL through PipelineApiBase, attaches the session token through
 * PipelineCloudHttp, and POSTs JSON. On a non-success status it throws InvalidOperationException
 * with the status code and the response body. ConverseAsync serializes the SDK request with custom
 * converters and deserializes the SDK response. InvokeModelAsync wraps the raw body in an envelope
 * and returns the response text unchanged.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Amazon.BedrockRuntime.Model;
using Vellafen.AddIn.Serialization;
using Vellafen.ContextPipeline.Serialization;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Http;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI
{
    public sealed class RemoteBedrockRegionFallbackClient : IBedrockRegionFallbackClient
    {
        /// <summary>
        /// Static and shared by every instance; the fixed 15-minute timeout covers each whole send
        /// and does not come from options.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromMinutes(15)
        };

        private readonly JsonSerializerSettings _jsonSettings;

        public RemoteBedrockRegionFallbackClient(IOptions<AiOptions> options)
        {
            // The Amazon Document converter lets Converse payloads that contain Document values
            // serialize through Newtonsoft, and the MemoryStream converter writes image bytes as
            // base64. Ignoring nulls keeps unset SDK properties out of the body.
            _jsonSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Converters = { new AmazonDocumentNewtonsoftConverter(), new MemoryStreamBase64NewtonsoftConverter() }
            };
        }

        /// <summary>
        /// Throws before any request is built when no URL resolves, so both calls stop early with
        /// the configuration message.
        /// </summary>
        private static string BaseUrl()
        {
            var u = PipelineApiBase.TryGetBaseUrl();
            if (string.IsNullOrWhiteSpace(u))
            {
                throw new InvalidOperationException(
                    "VELLAFEN API base URL is not configured. Set VELLAFEN_API_BASE_URL, Vellafen.Api.json, or install with ApiBaseUrl registry.");
            }

            return u.TrimEnd('/');
        }

        public async Task<ConverseResponse> ConverseAsync(ConverseRequest request)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl() + "/api/v1/bedrock/converse");
            PipelineCloudHttp.ApplySessionHeaders(req);
            var json = JsonConvert.SerializeObject(request, _jsonSettings);
            req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Bedrock converse API error {(int)resp.StatusCode}: {text}");
            }

            // A body that deserializes to null, such as the literal null, becomes an exception
            // instead of a return value.
            return JsonConvert.DeserializeObject<ConverseResponse>(text, _jsonSettings)
                   ?? throw new InvalidOperationException("Invalid ConverseResponse JSON.");
        }

        public async Task<string> InvokeModelAsync(string modelId, string contentType, string accept, byte[] body)
        {
            // The request bytes are decoded as UTF-8 and sent as a JSON string under bodyJson, not
            // as a nested object: a body of {"a":1} becomes the string value "{\"a\":1}". The
            // contentType and accept arguments are not forwarded.
            var text = System.Text.Encoding.UTF8.GetString(body);
            var envelope = new JObject
            {
                ["modelId"] = modelId,
                ["bodyJson"] = text
            };
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl() + "/api/v1/bedrock/invoke-model");
            PipelineCloudHttp.ApplySessionHeaders(req);
            req.Content = new StringContent(envelope.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            var responseText = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Bedrock invoke-model API error {(int)resp.StatusCode}: {responseText}");
            }

            return responseText;
        }

        /// <summary>
        /// Nothing to release, because the HttpClient is static and outlives each instance.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
