using System.Text;
using System.Text.Json;
using Vellafen.AddIn.Core.WebSearch;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One source a search returned: what it is, where it is, what it said about the query, and,
/// when the source stated one, when that page was put on the web.
/// </summary>
/// <remarks>
/// <para><paramref name="Date"/> travels because a web page may state its own publish date and a
/// 2026 catalogue of a 1995 application is not a 1995 fact. Without it every source is equal to
/// every other and neither the agent nor the user has anything with which to discount an old one.
/// Null means the source did not state one and says nothing either way.</para>
/// </remarks>
public readonly record struct KnowledgeEntry(
    string Title,
    string Url,
    string Snippet,
    string? Date = null);

/// <summary>
/// The shape of an answered query, named in one place so the code that writes it and the code that
/// reads it cannot drift apart.
///
/// <code>
/// { "query", "answer", "count", "results": [ { "n", "title", "url", "snippet", "date" } ],
///   "truncated"?, "guidance"? }
/// </code>
///
/// <para>An unanswered query travels the other road:</para>
///
/// <code>{ "error", "status", "searchAvailable", "retryable", "guidance" }</code>
///
/// <para>The vocabulary is spelled once, and the writer states every field explicitly so that no
/// host's serializer behaviour decides whether a field exists.</para>
/// </summary>
public static class KnowledgeResult
{
    /// <summary>The JSON field name for <see cref="ToolPayloadReader.ReadString"/> lookup.</summary>
    public const string QueryKey = "query";

    /// <summary>The JSON field name for <see cref="ToolPayloadReader.ReadString"/> lookup.</summary>
    public const string AnswerKey = "answer";

    /// <summary>The result-count field's name, for <see cref="ToolPayloadReader"/>'s scalar readers.</summary>
    public const string CountKey = "count";

    /// <summary>The JSON array field name for <see cref="ReadSources"/>.</summary>
    public const string ResultsKey = "results";

    /// <summary>The per-result ordinal the writer writes.</summary>
    public const string IndexKey = "n";

    /// <summary>The JSON field name for <see cref="ToolPayloadReader.ReadString"/> lookup.</summary>
    public const string TitleKey = "title";

    /// <summary>The JSON field name for <see cref="ToolPayloadReader.ReadString"/> lookup.</summary>
    public const string UrlKey = "url";

    /// <summary>The JSON field name for <see cref="ToolPayloadReader.ReadString"/> lookup.</summary>
    public const string SnippetKey = "snippet";

    /// <summary>The JSON field name for <see cref="ToolPayloadReader.ReadString"/> lookup.</summary>
    public const string DateKey = "date";

    /// <summary>Absent when the provider did not say whether it cut the answer off.</summary>
    public const string TruncatedKey = "truncated";

    /// <summary>Carried on a not-found result so it reads the same as the unanswered one it mimics.</summary>
    public const string GuidanceKey = "guidance";

    /// <summary>The error field of an unanswered query — see <see cref="Unavailable(string, string, bool, bool, string)"/>.</summary>
    public const string ErrorKey = "error";

    /// <summary>The machine-readable status of an unanswered query.</summary>
    public const string StatusKey = "status";

    /// <summary>Whether the host is able to search at all.</summary>
    public const string AvailableKey = "searchAvailable";

    /// <summary>An unanswered query's retry hint — <see cref="AvailableKey"/>'s sibling.</summary>
    public const string RetryableKey = "retryable";

    /// <summary>How many source titles are kept for the end-of-turn accounting.</summary>
    private const int TitlesListed = 3;

    /// <summary>
    /// The sources this payload found, for the end-of-turn accounting — not persisted anywhere.
    ///
    /// <para>A pure function of <paramref name="result"/> with no I/O and no conditions but its
    /// own arguments.</para>
    ///
    /// <para>Null when the payload carries no results array at all (not merely an empty one). The
    /// not-found payload has an empty one, so it lands in the same bucket as an empty but genuine
    /// search.</para>
    /// </summary>
    public static ToolSources? ReadSources(JsonElement result)
    {
        // A missing or non-array results field gives null, distinct from an empty array, which
        // gives a ToolSources with a count of zero.
        if (!result.TryGetProperty(ResultsKey, out var results) || results.ValueKind != JsonValueKind.Array)
            return null;

        var titles = new List<string>();
        foreach (var hit in results.EnumerateArray())
        {
            // Checked before reading each hit, so at most three titles are kept; hits with blank
            // titles do not use up a slot.
            if (titles.Count == TitlesListed)
                break;
            var title = ToolPayloadReader.ReadString(hit, TitleKey);
            if (!string.IsNullOrWhiteSpace(title))
                titles.Add(title.Trim());
        }

        // The count is the full array length, not the number of titles kept, so ten hits with
        // three titles report 10.
        return new ToolSources(results.GetArrayLength(), titles);
    }

