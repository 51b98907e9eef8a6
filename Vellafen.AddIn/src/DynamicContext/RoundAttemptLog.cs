/*
 * Records the failed attempts of a round, each with its elapsed time and wait. Begin must come
 * before each attempt: it stores a one-based attempt number and restarts the stopwatch, so
 * ElapsedMs covers only that attempt. Failed, TimedOut and Throttled append entries. Waited then
 * stamps a later backoff onto the last entry.
 */
using Vellafen.AddIn.Core.Bedrock;
using System.Diagnostics;

namespace Vellafen.AddIn.Core.DynamicContext;

public readonly record struct RoundAttempt(int Attempt, int? Status, string Failure, long ElapsedMs, long WaitedMs);

internal sealed class RoundAttemptLog
{
    private int _attempt;

    private readonly List<RoundAttempt> _failed = new List<RoundAttempt>();

    private readonly Stopwatch _clock = new Stopwatch();

    /// <summary>
    /// Returns a copy, so later appends do not show in a list already handed out.
    /// </summary>
    public IReadOnlyList<RoundAttempt> Failures => _failed.ToArray();

    public void Begin(int attempt)
    {
        // Begin(0) yields Attempt 1.
        _attempt = attempt + 1;
        _clock.Restart();
    }

    public void Failed(Exception fault)
    {
        var upstream = fault as UpstreamStatusException;
        Add(upstream?.Status, ModelRoundLadder.Read(fault).Failure, TimeSpan.Zero);
    }

    public void TimedOut()
    {
        Add(null, "timeout", TimeSpan.Zero);
    }

    public void Throttled(TimeSpan wait)
    {
        Add(429, "rate_limited", wait);
    }

    public void Waited(TimeSpan wait)
    {
        // If nothing has failed yet, there is no entry to stamp, and the wait is dropped.
        if (_failed.Count == 0) return;
        var last = _failed[_failed.Count - 1];
        _failed[_failed.Count - 1] = last with { WaitedMs = (long)wait.TotalMilliseconds };
    }

    private void Add(int? status, string failure, TimeSpan waited)
    {
        _failed.Add(new RoundAttempt(_attempt, status, failure, _clock.ElapsedMilliseconds, (long)waited.TotalMilliseconds));
    }
}
