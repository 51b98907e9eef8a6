/*
 * Sends a design brief to the concepts service and turns the reply into a list of concept cards.
 * GenerateAsync builds the POST through ModelMessage and Body and sends it under a deadline, then
 * branches three ways: a non-success status goes to RefusedBy, a body that is not NDJSON goes to
 * Parse, and an NDJSON stream goes to ReadStreamAsync. ReadStreamAsync reports each event to an
 * IConceptSetProgress as it arrives. ReadConcept and ReadDeclaration turn JSON objects into
 * ConceptOption records and drop any without an id or title. Failures come back as a
 * ConceptsResult carrying a ConceptFailure rather than as exceptions; only the caller's own
 * cancellation and unhandled exception types propagate.
 */
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Api;

public static class ConceptsApiClient
{
    /// <summary>
    /// Outcome of one set: either a list of concepts, or an empty list with a Failure; a set kept
    /// after an early end carries its concepts and no Failure.
    /// </summary>
    public sealed class ConceptsResult
    {
        public required IReadOnlyList<ConceptOption> Concepts { get; init; }

        public ConceptFailure? Failure { get; init; }

        /// <summary>
        /// Needs both a null Failure and at least one concept, so an empty list with no Failure
        /// still counts as unsuccessful.
        /// </summary>
        public bool Success => Failure == null && Concepts.Count > 0;
    }

    /// <summary>
    /// Shared by both timeout paths; the ConceptTurn ceiling is printed in whole seconds.
    /// </summary>
    private static readonly string NoSetInsideTheCeiling =
        $"no complete set inside the {VellafenApiTimeouts.ConceptTurn.TotalSeconds:0} s client ceiling";

