namespace Vellafen.Shared;

/// <summary>
/// The one place that writes down how long a live lookup is allowed to take and
/// how many other things are allowed to wait on one.
///
/// The headline is <see cref="ServerBudget"/> (90 s), and the ordering that must
/// never be broken is:
///
/// <code>
/// server budget &lt; per attempt &lt; client ceiling &lt; probe ceiling
/// </code>
///
/// A ceiling that fires first abandons a request that is going to succeed and
/// retries it against an upstream that is already working. The client ceiling
/// sits above the server budget by the <see cref="Handshake"/> margin.
/// </summary>
public static class WebResearchBudget
{
    /// <summary>The gateway's step budget for one attempt of one query.</summary>
    public static readonly TimeSpan ServerBudget = TimeSpan.FromSeconds(90);

    /// <summary>The agreed gap between <see cref="ServerBudget"/> and
    /// <see cref="ClientCeiling"/>: everything that happens around the upstream
    /// work.</summary>
    public static readonly TimeSpan Handshake = TimeSpan.FromSeconds(30);

    /// <summary>How long a client waits for one attempt before calling the
    /// gateway down. Deliberately longer than the budget that call represents.</summary>
    public static readonly TimeSpan ClientCeiling = ServerBudget + Handshake;

    /// <summary>What the gateway itself gives one attempt against the upstream
    /// engines: the budget plus a small margin, so a result that lands at the
    /// end of the budget is returned rather than discarded.</summary>
    public static readonly TimeSpan PerAttempt = ServerBudget + TimeSpan.FromSeconds(10);

    /// <summary>How many times a call is attempted.</summary>
    public const int Attempts = 3;

    /// <summary>The longest a provider's own "retry after" hint is believed.</summary>
    public static readonly TimeSpan RetryAfterCeiling = TimeSpan.FromSeconds(45);

    /// <summary>The most lookups that may be waiting on one engine at once.</summary>
    public const int MaxConcurrentCalls = 5;

    /// <summary>The one probe the settings screen runs: the
    /// <see cref="ClientCeiling"/> plus a 15-second transport margin, so a probe
    /// never gives up before the tool's own wait would.</summary>
    public static readonly TimeSpan ProbeCeiling = ClientCeiling + TimeSpan.FromSeconds(15);

    /// <summary>The largest answer returned.</summary>
    public const int AnswerMaxChars = 16_000;
}
