namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;

/// <summary>
/// Text embedding service.
/// </summary>
public interface IEmbeddingService
{
    /// <summary>
    /// Returns the embedding vector for <paramref name="text"/>.
    /// </summary>
    Task<float[]> EmbedAsync(string text);

    /// <summary>
    /// Bulk embedding.
    /// </summary>
    Task<List<float[]>> EmbedBatchAsync(IEnumerable<string> texts);
}
