using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Auth;

/// <summary>
/// Result of an org endpoint call. <see cref="Body"/> is parsed JSON (empty object when the
/// response had no usable body); <see cref="ErrorMessage"/> is the server's
/// <c>{ "error": "..." }</c>, falling back to a friendly line.
/// </summary>
public sealed class OrgApiResult
{
    /// <summary>
    /// True only for a 2xx response; network failures, missing sessions and unparseable bodies all
    /// stay false.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>HTTP status code, or 0 when the request never completed (network/timeout).</summary>
    public int StatusCode { get; init; }
    /// <summary>
    /// Computed even on success, so callers should check Success first; a server "error" field
    /// always wins over the fallback text.
    /// </summary>
    public string? ErrorMessage =>
        Body["error"]?.ToString()
        ?? (StatusCode == 0
            ? "Could not reach the server. Check your connection and try again."
            : $"Request failed (HTTP {StatusCode}).");

    /// <summary>Machine-readable error code from the server (e.g. <c>invite_code_invalid</c>), or null.</summary>
    public string? ErrorCode => Body["code"]?.ToString();

    /// <summary>
    /// Never null, so the indexer lookups above can run without a null check.
    /// </summary>
    public JObject Body { get; init; } = new();
}
