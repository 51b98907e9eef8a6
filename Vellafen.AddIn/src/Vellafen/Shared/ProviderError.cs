using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.Shared;

/// <summary>
/// One provider's reported error: the Responses envelope's
/// `{ "error": { "code", "type", "param", "message" } }`, or an sse frame's
/// `{ "code", "message", "param", "type" }`, read shallowly.
/// </summary>
/// <remarks>
/// The classifier — the code the provider set, else its type — lives in
/// <see cref="Classifier"/>; the mapping to failure codes lives in the
/// <see cref="ProviderErrorCodes"/> table.
/// </remarks>
public sealed record ProviderError(string? Code, string? Type, string? Param, string? Message)
{
    private const string ErrorField = "error";

    private const string CodeField = "code";

    private const string TypeField = "type";

    private const string ParamField = "param";

    private const string MessageField = "message";

    /// <summary>
    /// The classifier: the provider's own code when set, else its type.
    /// </summary>
    public string? Classifier => Code ?? Type;

    /// <summary>
    /// The failure code the error's classifier maps to, or null when there
    /// is none.
    /// </summary>
    public string? Failure => ProviderErrorCodes.FailureFor(Classifier);

    /// <summary>Reads one frame's payload into the error it carries, or null when it is not an object.</summary>
    public static ProviderError? In(JsonNode? envelope)
    {
        // A non-object payload gives null, which lets Reported fall back to the catch-all code.
        if (envelope is not JsonObject frame)
        {
            return null;
        }

        // Nested shape first: provider error envelopes place the diagnostic
        // details under `error`.
        if (frame[ErrorField] is JsonObject nested)
        {
            return new ProviderError(
                Scalar(nested[CodeField]),
                Scalar(nested[TypeField]),
                Scalar(nested[ParamField]),
                Scalar(nested[MessageField]));
        }

        // Flat shape: the members at the top of the payload.
        return new ProviderError(
            Scalar(frame[CodeField]),
            Scalar(frame[TypeField]),
            Scalar(frame[ParamField]),
            Scalar(frame[MessageField]));
    }

    /// <summary>
    /// Reads a stream line's JSON payload into the error it reports, or null
    /// when the line is blank or not JSON.
    /// </summary>
    public static ProviderError? InBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            return In(JsonNode.Parse(body));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A scalar's text, trimmed — strings read raw, other values through
    /// their JSON spelling. Null for an absent member, for a non-value node,
    /// and for a value that trims empty.
    /// </summary>
    private static string? Scalar(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        // A string keeps its own text and any other value keeps its JSON spelling; a number 429,
        // for example, becomes "429".
        var text = value.TryGetValue<string>(out var raw)
            ? raw ?? ""
            : value.ToJsonString();
        return text.Trim() is { Length: > 0 } trimmed ? trimmed : null;
    }
}
