using System.Net.Http;
using Vellafen.AddIn.Core.Bedrock;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What the rag service said back: embedding vectors and indexing summaries —
/// turned into what the pipeline asked for, including what counts as an answer.
/// </summary>
public static class RagResponses
{
    public const string NotSignedIn = "not signed in";

    /// <summary>
    /// For "the embeddings call" this reads "the embeddings call was not sent (not signed in)".
    /// </summary>
    public static string NotSent(string call) => $"{call} was not sent ({NotSignedIn})";

    public static string Failed(string call, Exception fault) =>
        $"{call} failed: {fault.GetType().Name}: {fault.Message}";

    /// <summary>
    /// One vector per input, or why that isn't the outcome. A missing, empty,
    /// short, or vector-less answer is a failure, so the pipeline never
    /// indexes chunks against a placeholder.
    /// </summary>
    public static RagOutcome<IReadOnlyList<float[]>> Embeddings(string body, int expected)
    {
        var vectors = new List<float[]>(expected);
        // Malformed JSON throws here rather than returning a failed outcome; callers must catch
        // it.
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.TryGetProperty("embeddings", out var embeddings) &&
            embeddings.ValueKind == JsonValueKind.Array)
        {
            foreach (var vector in embeddings.EnumerateArray())
            {
                // Each vector is sized from its own length, so vectors of differing lengths pass;
                // a non-array element throws.
                var parsed = new float[vector.GetArrayLength()];
                var i = 0;
                foreach (var component in vector.EnumerateArray())
                {
                    parsed[i++] = component.GetSingle();
                }
                vectors.Add(parsed);
            }
        }
        // The count is checked before emptiness, so three vectors for four inputs report the
        // count, not an empty vector.
        if (vectors.Count != expected)
        {
            return new RagOutcome<IReadOnlyList<float[]>>(
                Array.Empty<float[]>(),
                $"the embeddings call returned {vectors.Count} vector(s) for {expected} input(s)");
        }
        return vectors.Any(vector => vector.Length == 0)
            ? new RagOutcome<IReadOnlyList<float[]>>(Array.Empty<float[]>(), "the embeddings call returned an empty vector")
            : new RagOutcome<IReadOnlyList<float[]>>(vectors, null);
    }

    /// <summary>
    /// What the server reports after indexing a request's chunks: how many it
    /// indexed and whether it kept them.
    /// </summary>
    public static RagIndexed Indexed(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // A non-integer or out-of-range number throws from GetInt32; a missing or non-number value
        // counts as zero chunks.
        var chunks = root.TryGetProperty("indexed", out var indexed) && indexed.ValueKind == JsonValueKind.Number
            ? indexed.GetInt32()
            : 0;
        // Absence reads as retained; only an explicit false means nothing was kept.
        var retained = !root.TryGetProperty("retained", out var kept) || kept.ValueKind != JsonValueKind.False;
        return new RagIndexed(chunks, retained);
    }

    /// <summary>
    /// The rag service's refusal as an outcome: the given empty value, the
    /// route and status, the server's error code, and how long it asked to wait.
    /// </summary>
    public static RagOutcome<T> Unsuccessful<T>(T nothing, string route, HttpResponseMessage response, string body)
    {
        // A Retry-After in the body wins over the response header.
        var fault = UpstreamStatusException.Read(body);
        return new RagOutcome<T>(
            nothing,
            $"{route} answered {(int)response.StatusCode}",
            response.StatusCode,
            fault.Error,
            fault.RetryAfter ?? UpstreamStatusException.RetryAfterOf(response));
    }

    /// <summary>
    /// Useable content of a chunk-search response: the results' content, skipping
    /// missing, null and blank content. A missing or empty array is no hits.
    /// </summary>
    public static List<string> SearchHits(string body)
    {
        var hits = new List<string>();
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.TryGetProperty("results", out var results) &&
            results.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in results.EnumerateArray())
            {
                // A non-string content value throws from GetString.
                var content = item.TryGetProperty("content", out var c) ? c.GetString() : null;
                if (!string.IsNullOrWhiteSpace(content))
                {
                    hits.Add(content);
                }
            }
        }
        return hits;
    }
}
