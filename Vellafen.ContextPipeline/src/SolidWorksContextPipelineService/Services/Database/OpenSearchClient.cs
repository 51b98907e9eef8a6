/*
 * Sends requests to an OpenSearch endpoint, signing each one with AWS SigV4 for the "aoss" service
 * before it goes out over this instance's HttpClient. Callers give SendAsync a relative path, can
 * test responses with IsNotFound, and dispose the client to release the HttpClient.
 */
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Utils;
using System;
using System.Net;
using System.Net.Http;
using Task = System.Threading.Tasks.Task;
namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Database
{
    public sealed class OpenSearchClient : IOpenSearchTransport, IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly Uri _baseUri;
        private readonly string _region;
        private const string ServiceName = "aoss";

        public OpenSearchClient(string endpoint, string region)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                throw new ArgumentException("OpenSearch endpoint is required.", nameof(endpoint));
            }

            if (string.IsNullOrWhiteSpace(region))
            {
                throw new ArgumentException("AWS region is required for OpenSearch signing.", nameof(region));
            }

            _baseUri = new Uri(endpoint.TrimEnd('/') + "/");
            _region = region;
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        public async System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? jsonBody = null, string contentType = "application/json")
        {
            // A leading slash would resolve from the host root and drop the base path, so it is
            // stripped.
            var requestUri = new Uri(_baseUri, path.TrimStart('/'));
            var request = new HttpRequestMessage(method, requestUri);

            // A null or empty body leaves Content unset, so no body is sent.
            if (!string.IsNullOrEmpty(jsonBody))
            {
                request.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, contentType);
            }

            // Signing comes after the body is attached so the signature covers it.
            await AwsSigV4Signer.SignAsync(request, _region, ServiceName);
            return await _httpClient.SendAsync(request);
        }

        public static bool IsNotFound(HttpResponseMessage response)
        {
            return response.StatusCode == HttpStatusCode.NotFound;
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
