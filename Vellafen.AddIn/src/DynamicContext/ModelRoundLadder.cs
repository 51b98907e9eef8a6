using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Usage;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What a failed round means for the run: how it ends, and whether a resend may be attempted.</summary>
public readonly record struct RoundFaultReading(RoundFault Kind, string Failure)
{
    /// <summary>Safe to attempt another round without rerunning a tool the first one already ran.</summary>
    public bool WorthResending => Kind == RoundFault.Transient;
}

/// <summary>
/// The shared round-resend decision — classify a failed round, decide whether a resend is safe, and time
/// the wait before it. The agent loop and the action scribe run the same tool loop and share this.
/// </summary>
public static class ModelRoundLadder
{
    /// <summary>
    /// What one failed round means for the run. Tool execution has already happened by the time this is
    /// read, so WorthResending is the guard on rerunning Converse rather than any geometry.
    /// </summary>
    public static RoundFaultReading Read(Exception fault)
    {
        // Order matters: cancellation and quota are checked before the generic fallback, which
        // would otherwise classify them as transient.
        if (fault is OperationCanceledException)
            return new(RoundFault.Cancelled, "unknown");
        if (fault is UsageLimitException)
            return new(RoundFault.QuotaExhausted, "unknown");
        // The fully-qualified sign-in failure, kept apart from the MCP transport's exception of the same name.
        if (fault is Vellafen.AddIn.Core.Auth.CredentialUnavailableException)
            return new(RoundFault.NoCredential, "unauthorized");
        if (fault is LineupRetiredException)
            return new(RoundFault.LineupRetired, "unknown");
        if (fault is UpstreamStatusException upstream)
            return new(KindOf(upstream), upstream.Failure);
        // Any unrecognised exception is treated as transient and therefore worth resending.
        return new(RoundFault.Transient, "unavailable");
    }

    // First-resend wait, then doubled.
    private const int TransientFirstDelayMs = 500;

    /// <summary>
    /// Attempt zero waits 500 ms, attempt one 1 s, attempt two 2 s; the growth is unbounded, so
    /// callers limit the attempt count.
    /// </summary>
    public static TimeSpan Wait(int attempt) => TimeSpan.FromMilliseconds(Math.Pow(2, attempt) * TransientFirstDelayMs);

    /// <summary>
    /// Only an unlisted failure string consults IsPermanent; the named strings are classified
    /// regardless of it.
    /// </summary>
    private static RoundFault KindOf(UpstreamStatusException upstream) => upstream.Failure switch
    {
        "rate_limited" => RoundFault.RateLimited,
        "context_too_large" => RoundFault.ContextTooLarge,
        "content_filtered" => RoundFault.ContentFiltered,
        "image_rejected" => RoundFault.ImageRejected,
        "unavailable" or "timeout" => RoundFault.GatewayGaveUp,
        // The gateway's own word: its bearer key or a session's authorization header was refused.
        "unauthorized" => RoundFault.Refused,
        _ => upstream.IsPermanent ? RoundFault.Rejected : RoundFault.Transient,
    };
}
