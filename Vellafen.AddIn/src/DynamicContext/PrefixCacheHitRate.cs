namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The hit-rate decline detector: over a sliding window of <see cref="Window"/> rounds, it reports a
/// collapse when fewer than <see cref="FewestHitsAWorkingCacheKeeps"/> rounds read from the cache.
/// </summary>
internal sealed class PrefixCacheHitRate
{
    /// <summary>The rate is judged over this many rounds, not over the whole session.</summary>
    internal const int Window = 8;

    /// <summary>The fewest hits in a full window that still count as a working cache.</summary>
    internal const int FewestHitsAWorkingCacheKeeps = 5;

    private readonly Queue<bool> _recent = new(Window);
    private int _hitsInWindow;
    private bool _servedThisTurn;

    /// <summary>True once any round in this turn received cached tokens.</summary>
    internal bool ServedThisTurn => _servedThisTurn;

    /// <summary>Rounds of the current window that recorded a cache hit.</summary>
    internal int HitsInWindow => _hitsInWindow;

    /// <summary>Rounds the current window currently holds.</summary>
    internal int RoundsInWindow => _recent.Count;

    /// <summary>Record one returned round's cached-token count.</summary>
    internal void Observe(int? cacheReadTokens)
    {
        // A missing count counts as a miss.
        bool hit = (cacheReadTokens ?? 0) > 0;
        // The flag only ever turns on here; only ResetForNewTurn clears it.
        _servedThisTurn |= hit;

        _recent.Enqueue(hit);
        if (hit) _hitsInWindow++;
        // The count is adjusted as each round drops out, so it always matches the hits still in
        // the queue.
        while (_recent.Count > Window)
        {
            if (_recent.Dequeue()) _hitsInWindow--;
        }
    }

    /// <summary>
    /// True when a full <see cref="Window"/> ran below the rate above, and false for a turn whose
    /// prompt never served a byte from a cache.
    /// </summary>
    internal bool HasCollapsed => _servedThisTurn && _recent.Count >= Window && _hitsInWindow < FewestHitsAWorkingCacheKeeps;

    /// <summary>Forget the window so the next observations start afresh.</summary>
    internal void Reset()
    {
        // Reset leaves the served flag alone, so a collapse within a turn can still be reported
        // after the window refills.
        _recent.Clear();
        _hitsInWindow = 0;
    }

    /// <summary>A new turn is a fresh judgement: no served flag, no window.</summary>
    internal void ResetForNewTurn()
    {
        Reset();
        _servedThisTurn = false;
    }
}
