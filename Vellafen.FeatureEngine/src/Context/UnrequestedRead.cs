using System;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Marks a read that no caller asked for. The signals behind it go unexamined to keep
/// ordinary operations fast, so a read done anyway has to forget them rather than vouch
/// for state nobody checked.
///
/// An ambient property of the thread, because the read it guards reaches it through
/// several layers - a document, an assembly, a facade - and every signature along the way
/// would otherwise carry a flag only the two ends of the chain act on.
/// </summary>
public static class UnrequestedRead
{
    /// <summary>
    /// One flag per thread, so a read begun on one thread never changes the rule seen by another.
    /// </summary>
    [ThreadStatic]
    private static bool _running;

    /// <summary>Whether an unrequested read is on this thread right now.</summary>
    internal static bool IsRunning => _running;

    /// <summary>
    /// Opens a read nobody asked for.
    /// </summary>
    public static IDisposable Begin() => Hold(running: true);

    /// <summary>
    /// Steps into a request made while unrequested reads are running.
    ///
    /// Some of the work a read triggers is work the user asked for and is entitled to be told
    /// about; this switches the rule off for that work until the returned scope is disposed.
    /// </summary>
    public static IDisposable PauseForARequest() => Hold(running: false);

    /// <summary>
    /// Saves the current value before overwriting it, so scopes nest: a pause inside a read
    /// restores true, and the read's own end restores whatever was there before it.
    /// </summary>
    private static IDisposable Hold(bool running)
    {
        var restore = new Restore(_running);
        _running = running;
        return restore;
    }

    /// <summary>What was there before, written back when the scope ends.</summary>
    private sealed class Restore : IDisposable
    {
        private readonly bool _wasRunning;
        /// <summary>
        /// Captured when the scope is created, which happens inside Hold, so it records the thread
        /// whose flag was changed.
        /// </summary>
        private readonly int _threadId = Environment.CurrentManagedThreadId;
        public Restore(bool wasRunning) => _wasRunning = wasRunning;

        public void Dispose()
        {
            // Writing back here from another thread would set that thread's flag and leave the
            // original one stuck.
            if (Environment.CurrentManagedThreadId != _threadId)
                throw new InvalidOperationException(
                    "A read scope ended on a different thread from the one it began on, so " +
                    "the thread it began on would keep the wrong rule for persistent references.");
            _running = _wasRunning;
        }
    }
}
