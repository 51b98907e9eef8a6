/*
 * Builds the client used for Bedrock calls with region fallback. Both arguments must pass a null
 * check, and then it returns a RemoteBedrockRegionFallbackClient constructed from the AI options.
 */
using System.Net.Http;
using System.Text.Json;
using Amazon;
using Amazon.BedrockRuntime.Model;
using Amazon.Runtime;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Http;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;

/// <summary>
/// Thin factory for the remote Bedrock region-fallback client.
/// </summary>
public static class BedrockPipelineClientFactory
{
    public static IBedrockRegionFallbackClient Create(
        IOptions<AiOptions> options,
        ILoggerFactory loggerFactory)
    {
        // A null argument throws ArgumentNullException here, before any client is constructed.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        return new RemoteBedrockRegionFallbackClient(options);
    }
}