    /// <summary>
    /// Each card is handed over the moment the service emits it, so a set that times out at the overall
    /// ceiling has already put every finished idea on screen.
    /// </summary>
    public static async Task<ConceptsResult> GenerateAsync(
        ConceptRequest request,
        IConceptSetProgress progress,
        CancellationToken ct)
    {
        // The deadline token fires on the caller's cancellation or at the ConceptTurn ceiling; the
        // catch clauses below tell the two apart by checking ct.
        using var deadline = VellafenApiClient.Deadline(VellafenApiTimeouts.ConceptTurn, ct);

        try
        {
            using var response = await VellafenApiClient.SendAuthedStreamAsync(
                () => ModelMessage(request), deadline.Token).ConfigureAwait(false);
            // A null response is treated as having no signed-in session.
            if (response == null) return Failed("signedOut", "no signed-in session to send the brief with");

            if (!response.IsSuccessStatusCode)
            {
                var errorStatus = (int)response.StatusCode;
                // Any error body is read only to pull an error code out of it in RefusedBy.
                var errorBody = await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
                return RefusedBy(errorStatus, errorBody);
            }

            // The media type is compared case-insensitively, and a missing Content-Type counts as
            // not a stream.
            var isStream = string.Equals(response.Content.Headers.ContentType?.MediaType,
                "application/x-ndjson", StringComparison.OrdinalIgnoreCase);
            if (!isStream)
            {
                // A body that is not the stream is read at once and parsed as a whole set.
                var whole = await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
                return Parse(whole);
            }

            using var body = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            // Both tokens are passed so the reader can return a timeout result for the ceiling
            // while still letting the caller's cancellation escape.
            return await ReadStreamAsync(body, progress, ct, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            return Failed("timedOut", NoSetInsideTheCeiling);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return Failed("unavailable", ex.Message);
        }
    }

    /// <summary>
    /// Builds a new request on each call. It asks for NDJSON, sends the chat id only when it is
    /// non-blank, and always sends the mode. Trace headers are added only when a trace is current,
    /// with the step index formatted in the invariant culture.
    /// </summary>
    private static HttpRequestMessage ModelMessage(ConceptRequest request)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, VellafenApiClient.BaseUrl() + "/api/v1/concepts")
        {
            Content = new StringContent(Body(request).ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json")
        };
        message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/x-ndjson"));
        if (!string.IsNullOrWhiteSpace(request.ChatId)) message.Headers.TryAddWithoutValidation("X-Vellafen-Chat-Id", request.ChatId);
        message.Headers.TryAddWithoutValidation("X-Vellafen-Mode", request.Mode);
        var trace = AgentTraceContext.Current;
        if (trace != null)
        {
            message.Headers.TryAddWithoutValidation("X-Vellafen-Trace-Id", trace.TraceId);
            message.Headers.TryAddWithoutValidation("X-Vellafen-Step-Index", trace.CurrentStep.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return message;
    }

    /// <summary>
    /// A set that ends early keeps its finished ideas once at least two are on screen; with fewer it
    /// fails with the reason it ended.
    /// </summary>
    internal static async Task<ConceptsResult> ReadStreamAsync(
        Stream body, IConceptSetProgress progress, CancellationToken caller, CancellationToken cut)
    {
        // Cards are keyed by the service's index so the final list comes out in index order
        // whatever the arrival order; indices arriving as 2, 0, 1 yield cards 0, 1, 2.
        var cards = new SortedDictionary<int, ConceptOption>();
        using var lines = new StreamReader(body);

        while (true)
        {
            string? line;
            try
            {
                // Cancellation of the cut token here, when the caller has not cancelled, means the
                // ceiling was reached mid-stream.
                line = await lines.ReadLineAsync(cut).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!caller.IsCancellationRequested)
            {
                return KeptOrFailed(cards, new ConceptFailure("timedOut", NoSetInsideTheCeiling));
            }
            catch (IOException ex)
            {
                return KeptOrFailed(cards, new ConceptFailure("interrupted", $"the stream broke after {cards.Count} concept(s): {ex.Message}"));
            }

            // A null line means the stream closed without a completed or failed event.
            if (line == null) return KeptOrFailed(cards, new ConceptFailure("interrupted", $"the stream ended after {cards.Count} concept(s)"));
            if (string.IsNullOrWhiteSpace(line)) continue;

            JObject message;
            try
            {
                // One unparsable line ends the whole set and discards every card already
                // collected, unlike a broken or ended stream; the raw line becomes the diagnostic.
                message = JObject.Parse(line);
            }
            catch (JsonException)
            {
                return Failed("unreadable", line);
            }

            // A missing or non-integer index becomes -1. Declared and drafted ignore negative
            // indices, so the dictionary never holds -1 and rendered can never match it.
            var index = message["index"] is { Type: JTokenType.Integer } ? (int)message["index"]! : -1;
            // Unknown or missing event names fall through the switch, and the loop reads the next
            // line.
            switch (message["event"]?.ToString())
            {
                case "started":
                case "heartbeat":
                    await progress.AliveAsync().ConfigureAwait(false);
                    break;
                case "declared":
                    if (index < 0) break;
                    var declared = ReadConcept(message["concept"]);
                    if (declared == null) break;
                    // A declared event replaces any earlier card at that index outright, including
                    // its picture.
                    cards[index] = declared;
                    await progress.CardWrittenAsync(index, declared).ConfigureAwait(false);
                    break;
                case "drafted":
                    if (index < 0) break;
                    var drafted = ReadConcept(message["concept"]);
                    if (drafted == null) break;
                    // A card the service re-drafts is the same idea; the picture it arrived with is still good.
                    cards[index] = cards.TryGetValue(index, out var already)
                        ? drafted with { ImageDataUrl = already.ImageDataUrl }
                        : drafted;
                    await progress.CardWrittenAsync(index, cards[index]).ConfigureAwait(false);
                    break;
                case "rendered":
                    // A render for an index with no card is ignored.
                    if (!cards.TryGetValue(index, out var incomplete)) break;
                    var image = ImageDataUrlOf(message);
                    // A render without a usable picture clears any earlier one, and the callback
                    // then gets rendered = false.
                    cards[index] = incomplete with { ImageDataUrl = image };
                    await progress.RenderArrivedAsync(index, cards[index], image != null).ConfigureAwait(false);
                    break;
                case "completed":
                    // Completion keeps even a single card, whereas an early end needs at least
                    // two.
                    return cards.Count == 0
                        ? Failed("failed", "the set completed with no usable concept")
                        : new ConceptsResult { Concepts = cards.Values.ToList() };
                case "failed":
                    var reason = message["error"]?.ToString();
                    // The service's error code goes to ConceptFailure.FromServiceCode with a
                    // diagnostic that quotes it.
                    return KeptOrFailed(cards, ConceptFailure.FromServiceCode(reason,
                        $"the service ended the set with '{reason}'"));
            }
        }
    }

    /// <summary>
    /// With one card, the result is a failure with an empty list; with three, all three are kept, a
    /// warning is logged, and Failure stays null, so Success is true.
    /// </summary>
    private static ConceptsResult KeptOrFailed(SortedDictionary<int, ConceptOption> cards, ConceptFailure failure)
    {
        if (cards.Count < 2) return new ConceptsResult { Concepts = [], Failure = failure };
        Logger.Warn($"[Concepts] The set ended early ({failure.Reason}: {failure.Diagnostic}); keeping the {cards.Count} concept(s) already on screen.");
        return new ConceptsResult { Concepts = cards.Values.ToList() };
    }

    /// <summary>
    /// The brief, the count and includeImages = true are always sent. Optional text and list fields
    /// are added only when non-blank or non-empty, so the service sees them as absent rather than
    /// empty.
    /// </summary>
    internal static JObject Body(ConceptRequest request)
    {
        var body = new JObject
        {
            ["brief"] = request.Brief,
            ["count"] = request.Count,
            ["includeImages"] = true
        };
        AddText(body, "modelId", request.ModelId);
        AddText(body, "documentDigest", request.DocumentDigest);
        AddText(body, "companyRules", request.CompanyRules);
        AddText(body, "materialLibrary", request.MaterialLibrary);
        AddText(body, "refineInstruction", request.RefineInstruction);
        AddLines(body, "buildableFeatures", request.BuildableFeatures);
        AddLines(body, "boundaries", request.Boundaries);
        // Reference images go out as contentType/data pairs, and earlier concepts to refine from
        // go out as id, title, summary and keySpecs.
        if (request.ReferenceImages.Count > 0)
            body["referenceImages"] = new JArray(request.ReferenceImages.Select(image => new JObject
            {
                ["contentType"] = image.ContentType,
                ["data"] = image.Base64
            }).ToArray());
        if (request.RefineFrom.Count > 0)
            body["refineFrom"] = new JArray(request.RefineFrom.Select(concept => new JObject
            {
                ["id"] = concept.Id,
                ["title"] = concept.Title,
                ["summary"] = concept.Summary,
                ["keySpecs"] = new JArray(concept.KeySpecs.ToArray())
            }).ToArray());
        return body;
    }

    private static void AddText(JObject body, string field, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) body[field] = value;
    }

    private static void AddLines(JObject body, string field, IReadOnlyList<string> lines)
    {
        if (lines.Count > 0) body[field] = new JArray(lines.ToArray());
    }

    /// <summary>
    /// Handles the non-stream reply, which must hold a "concepts" array. Invalid entries are
    /// skipped, and a missing array or an array with no valid entry is a failure.
    /// </summary>
    internal static ConceptsResult Parse(string body)
    {
        JObject parsed;
        try
        {
            parsed = JObject.Parse(body);
        }
        catch (JsonException)
        {
            return Failed("unreadable", body);
        }

        var concepts = new List<ConceptOption>();
        if (parsed["concepts"] is JArray array)
        {
            foreach (var node in array)
            {
                var concept = ReadConcept(node);
                if (concept != null) concepts.Add(concept);
            }
        }

        return concepts.Count == 0
            ? Failed("failed", "the set carried no usable concept")
            : new ConceptsResult { Concepts = concepts };
    }

    /// <summary>
    /// As a record it supports the with-copies used when a card is re-drafted or rendered.
    /// </summary>
    public sealed record ConceptOption
    {
        public required string Id { get; init; }
        public required string Title { get; init; }
        public string Summary { get; init; } = "";
        public string Rationale { get; init; } = "";
        public IReadOnlyList<string> KeySpecs { get; init; } = Array.Empty<string>();
        public string BuildStrategy { get; init; } = "";
        public string? ImageDataUrl { get; init; }

        public ConceptDeclaration Declaration { get; init; } = ConceptDeclaration.Unstated;
    }

    /// <summary>
    /// Needs a JSON object with a non-blank id and title. The title is trimmed and the id is not.
    /// Other text fields default to empty, and the picture and declaration are read from the same
    /// object.
    /// </summary>
    private static ConceptOption? ReadConcept(JToken? node)
    {
        if (node is not JObject) return null;
        var id = node["id"]?.ToString();
        var title = node["title"]?.ToString();
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title)) return null;

