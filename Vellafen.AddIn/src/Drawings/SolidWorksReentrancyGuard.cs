using System;
using System.Threading;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Process-wide signal that SolidWorks is, or is suspected to be, inside this add-in.
/// </summary>
public static class SolidWorksReentrancyGuard
{
    // Incremented on every Enter(); decremented by the disposable's Dispose.
    private static int _depth;

    /// <summary>
    /// True while a guarded section is running on any thread, or when the connection has been flagged
    /// as SolidWorksComHealth.IsSuspect, the latter even when no section is running.
    /// </summary>
    public static bool IsActive => Volatile.Read(ref _depth) > 0 || DynamicContext.SolidWorksComHealth.IsSuspect;

    /// <summary>
    /// Enters the guarded section. The returned handle must be disposed exactly once to leave it; it is
    /// normally held with a using statement.
    /// </summary>
    public static IDisposable Enter()
    {
        // Interlocked keeps the depth correct when sections enter from several threads at once.
        Interlocked.Increment(ref _depth);

        return new ExitToken();
    }

    private sealed class ExitToken : IDisposable
    {
        // Guards against a second Dispose, which would otherwise drive _depth negative.
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose decrements; later calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Interlocked.Decrement(ref _depth);
        }
    }
}
