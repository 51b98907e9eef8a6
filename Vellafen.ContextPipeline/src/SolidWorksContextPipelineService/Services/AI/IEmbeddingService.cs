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

    /// <summary>
    /// Bulk embedding as one outcome: a vector per text in input order, or the failure that ended
    /// the batch. Throws only on cancellation.
    /// </summary>
    Task<EmbeddingBatch> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken);
}
