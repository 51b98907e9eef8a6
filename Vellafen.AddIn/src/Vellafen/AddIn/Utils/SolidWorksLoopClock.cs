using Vellafen.Shared;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Ticks on the SolidWorks (UI) thread that started it until SolidWorks reports that it has
/// settled, then settles the gate, so work waiting on it runs on that thread, and stops.
/// </summary>
public sealed class SolidWorksLoopClock : IDisposable
{
    private const int TickMilliseconds = 250;

    private readonly SolidWorksSettledGate _gate;
    private readonly Func<bool> _hasSettled;
    private System.Windows.Forms.Timer? _timer;

    private SolidWorksLoopClock(SolidWorksSettledGate gate, Func<bool> hasSettled)
    {
        _gate = gate;
        _hasSettled = hasSettled;
    }

    /// <summary>Starts the clock; the first check runs at once.</summary>
    public static SolidWorksLoopClock Start(SolidWorksSettledGate gate, Func<bool> hasSettled)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(hasSettled);
        var clock = new SolidWorksLoopClock(gate, hasSettled);
        if (clock.Check()) return clock;
        clock._timer = new System.Windows.Forms.Timer { Interval = TickMilliseconds };
        clock._timer.Tick += (_, _) => clock.Check();
        clock._timer.Start();
        return clock;
    }

    private bool Check()
    {
        bool settled;
        try
        {
            settled = _hasSettled();
        }
        catch (Exception ex)
        {
            // A failing read is not proof of settling; the next tick asks again.
            Logger.Debug($"[SolidWorksLoopClock] could not read whether SolidWorks has settled: {ex.Message}");
            return false;
        }
        if (!settled) return false;
        StopTimer();
        _gate.Settle();
        return true;
    }

    private void StopTimer()
    {
        var timer = _timer;
        _timer = null;
        if (timer is null) return;
        timer.Stop();
        timer.Dispose();
    }

    public void Dispose() => StopTimer();
}
