using System.Collections.Immutable;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// A stop of SolidWorks work that remembers the operation it interrupted.
/// </summary>
public abstract class SolidWorksStopException(string message, string? unfinished)
    : Exception(message)
{
    /// <summary>The operation this stop interrupted, when known.</summary>
    public string? Unfinished { get; } = unfinished;

    /// <summary>
    /// The same stop, reported as interrupting <paramref name="unfinished"/>.
    /// </summary>
    public abstract SolidWorksStopException After(string unfinished);

    /// <summary>The message, preceded by the unfinished operation.</summary>
    protected string MessageAfter(string unfinished) => unfinished + " " + Message;

    /// <summary>The unfinished operation, followed by the one already recorded, if any.</summary>
    protected string UnfinishedAfter(string unfinished) =>
        Unfinished is { } were ? unfinished + " " + were : unfinished;
}

/// <summary>
/// Tells listeners what the SolidWorks thread is doing: that it is holding,
/// with how long its silence may last, and that it returned.
/// </summary>
public static class SolidWorksThreadProgress
{
    /// <summary>
    /// Reports that the observed thread is still working. A no-op outside an
    /// observation.
    /// </summary>
    public static void Report()
    {
        // The watch is per thread, so a report from a thread that is not observing does nothing.
        if (_watch is not { } watch) return;

        // The heartbeat is recorded first. The listeners are then told again about the current
        // budget, which restarts their silence clocks.
        watch.Heard();
        TellHolding(watch);
    }

    /// <summary>
    /// Observes the current thread, with an optional budget for its silence.
    /// </summary>
    public static IDisposable Observe(Action heard, TimeSpan? silenceBudget = null)
    {
        ArgumentNullException.ThrowIfNull(heard);
        // A new observation replaces the thread's current watch until the returned handle is
        // disposed.
        return Watching(new(heard, silenceBudget));
    }

    /// <summary>
    /// Observes under the watch already active on this thread, or an untimed
    /// one when there is none.
    /// </summary>
    public static IDisposable Join() => Watching(_watch ?? Untimed);

    /// <summary>
    /// Subscribes a listener that is told when the thread is holding and when
    /// it returned. Disposing the result unsubscribes it.
    /// </summary>
    public static IDisposable Listen(ISolidWorksThreadListener onTheWorkingThread)
    {
        ArgumentNullException.ThrowIfNull(onTheWorkingThread);

        // The update swaps in a new array atomically, so a subscribe racing another subscribe or a
        // dispose loses neither change.
        ImmutableInterlocked.Update(ref s_listeners, listeners => listeners.Add(onTheWorkingThread));
        return new Listener(onTheWorkingThread);
    }

    private static IDisposable Watching(Watch watch)
    {
        // The outer watch may be null when nothing was observed; the null-forgiving operator only
        // silences the warning, and Restore puts null back.
        Watch outer = _watch!;
        _watch = watch;
        // Listeners learn the new budget at once, so a tighter or looser silence limit takes
        // effect on entry.
        TellHolding(watch);
        // Handles must be disposed in reverse order of creation, because each one restores exactly
        // the watch it replaced.
        return new Restore(watch, outer);
    }

    /// <summary>
    /// This reads the array field once, so a listener added or removed during the loop affects only
    /// later notifications.
    /// </summary>
    private static void TellHolding(Watch watch)
    {
        foreach (ISolidWorksThreadListener listener in s_listeners)
            listener.Holding(watch.SilenceBudget);
    }

    private static void TellReturned()
    {
        foreach (ISolidWorksThreadListener listener in s_listeners)
            listener.Returned();
    }

    private sealed record Watch(Action Heard, TimeSpan? SilenceBudget);

    [ThreadStatic]
    private static Watch? _watch;

    // Copy-on-write: iterating the listeners allocates nothing.
    private static ImmutableArray<ISolidWorksThreadListener> s_listeners = [];

    // The watch a join uses when nothing is observed: without a silence
    // budget it never arms.
    private static readonly Watch Untimed = new(Heard: () => { }, SilenceBudget: null);

    private sealed class Restore(Watch inner, Watch outer) : IDisposable
    {
        public void Dispose()
        {
            // The outer watch is restored before anyone is told, so a listener reading the state
            // sees the outer watch.
            _watch = outer;

            // A Join under an existing watch reuses that same watch. Leaving it changes nothing,
            // so the listeners are not told a return happened.
            if (ReferenceEquals(outer, inner)) return;

            TellReturned();

            // Returning to an enclosing watch re-announces its budget. At the outermost level only
            // "returned" is sent.
            if (outer is { } watch) TellHolding(watch);
        }
    }

    private sealed class Listener(ISolidWorksThreadListener listener) : IDisposable
    {
        // The exchange, not a bare read-then-set: two Disposes must not both
        // reach the removal below.
        private ISolidWorksThreadListener? _listener = listener;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _listener, null) is { } listener)
                ImmutableInterlocked.Update(ref s_listeners, remaining => remaining.Remove(listener));
        }
    }
}
