using System;
using System.Text.Json.Nodes;

namespace Vellafen.Shared;

/// <summary>
/// A stream the provider did not correctly end, shared with every feature
/// that speaks a streamed model request.
/// </summary>
/// <remarks>
/// Carries the provider's own error classification (<see cref="ErrorType"/>)
/// and the terminal event's body, redacted and truncated
/// (<see cref="Payload"/>).
/// </remarks>
public sealed class ModelStreamError : Exception
{
    /// <summary>Provider payloads are capped so a hostile one cannot balloon a log entry.</summary>
    public const int MaxPayloadChars = 800;

    /// <summary>Marks a capped payload.</summary>
    public const string Ellipsis = "…";

    /// <summary>`api_error`: the catch-all, for a parsed envelope that carries no classifier of its own.</summary>
    public const string UnclassifiedCode = "api_error";

    private const string Undescribed = "the provider reported an error without a code or message";

    private const string EndedEarlyCode = "timeout_error";

    private const string EndedEarlyMessage = "the provider stopped sending before the response was complete";

    /// <summary>
    /// The members removed from the terminal event and from its echoed
    /// `response` because they carry generated content or request echoes.
    /// </summary>
    private static readonly string[] GeneratedContentFields =
        { "output", "instructions", "tools", "metadata", "text" };

    public string ErrorType { get; }

    /// <summary>The terminal event's body, redacted and truncated — empty when there was none.</summary>
    public string Payload { get; }

    /// <summary>
    /// The payload is redacted and capped once, here, so the stored Payload never holds generated
    /// content and never grows past the cap.
    /// </summary>
    public ModelStreamError(string errorType, string message, JsonObject? terminalEvent = null) : base(message)
    {
        ErrorType = errorType;
        Payload = Redact(terminalEvent);
    }

    /// <summary>
    /// Wrapping keeps the inner error's classifier and payload, so Failure and IsTransient answer
    /// the same for the wrapper and for the error it wraps.
    /// </summary>
    public ModelStreamError(ModelStreamError origin, string message) : base(message, origin)
    {
        ErrorType = origin.ErrorType;
        Payload = origin.Payload;
    }

    /// <summary>A stream the provider reported rather than mangled.</summary>
    public static ModelStreamError Reported(JsonNode envelope, JsonObject terminalEvent)
    {
        // With no classifier the error falls back to api_error, and with no message it uses the
        // fixed undescribed text.
        ProviderError? failure = ProviderError.In(envelope);
        return new ModelStreamError(
            failure?.Classifier ?? UnclassifiedCode,
            failure?.Message ?? Undescribed,
            terminalEvent);
    }

    /// <summary>
    /// A stream the provider truncated: the feed ended — cleanly or with a
    /// dropped connection — before any terminal event.
    /// </summary>
    public static ModelStreamError EndedEarly() => new(EndedEarlyCode, EndedEarlyMessage);

    /// <summary>
    /// The error's failure code: the provider's classifier folded through
    /// <see cref="ProviderErrorCodes.FailureFor"/>, or `unknown`.
    /// </summary>
    public string Failure => ProviderErrorCodes.FailureFor(ErrorType) ?? "unknown";

    /// <summary>True when the failure code is a transient one.</summary>
    public bool IsTransient => ModelFailureCodes.IsTransient(Failure);

    /// <summary>Truncates a payload to <see cref="MaxPayloadChars"/>, marking the cut.</summary>
    public static string Truncate(string? body)
    {
        var text = body ?? "";
        // The cap is in UTF-16 chars, so 800 chars plus the ellipsis gives 801; a cut can split a
        // surrogate pair.
        return text.Length > MaxPayloadChars ? text.Substring(0, MaxPayloadChars) + Ellipsis : text;
    }

    /// <summary>
    /// The terminal event's body with generated content removed, then
    /// truncated.
    /// </summary>
    private static string Redact(JsonObject? terminalEvent)
    {
        // The event is cloned first, so removing fields never changes the caller's object.
        JsonObject? value = terminalEvent?.DeepClone().AsObject();
        if (value is null)
        {
            return "";
        }

        StripGeneratedContent(value);
        // Only the echoed response one level down is stripped too; objects nested deeper keep
        // their fields, and AsObject throws if response is not an object.
        JsonObject? echoedRequest = value["response"]?.AsObject();
        if (echoedRequest is not null)
        {
            StripGeneratedContent(echoedRequest);
        }

        return Truncate(value.ToJsonString());
    }

    private static void StripGeneratedContent(JsonObject node)
    {
        foreach (var field in GeneratedContentFields)
        {
            node.Remove(field);
        }
    }
}
