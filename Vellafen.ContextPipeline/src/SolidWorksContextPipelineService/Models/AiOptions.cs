/*
 * AI settings: the embedding model, vector size and region, and the chat model that VisionService
 * sends its Converse requests to.
 */
namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;

public sealed class AiOptions
{
    public string EmbeddingModel { get; set; } = "amazon.titan-embed-text-v1";
    public uint VectorSize { get; set; } = 1536;

    public string EmbeddingRegion { get; set; } = "";

    public string ChatModel { get; set; } = "global.anthropic.claude-sonnet-4-6";
}
