namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Database;

/// <summary>
/// Thin HTTP transport over the OpenSearch cluster REST API.
/// </summary>
public interface IOpenSearchTransport : IDisposable
{
    /// <summary>
    /// Sends a request to the OpenSearch cluster, with an optional body of
    /// <paramref name="contentType"/> (defaults to application/json).
    /// </summary>
    Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? jsonBody = null, string contentType = "application/json");
}