        return new ConceptOption
        {
            Id = id!,
            Title = title!.Trim(),
            Summary = node["summary"]?.ToString() ?? "",
            Rationale = node["rationale"]?.ToString() ?? "",
            KeySpecs = Strings(node["keySpecs"]),
            BuildStrategy = node["buildStrategy"]?.ToString() ?? "",
            ImageDataUrl = ImageDataUrlOf(node),
            Declaration = ReadDeclaration(node)
        };
    }

    /// <summary>
    /// The picture is passed through unchanged when it is a non-blank string, and is absent otherwise.
    /// </summary>
    private static string? ImageDataUrlOf(JToken node)
    {
        // A non-string value, such as a number, yields no picture.
        return node["imageDataUrl"] is JValue { Type: JTokenType.String } image &&
               !string.IsNullOrWhiteSpace(image.ToString())
            ? image.ToString()
            : null;
    }

    /// <summary>
    /// Absent pieces of the declaration stay empty or take neutral defaults; Stated tells whether the
    /// service declared both the part count and the structure.
    /// </summary>
    internal static ConceptDeclaration ReadDeclaration(JToken? node)
    {
        // Materials without a non-blank designation are dropped; the part name may be empty.
        var materials = new List<ConceptPartMaterial>();
        if (node?["materials"] is JArray rows)
            foreach (var material in rows)
            {
                var designation = material["designation"]?.ToString();
                if (!string.IsNullOrWhiteSpace(designation))
                    materials.Add(new ConceptPartMaterial
                    {
                        Part = material["part"]?.ToString()?.Trim() ?? "",
                        Designation = designation!.Trim()
                    });
            }

        var envelope = new List<double>();
        // Only positive numbers are kept, and the envelope survives only with exactly three; [100,
        // 0, 50] leaves two values and so becomes empty.
        if (node?["envelopeMm"] is JArray dimensions)
            foreach (var side in dimensions)
                if (side.Type is JTokenType.Float or JTokenType.Integer && side.Value<double>() > 0)
                    envelope.Add(side.Value<double>());

        // Stated needs both the partCount and structure keys to be present. PartCount falls back
        // to 1 and never goes below it, so 0 becomes 1. A mass is kept only when it is positive.
        return new ConceptDeclaration
        {
            Stated = node?["partCount"] != null && node?["structure"] != null,
            PartCount = Math.Max(node?["partCount"]?.Value<int?>() ?? 1, 1),
            Structure = ConceptStructures.Normalize(node?["structure"]?.ToString()),
            Form = ConceptForms.Normalize(node?["form"]?.ToString()),
            Parametric = node?["parametric"]?.Value<bool?>() ?? false,
            Materials = materials,
            EnvelopeMm = envelope.Count == 3 ? envelope : Array.Empty<double>(),
            MassKg = node?["massKg"]?.Value<double?>() is > 0 and var mass ? mass : null,
            MatingInterfaces = Strings(node?["matingInterfaces"])
        };
    }

    /// <summary>
    /// A non-array token gives an empty list; items are trimmed, and blank ones are dropped.
    /// </summary>
    private static IReadOnlyList<string> Strings(JToken? token)
    {
        var values = new List<string>();
        if (token is not JArray array) return values;
        foreach (var item in array)
        {
            var text = item?.ToString();
            if (!string.IsNullOrWhiteSpace(text)) values.Add(text.Trim());
        }
        return values;
    }

    /// <summary>
    /// A 429 response with body {"error":"quota"} gives the code "quota" and the diagnostic "HTTP
    /// 429 quota"; a non-JSON body gives a null code.
    /// </summary>
    internal static ConceptsResult RefusedBy(int status, string body)
    {
        var code = ErrorCodeIn(body);
        return new ConceptsResult { Concepts = [], Failure = ConceptFailure.FromServiceCode(code, $"HTTP {status} {code}") };
    }

    /// <summary>
    /// Any body that does not parse as a JSON object yields null instead of throwing.
    /// </summary>
    private static string? ErrorCodeIn(string body)
    {
        try { return JObject.Parse(body)["error"]?.ToString(); }
        catch (JsonException) { return null; }
    }

    private static ConceptsResult Failed(string reason, string diagnostic) =>
        new() { Concepts = [], Failure = new ConceptFailure(reason, diagnostic) };

    /// <summary>
    /// The callbacks are awaited in turn on the reading loop, so a slow callback delays reading the
    /// next line.
    /// </summary>
    public interface IConceptSetProgress
    {
        /// <summary>
        /// Called for the started and heartbeat events, which carry no card.
        /// </summary>
        Task AliveAsync();

        /// Called when a card is declared, and again when the service re-drafts it.
        Task CardWrittenAsync(int index, ConceptOption card);

        /// <summary>
        /// rendered is false when the render event carried no usable picture, so the card then has
        /// no image.
        /// </summary>
        Task RenderArrivedAsync(int index, ConceptOption card, bool rendered);
    }
}
