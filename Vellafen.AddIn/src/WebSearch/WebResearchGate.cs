using System;
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.WebSearch;

/// <summary>
/// Which calls are "web research", and how many of those may be in flight at once.
///
/// Search and fetch count against one shared limit, and one acquire covers the whole round-trip,
/// including reading the response body.
/// </summary>
public static class WebResearchGate
{
    /// <summary>Five web research calls at a time.</summary>
    private static readonly SemaphoreSlim Slots = new(MaxConcurrent, MaxConcurrent);

    /// <summary>
    /// A const is fixed when compiled, so Slots above still sees 5 even though this line comes
    /// after it.
    /// </summary>
    private const int MaxConcurrent = 5;

    /// <summary>
    /// Which tools this gate governs: <c>web_search</c> and <c>fetch_url</c>, matched case-insensitively.
    /// </summary>
    public static bool Gates(string toolName) =>
        string.Equals(toolName, "web_search", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(toolName, "fetch_url", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The acquire ceiling for a round's <paramref name="gatedCalls"/> web research calls. A round that
    /// fits in one batch gets <paramref name="floor"/>; a larger one gets one <paramref name="perCall"/>
    /// per batch, but never less than <paramref name="floor"/>.
    /// </summary>
    public static TimeSpan BatchCeiling(int gatedCalls, TimeSpan perCall, TimeSpan floor)
    {
        // Any round of up to five calls runs in one batch, so it gets the floor unchanged.
        if (gatedCalls <= MaxConcurrent) return floor;
        // ceil(n / MaxConcurrent) batches, each up to one per-call window.
        var batches = (gatedCalls + MaxConcurrent - 1) / MaxConcurrent;
        // Example: 12 calls at 30s each with a 45s floor make 3 batches, so the ceiling is 90s.
        // With 6 calls it is 2 batches and 60s, which still beats the 45s floor.
        var ceiling = perCall * batches;
        return ceiling > floor ? ceiling : floor;
    }

    /// <summary>
    /// Runs <paramref name="call"/> once a slot is free and releases the slot when it returns.
    /// </summary>
    public static async Task<T> RunAsync<T>(Func<Task<T>> call, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a wait cancelled by ct never releases a slot it did
        // not take.
        await Slots.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The slot is held until the returned task completes, so the caller's work inside
            // call() counts against the limit too.
            return await call().ConfigureAwait(false);
        }
        finally
        {
            // The slot is released on success, on failure and on cancellation alike; skipping this
            // would shrink the pool for good.
            Slots.Release();
        }
    }
}
