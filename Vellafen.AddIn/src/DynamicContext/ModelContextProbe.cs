using System.Text;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Reads the text an open document's owner indexed for it — notes, custom properties, the text an
/// extraction pass pulled out — and attributes it to that document. The document is the knowledge
/// service's <c>path</c> field, which scopes a search to one model: without it a question about this
/// part would be answered from the whole index.
/// </summary>
public static class ModelContextProbe
{
    /// <summary>The hits a lookup asks for — a handful of chunks, not a document.</summary>
    private const int DefaultHits = 6;
    private const int MaxHits = 20;

    private const string Title = "indexed document text";
    private const string NothingFound =
        "The indexed text of this document holds nothing for that question. It indexes notes, custom " +
        "properties and extracted text, not geometry — measure geometry with the model probes instead.";

    public static string Lookup(RagClient client, string? documentPath,
                                IReadOnlyDictionary<string, object?> input)
    {
        ArgumentNullException.ThrowIfNull(client);

        var query = ToolInputReader.GetString(input, "query")?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(query))
            return KnowledgeResult.Unavailable(
                "lookup_model_context needs a query — the question you want answered from this document's text.",
                status: "blocked", available: true, retryable: true,
                guidance: "Ask the question you actually have, in the words the document would use.");
        // A missing or non-positive maxResults falls back to six, and anything above twenty is
        // capped, e.g. 50 becomes 20.
        var topK = Math.Clamp(ToolInputReader.GetPositiveInt(input, "maxResults", DefaultHits), 1, MaxHits);

        var outcome = OffHostThread.Await(
            // Own the deadline across the call instead of applying it inside the client, where it would
            // catch the client's own HTTP timeout too and discard a timeout the client already reported.
            () => SearchBeforeTheDeadlineAsync(client, query, documentPath, topK),
            ProbeLimits.WebSearchTimeout);
        // A null outcome means only the deadline fired; a failure the client reported itself
        // arrives in outcome.Failure instead.
        if (outcome is null)
            return KnowledgeResult.Unavailable(
                "The document index did not answer in time.",
                status: "timed_out", available: true, retryable: true,
                guidance: "You have NOT seen the indexed text. Answer from the model probes, or say the index did not answer — never state what the document says from memory.");
        if (outcome.Failure is { } failure)
            return KnowledgeResult.Unavailable(
                $"The document index could not be searched: {failure}.",
                status: "upstream_error", available: true, retryable: true,
                guidance: "You have NOT seen the indexed text. Answer from the model probes, or say the index could not be searched — never state what the document says from memory.");
        // The outcome carries either a failure or a value, so Value is non-null once Failure is
        // ruled out.
        var hits = outcome.Value!;
        if (hits.Count == 0)
            return KnowledgeResult.Nothing(query, NothingFound);

        // Each hit is sanitized and capped at 1200 characters twice, once for the joined answer
        // and once for its entry, so both views stay identical.
        var answer = string.Join("\n", hits.Select(hit => PromptSanitizer.SanitizeSnippet(hit, maxChars: 1200)));
        // Without a document path the entries carry an empty reference, since the search then ran
        // across the whole index.
        var reference = documentPath ?? "";
        var entries = hits
            .Select(hit => new KnowledgeEntry(Title, reference, PromptSanitizer.SanitizeSnippet(hit, maxChars: 1200)))
            .ToList();
        return KnowledgeResult.Found(query, answer, entries);
    }

    private static async Task<RagOutcome<IReadOnlyList<string>>?> SearchBeforeTheDeadlineAsync(
        RagClient client, string query, string? documentPath, int topK)
    {
        using var deadline = new CancellationTokenSource(ProbeLimits.WebSearchTimeout);
        try
        {
            // Cancellation is caught only when this deadline tripped; any other cancellation
            // propagates unchanged.
            return await client.SearchAsync(query, documentPath, topK, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            // Null is the timed-out signal that Lookup turns into a timed_out result.
            return null;
        }
    }
}
