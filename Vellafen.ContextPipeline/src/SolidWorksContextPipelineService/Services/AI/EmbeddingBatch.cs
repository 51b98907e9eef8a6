namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;

/// <summary>
/// One batch's outcome from the embedding gateway: the vectors for the chunks that completed,
/// plus the failure that ended the batch early (null when the whole batch succeeded).
///
/// A failed batch can carry whatever completed before the error, so the caller decides what a
/// partial batch is worth instead of losing vectors it already has.
/// </summary>
/// <param name="Vectors">Completed vectors, in input order, aligned to the start of the inputs —
/// vector i embeds input i. An empty list is a legitimate success: embedding zero texts asks
/// nothing of the model.</param>
/// <param name="Failure">The reason the batch ended before every input had a vector; null when
/// every input has its vector. Diagnosis only.</param>
public sealed record EmbeddingBatch(
    IReadOnlyList<float[]> Vectors,
    string? Failure
)
{
    // True when every input has its vector. A successful batch over zero texts counts.
    public bool Succeeded => Failure is null;

    /// <summary>
    /// Builds a success; a null Failure is what makes Succeeded true. The vectors are kept as
    /// given, so the caller must pass them in input order, with vector i embedding input i.
    /// </summary>
    public static EmbeddingBatch Of(IReadOnlyList<float[]> vectors) =>
        new(vectors, Failure: null);

    /// <summary>
    /// Builds a failure with no vectors. A failed batch that kept a partial result must be built
    /// through the constructor instead.
    /// </summary>
    public static EmbeddingBatch Failed(string failure) =>
        new([], failure);
}