    /// <summary>
    /// The payload for a query that was answered.
    ///
    /// <para>A query whose sources came back empty but whose answer is present is a genuine empty
    /// search and is allowed through as <c>Found</c> — the provider does this and
    /// the agent cannot be refused out of it.</para>
    /// </summary>
    public static string Found(
        string? query,
        string answer,
        IReadOnlyList<KnowledgeEntry> entries,
        bool? truncated = null,
        string? guidance = null)
    {
        // Query and answer may be null and are then written as JSON null; only the entries list is
        // required.
        ArgumentNullException.ThrowIfNull(entries);

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            // WriteString with a null value writes JSON null, so the field is always present
            // whether or not a query was given.
            writer.WriteString(QueryKey, query);
            writer.WriteString(AnswerKey, answer);
            // Count is written from the same list the array is built from, so the two cannot
            // disagree.
            writer.WriteNumber(CountKey, entries.Count);

            writer.WriteStartArray(ResultsKey);
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                writer.WriteStartObject();
                // Ordinals start at 1, matching how a source is cited back to the user; this
                // writes the literal that IndexKey names.
                writer.WriteNumber("n", i + 1);
                writer.WriteString(TitleKey, entry.Title);
                writer.WriteString(UrlKey, entry.Url);
                writer.WriteString(SnippetKey, entry.Snippet);
                // Date is always present on each entry; null says the source stated none, so
                // readers need not test for a missing field.
                if (entry.Date != null)
                    writer.WriteString(DateKey, entry.Date);
                else
                    writer.WriteNull(DateKey);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            // Only when the provider said either way: a result that did not say stays byte-identical to what it was.
            if (truncated.HasValue)
                writer.WriteBoolean(TruncatedKey, truncated.Value);

            // Empty means "there is nothing to add", not "the contract is unmet".
            if (!string.IsNullOrEmpty(guidance))
                writer.WriteString(GuidanceKey, guidance);

            writer.WriteEndObject();
        }

        // The writer block closes before reading the buffer, because the writer flushes its
        // pending bytes to the stream only on dispose.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// The payload for a query the provider answered with nothing usable: no sources <em>and</em>
    /// no answer sentence.
    ///
    /// <para>Shaped like a successful empty <see cref="Found"/> result so a model need not
    /// special-case it, except that it says plainly there is nothing left to clarify — because on
    /// the turns where this fires there is not, and the agent otherwise reads "No sources" as a
    /// prompt to go and ask the user. The caller supplies the wording since what the
    /// agent does next is its business, not the wire contract's.</para>
    /// </summary>
    public static string Nothing(string query, string guidance)
    {
        // Carries no answer field at all, unlike Found, and its guidance is always written, even
        // when null.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString(QueryKey, query);
            // Count 0 with an empty results array, so ReadSources returns a zero count rather than
            // null.
            writer.WriteNumber(CountKey, 0);
            writer.WriteStartArray(ResultsKey);
            writer.WriteEndArray();
            writer.WriteString(GuidanceKey, guidance);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>The payload for a web search that did not run, from its <see cref="WebResearchFailure"/>.</summary>
    public static string Unavailable(WebResearchFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // The available flag is true whenever Fault holds anything but its default value;
        // Transient alone decides retryable.
        return Unavailable(
            "The web search did not run: " + failure.Reason,
            failure.ToolStatus,
            failure.Fault != default,
            failure.Transient,
            failure.ModelGuidance);
    }

    /// <remarks>
    /// <para>A model reads a bare <c>status: unknown</c> as a
    /// certificate that there is nothing to know. Both questions are present here: whether the host
    /// is able to search at all, and whether this particular outcome is the kind worth
    /// repeating.</para>
    /// </remarks>
    public static string Unavailable(string? error, string status, bool available, bool retryable, string? guidance)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            // All five fields are always written, with null where error or guidance were not
            // given, so a reader never has to infer an absent flag.
            writer.WriteString(ErrorKey, error);
            writer.WriteString(StatusKey, status);
            writer.WriteBoolean(AvailableKey, available);
            writer.WriteBoolean(RetryableKey, retryable);
            writer.WriteString(GuidanceKey, guidance);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
