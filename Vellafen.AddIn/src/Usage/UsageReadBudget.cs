namespace Vellafen.AddIn.Core.Usage;

using System;

using Vellafen.AddIn.Core.Api;

/// <summary>
/// The failure-handling knobs for reading the current account usage: how long the call may run in total, how
/// hard it tries, and how it waits between tries.
/// </summary>
/// <param name="PerAttempt">Ceiling on one attempt.</param>
/// <param name="Total">Ceiling on all attempts together.</param>
/// <param name="MaxAttempts">Cap on the number of attempts.</param>
/// <param name="FirstBackoff">Base wait between attempts.</param>
/// <param name="BackoffCeiling">Longest computed wait between attempts.</param>
public sealed record UsageReadBudget(
    TimeSpan PerAttempt,
    TimeSpan Total,
    int MaxAttempts,
    TimeSpan FirstBackoff,
    TimeSpan BackoffCeiling)
{
    /// <summary>
    /// One attempt, no wait.
    /// </summary>
    public static readonly UsageReadBudget OneAttempt = new(
        VellafenApiTimeouts.AccountReadAttempt,
        VellafenApiTimeouts.AccountReadAttempt,
        MaxAttempts: 1,
        FirstBackoff: TimeSpan.Zero,
        BackoffCeiling: TimeSpan.Zero);

    /// <summary>
    /// Unlimited attempt count within a 45 s total, waiting between 1 s and 4 s between attempts.
    /// </summary>
    public static readonly UsageReadBudget ColdReplicaTolerant = new(
        VellafenApiTimeouts.AccountReadAttempt,
        Total: TimeSpan.FromSeconds(45),
        MaxAttempts: int.MaxValue,
        FirstBackoff: TimeSpan.FromSeconds(1),
        BackoffCeiling: TimeSpan.FromSeconds(4));

    /// <summary>
    /// How long to wait before the next attempt: the exponential delay capped at <see cref="BackoffCeiling"/>,
    /// or the server's requested delay when that is longer.
    /// </summary>
    public TimeSpan BackoffAfter(int failedAttempts, TimeSpan? requestedByTheServer)
    {
        // The number of failed attempts and FirstBackoff set the uncapped delay, and a zero base,
        // as in OneAttempt, leaves it to the helper.
        var exponential = HttpRetryPolicy.ExponentialDelay(failedAttempts, FirstBackoff);
        // Caps the exponential wait, e.g. with a 1 s base and a 4 s ceiling, any computed delay
        // above 4 s becomes 4 s.
        var computed = exponential < BackoffCeiling ? exponential : BackoffCeiling;
        // A server-requested delay may exceed BackoffCeiling, e.g. 10 s requested against a 4 s
        // computed wait gives 10 s.
        return requestedByTheServer is { } server && server > computed ? server : computed;
    }
}
