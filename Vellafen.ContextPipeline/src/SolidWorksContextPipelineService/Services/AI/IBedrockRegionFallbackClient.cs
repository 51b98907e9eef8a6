using Amazon.BedrockRuntime.Model;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;

/// <summary>
/// Bedrock call surface for Converse and InvokeModel requests.
/// </summary>
public interface IBedrockRegionFallbackClient
{
    /// <summary>
    /// Sends a Converse request and returns the model's structured response.
    /// </summary>
    Task<ConverseResponse> ConverseAsync(ConverseRequest request);
    /// <summary>
    /// Returns the response body as a string for a raw model invocation.
    /// </summary>
    Task<string> InvokeModelAsync(string modelId, string contentType, string accept, byte[] body);
}
