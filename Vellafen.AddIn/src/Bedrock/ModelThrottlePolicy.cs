using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// Re-sends a model request that drew the gateway's rate limit after the throttle window reopens.
/// </summary>
public sealed partial class ModelThrottlePolicy
{
    public static readonly ModelThrottlePolicy Gateway = new(
        static (wait, ct) => Task.Delay(wait, ct));

    private static readonly AsyncLocal<Action<TimeSpan>?> WaitWatcher = new();

    private readonly Func<TimeSpan, CancellationToken, Task> _wait;

    internal ModelThrottlePolicy(Func<TimeSpan, CancellationToken, Task> wait) => _wait = wait;

    /// <summary>
    /// Watches every window this caller waits out, so an edge can report the wait instead of a
    /// spinner. The watcher is asynchronous context: an enclosing scope's watcher sees its inner
    /// agent run's waits too, and a caller that nests restores its own.
    /// </summary>
    public static IDisposable ReportWaitsTo(Action<TimeSpan> onWait)
    {
        var outer = WaitWatcher.Value;
        // The previous watcher is kept so disposing the returned scope puts it back, making nested
        // scopes unwind in order.
        WaitWatcher.Value = onWait;
        return new WatcherScope(outer);
    }

    /// <summary>
    /// The window to wait before re-sending the request that drew this fault, or null when it is
    /// not a rate limit. A Retry-After hint inside the throttle window is honoured; otherwise the
    /// whole window is waited.
    /// </summary>
    public static TimeSpan? WaitBeforeResending(Exception fault)
    {
        // Only a rate-limited upstream fault is retried here; every other fault returns null.
        if (fault is not UpstreamStatusException { Failure: "rate_limited" } limited)
        {
            return null;
        }

        var hinted = limited.RetryAfter;
        // A hint must be positive and shorter than the window to be used; a zero, negative or
        // overlong hint waits the full window.
        return hinted is { } hint && hint > TimeSpan.Zero && hint < ModelThrottle.Window
            ? hint
            : ModelThrottle.Window;
    }

    /// <summary>How many times one request is re-sent after drawing the rate limit.</summary>
    private const int MaxResends = 3;

    /// <summary>
    /// Sends through <paramref name="send"/>; a rate-limited answer is re-sent once the throttle
    /// window reopens (the watcher is told of each wait), a bounded number of times. Any other fault,
    /// or a cancelled caller, ends the send.
    /// </summary>
    public async Task<T> SendAsync<T>(Func<Task<T>> send, string route, CancellationToken cancellationToken)
    {
        for (var resends = 0; ; resends++)
        {
            try
            {
                return await send().ConfigureAwait(false);
            }
            catch (Exception fault) when (resends < MaxResends
                                          && !cancellationToken.IsCancellationRequested
                                          && WaitBeforeResending(fault) is { } wait)
            {
                Vellafen.AddIn.Utils.Logger.Warn(
                    $"[Throttle] {route} drew the gateway's rate limit; re-sending after {wait.TotalSeconds:F0}s ({resends + 1}/{MaxResends}).");
                WaitWatcher.Value?.Invoke(wait);
                await _wait(wait, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Restores the caller's watcher on exit, including one an inner scope replaced, so a turn's watcher never outlives it.</summary>
    private sealed class WatcherScope(Action<TimeSpan>? outer) : IDisposable
    {
        /// <summary>
        /// Restores the value captured at creation, not merely clearing it, so an outer scope's
        /// watcher resumes.
        /// </summary>
        public void Dispose() => WaitWatcher.Value = outer;
    }
}
