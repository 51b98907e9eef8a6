using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// A per-session vector index over observations produced in this chat. The texts and their
/// vectors from <see cref="IEmbeddingService"/> are held in memory only, for the similarity
/// query, with no persistence or upload.
/// </summary>
public sealed class EphemeralMicroIndex
{
    /// <summary>
    /// Each text sits beside its own vector; BuildAsync fills both from one batch in the same
    /// order.
    /// </summary>
    private readonly List<(string Text, float[] Vector)> _entries = new();

    public static async Task<EphemeralMicroIndex?> BuildAsync(
        IEmbeddingService embeddingService,
        IEnumerable<string> texts,
        CancellationToken cancellationToken = default)
    {
        // Bounded so a long session cannot grow this index without limit. One batch is
        // well inside any provider's per-request input limit.
        var nonBlank = texts.Where(t => !string.IsNullOrWhiteSpace(t)).Take(100).ToList();
        // With nothing to embed, no index is returned rather than an empty one, so callers can
        // test for null alone.
        if (nonBlank.Count == 0) return null;

        // One round trip for the whole batch. Whole-or-nothing: when the batch fails no
        // index is built, rather than one holding only some of the texts.
        EmbeddingBatch batch = await embeddingService.EmbedBatchAsync(nonBlank, cancellationToken).ConfigureAwait(false);
        // A count mismatch is treated like a failure, because vectors are paired with texts by
        // position and a short batch would pair texts with the wrong vectors.
        if (!batch.Succeeded || batch.Vectors.Count != nonBlank.Count)
        {
            Logger.Warn(
                "[MicroIndex] the session index was not built: " +
                (batch.Failure ?? $"{batch.Vectors.Count} vector(s) for {nonBlank.Count} observation(s)"));
            return null;
        }

        var index = new EphemeralMicroIndex();
        // Positional pairing: text i takes vector i, which the count check above keeps aligned.
        for (int i = 0; i < nonBlank.Count; i++)
            index._entries.Add((nonBlank[i], batch.Vectors[i]));
        return index;
    }

    public async Task<List<string>> SearchAsync(
        IEmbeddingService embeddingService,
        string query,
        int topK = 5,
        CancellationToken cancellationToken = default)
    {
        // An empty index or a blank query returns an empty list without calling the embedding
        // service.
        if (_entries.Count == 0 || string.IsNullOrWhiteSpace(query)) return new();

        EmbeddingBatch batch = await embeddingService.EmbedBatchAsync([query], cancellationToken).ConfigureAwait(false);
        if (!batch.Succeeded || batch.Vectors.Count != 1)
        {
            Logger.Warn(
                "[MicroIndex] the session index could not be searched: " +
                (batch.Failure ?? $"{batch.Vectors.Count} vector(s) for the query"));
            return new();
        }
        float[] queryVec = batch.Vectors[0];

        // Only positive scores are kept, so unrelated or opposed entries, and entries whose vector
        // length differs from the query's, never appear even when fewer than topK remain.
        return _entries
            .Select(e => (e.Text, Score: CosineSimilarity(queryVec, e.Vector)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Take(topK)
            .Select(x => x.Text)
            .ToList();
    }

    private static float CosineSimilarity(float[] a, float[] b)
    {
        // Vectors of different lengths score 0, which the search then drops.
        if (a.Length != b.Length) return 0;
        float dot = 0, normA = 0, normB = 0;
        for (int i = 0; i < a.Length; i++) { dot += a[i] * b[i]; normA += a[i] * a[i]; normB += b[i] * b[i]; }
        float denom = MathF.Sqrt(normA * normB);
        // A zero-length vector would divide by zero, so it scores 0. For example, [1,0] against
        // [1,1] scores 1 / sqrt(2), about 0.707.
        return denom < 1e-9f ? 0 : dot / denom;
    }
}
