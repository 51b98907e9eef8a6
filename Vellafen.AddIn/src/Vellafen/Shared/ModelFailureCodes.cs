using System.Net;

namespace Vellafen.Shared;

/// <summary>
/// The contract for the <c>failureCode</c> the model endpoint puts on a failed
/// Round. This file is the single definition of that set.
///
/// WHAT THE CODE MEANS is the whole of it: "this call failed" is telemetry, and
/// would leave the retry decision exactly where it is.
/// </summary>
public static class ModelFailureCodes
{
    /// <summary>The provider said to slow down; the call may be repeated after
    /// a moment.</summary>
    public const string RateLimited = "rate_limited";

    /// <summary>The provider was unavailable or failed on its side.</summary>
    public const string Unavailable = "unavailable";

    /// <summary>The call did not finish inside its own time bound.</summary>
    public const string Timeout = "timeout";

    /// <summary>The request was refused because of its credentials: repeating
    /// it changes nothing.</summary>
    public const string Unauthorized = "unauthorized";

    /// <summary>The provider refused the request because the IMAGE itself was the
    /// problem (unsupported format, over the size limit, unreadable): repeating
    /// the same request refuses again, so retrying it is an answer that never
    /// comes.</summary>
    public const string ImageRejected = "image_rejected";

    /// <summary>The prompt alone is larger than the model's context window, so no
    /// part of the request could make it fit: retrying it is an answer that
    /// never comes, the same as <see cref="ImageRejected"/>.</summary>
    public const string ContextTooLarge = "context_too_large";

    /// <summary>The provider refused the request under its content or safety
    /// policy.</summary>
    public const string ContentFiltered = "content_filtered";

    /// <summary>Any failure the engine could not name.</summary>
    public const string Unknown = "unknown";

    /// <summary>Every code a failure receipt may carry, in declaration order and
    /// with the unknown escape listed last.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        RateLimited, Unavailable, Timeout, Unauthorized, ImageRejected, ContextTooLarge, ContentFiltered, Unknown
    };

    /// <summary>Whether a code is one of <see cref="All"/>, ignoring case.</summary>
    public static bool IsKnown(string? failureCode) =>
        !string.IsNullOrEmpty(failureCode) &&
        All.Contains(failureCode, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the HTTP status for the cases where the gateway receives a status
    /// rather than a body.
    /// </summary>
    public static string FromStatus(int status) => (HttpStatusCode)status switch
    {
        (HttpStatusCode)429 => RateLimited,
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => Unauthorized,
        HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => Timeout,
        HttpStatusCode.InternalServerError
        or HttpStatusCode.BadGateway
        or HttpStatusCode.ServiceUnavailable => Unavailable,

        // 413 conventionally means the REQUEST BODY was too large, which is what
        // this is when it reaches the model endpoint at all.
        HttpStatusCode.RequestEntityTooLarge => ContextTooLarge,
        _ => Unknown
    };

    /// <summary>The codes whose follow-up is worth making. Everything else says
    /// repeating is pointless.</summary>
    private static readonly HashSet<string> WorthRetrying = new(StringComparer.OrdinalIgnoreCase)
    {
        RateLimited, Unavailable, Timeout
    };

    /// <summary>
    /// Only rate_limited, unavailable and timeout are retried, ignoring case. Null, empty and
    /// unknown codes are never retried.
    /// </summary>
    public static bool IsTransient(string? failureCode) =>
        !string.IsNullOrEmpty(failureCode) && WorthRetrying.Contains(failureCode);
}
