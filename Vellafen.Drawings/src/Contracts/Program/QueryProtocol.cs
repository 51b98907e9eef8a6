namespace Vellafen.Drawings.Contracts.Program;

using System.Text.Json;

/// <summary>
/// The outcome of reading a query wire message: the typed
/// <see cref="QueryRequest"/> on success, or the fault text.
/// </summary>
/// <param name="Request">The typed request, or null on fault.</param>
/// <param name="Fault">Fault text, or null on success.</param>
public sealed record QueryRequestRead(QueryRequest? Request, string? Fault);

/// <summary>
/// Reading the <c>query</c> wire message.
/// </summary>
public static class QueryRequestJson
{
    private const string Whole = "the query";

    /// <summary>
    /// Every failure comes back as a fault text rather than an exception; only JsonException is
    /// caught, so other exceptions still escape.
    /// </summary>
    public static QueryRequestRead Read(string json)
    {
        try
        {
            // A null input is parsed as an empty string, which fails to parse and comes back as a
            // fault rather than a null reference.
            using var doc = JsonDocument.Parse(json ?? "");
            // Duplicate property names are checked on the raw document before deserialising,
            // because the deserialiser would otherwise keep one of the values silently.
            NameReadTwice? twice = ProgramJson.NamedTwiceWithin(doc.RootElement, "");
            if (twice is not null)
                return new QueryRequestRead(null, twice.Fault(Whole));
            var request = JsonSerializer.Deserialize<QueryRequest>(doc.RootElement, ProgramJson.Strict);
            if (request is null)
                return new QueryRequestRead(null, "the query is JSON null, not an object");
            // The request is returned only when its own checks pass; on a fault the request is
            // dropped and only the text is returned.
            string? fault = request.Fault();
            return fault is not null ? new QueryRequestRead(null, fault) : new QueryRequestRead(WithCanonicalTopic(request), Fault: null);
        }
        catch (JsonException e)
        {
            return new QueryRequestRead(null, $"the query does not read as the query shape: {e.Message}");
        }
    }

    private static QueryRequest WithCanonicalTopic(QueryRequest request)
    {
        // An unrecognised topic is kept as sent rather than replaced with null.
        request.Topic = QueryTopics.Canonical(request.Topic) ?? request.Topic;
        return request;
    }
}
