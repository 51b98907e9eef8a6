using System.Diagnostics;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Where a watched tool call ended. Produced only by <see cref="ToolExecutionWatchdog"/>, which owns the
/// clock; a caller matches on it and never tests a failure message for a keyword.
/// </summary>
internal enum ToolWatchdogVerdict
{
    Completed,

    /// <summary>Cancelled before the next clock wait started.</summary>
    StoppedBeforeTheNextWait,

    /// <summary>Cancelled while the call was still running; its outcome stayed unobserved.</summary>
    CancelledMidCall,

    /// <summary>The ceiling elapsed before the call finished.</summary>
    TimedOut,
}

/// <summary>
/// Waits for a tool call up to its ceiling, reporting a heartbeat after each slice it is still running.
/// </summary>
internal sealed class ToolExecutionWatchdog
{
    // The shortest slice waited once the deadline has already elapsed.
    const int ShortestSliceMs = 1;

    readonly TimeSpan _timeout;
    readonly TimeSpan _heartbeat;

    static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(30);

    ToolExecutionWatchdog(TimeSpan timeout, TimeSpan heartbeat)
    {
        _timeout = timeout;
        _heartbeat = heartbeat;
    }

    internal static string ComConnectionLostSummary(string toolName, TimeSpan timeout) =>
        $"SolidWorks stopped responding while executing {toolName} (no result after {timeout.TotalSeconds:0} s) — " +
        "the run was stopped instead of hanging. The call itself is still running inside SolidWorks and may still " +
        "finish, so check the model before repeating it. Look for a modal dialog or a long rebuild.";

    internal static ToolExecutionWatchdog Armed(string? toolName = null) =>
        new(ResolveTimeout(toolName), Heartbeat);

    internal static TimeSpan ResolveTimeout(string? toolName = null)
    {
        // The override prices the whole call ceiling in seconds. A parseable `0` is the explicit
        // disable sentinel; omission and unparseable input keep the bounded default.
        if (NumberTokens.TryReadCount(Environment.GetEnvironmentVariable("VELLAFEN_AGENT_TOOL_TIMEOUT_SECONDS"), out var seconds))
        {
            // A zero or negative count gives TimeSpan.Zero, which WatchAsync reads as no ceiling,
            // so the call is waited on without limit.
            return seconds > 0 ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
        }
        // Reached only when the variable is absent or unreadable; a set variable overrides even
        // the longer per-tool ceilings.
        return ToolExecutionBounds.For(toolName);
    }

    internal TimeSpan Timeout => _timeout;
    internal async Task<ToolWatchdogVerdict> WatchAsync(Task execution, Action<TimeSpan> onHeartbeat, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        while (!execution.IsCompleted)
        {
            if (cancellationToken.IsCancellationRequested)
                return ToolWatchdogVerdict.StoppedBeforeTheNextWait;

            // Each slice is computed from the time already elapsed, so with a 300 s ceiling and 30
            // s heartbeat the last slice shrinks to whatever budget is left.
            var tick = Task.Delay(NextSlice(clock.Elapsed));

            // Finishing first wins even if cancellation or the deadline arrived during the same
            // wait.
            if (await Task.WhenAny(execution, tick).ConfigureAwait(false) == execution)
                break;
            // Cancellation is checked before the deadline, so a call both cancelled and overdue
            // reports CancelledMidCall.
            if (cancellationToken.IsCancellationRequested)
                return ToolWatchdogVerdict.CancelledMidCall;
            // A zero ceiling never times out; only cancellation or completion ends the loop.
            if (_timeout > TimeSpan.Zero && clock.Elapsed >= _timeout)
                return ToolWatchdogVerdict.TimedOut;

            // Observe and publish only; the caller handles the ceiling and owns every recovery step.
            onHeartbeat(clock.Elapsed);
        }
        // Also returned when the call had already finished before the first wait, with no
        // heartbeat sent.
        return ToolWatchdogVerdict.Completed;
    }

    /// <summary>
    /// The next wait: one heartbeat, capped at the remaining budget. A deadline that has already
    /// elapsed waits <see cref="ShortestSliceMs"/>; with no ceiling the wait is a whole heartbeat.
    /// </summary>
    TimeSpan NextSlice(TimeSpan elapsed)
    {
        if (_timeout <= TimeSpan.Zero) return _heartbeat;
        // Floors the wait at 1 ms so an overdue deadline still yields one short wait before the
        // timeout check, never a zero or negative delay.
        var remaining = Math.Max((_timeout - elapsed).TotalMilliseconds, ShortestSliceMs);
        return TimeSpan.FromMilliseconds(Math.Min(_heartbeat.TotalMilliseconds, remaining));
    }
}
