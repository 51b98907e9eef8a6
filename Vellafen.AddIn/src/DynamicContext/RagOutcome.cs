using System.Net;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The rag service's answer, reduced to what the caller needs. Success means
/// the answer is <see cref="Value"/>.
/// </summary>
/// <param name="Value">
/// Present exactly when the call succeeded; otherwise null or an empty read,
/// with <see cref="Failure"/> saying why.
/// </param>
/// <param name="Status">
/// The HTTP status when the server answered; null when no answer came (network,
/// cancellation) or the client never tried.
/// </param>
public sealed record RagOutcome<T>(
    T Value,
    string? Failure = null,
    HttpStatusCode? Status = null,
    string? Error = null,
    TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Success is decided by Failure alone, so a failed outcome still carries a non-null
    /// placeholder Value.
    /// </summary>
    public bool Succeeded => Failure is null;
}
