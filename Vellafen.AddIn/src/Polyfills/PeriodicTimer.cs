// Replacement for the PeriodicTimer of newer .NET, which net48 lacks: the members the add-in calls, ticking on a
// TimeProvider.
using System.Threading.Tasks;

namespace System.Threading;

/// <summary>A timer whose ticks are awaited one at a time; a tick missed while nobody waited is not queued twice.</summary>
internal sealed class PeriodicTimer : IDisposable
{
    private readonly TimeSpan _period;
    private readonly TimeProvider _clock;
    private readonly CancellationTokenSource _disposed = new();
    private long _nextDue;

    public PeriodicTimer(TimeSpan period, TimeProvider timeProvider)
    {
        if (period <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(period));
        _period = period;
        _clock = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _nextDue = _clock.GetTimestamp();
    }

    /// <summary>Waits for the next tick: true when it came, false once the timer is disposed.</summary>
    public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed.IsCancellationRequested) return false;
        var now = _clock.GetTimestamp();
        // The next tick is a whole period after the last one, or after now when a tick was missed.
        var periodTicks = (long)(_period.TotalSeconds * _clock.TimestampFrequency);
        _nextDue = Math.Max(_nextDue + periodTicks, now);
        var wait = _clock.GetElapsedTime(now, _nextDue);
        using var either = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
        try
        {
            if (wait > TimeSpan.Zero) await _clock.Delay(wait, either.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_disposed.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        return !_disposed.IsCancellationRequested;
    }

    public void Dispose() => _disposed.Cancel();
}
