using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Tells the task pane what is holding the conversation. Without these beats a turn that is spending its
/// own time looks like a crashed pane. Beats come from a timer and from the SolidWorks thread itself,
/// which reports every bounded call it runs.
///
/// The host calls back on the thread it is already running on (see <see cref="Holding"/>), so the beat
/// rides there and never queues behind the very call it is trying to explain (<see cref="BeatIfDue"/>).
/// </summary>
internal sealed class DrawingTurnHeartbeat : IAsyncDisposable, ISolidWorksThreadListener
{
    /// <summary>The same cadence as the model channel's own quiet watch.</summary>
    public static readonly TimeSpan Interval = ModelQuietWatch.Interval;

    /// <summary>The time a pulse is given to reach the pane.</summary>
    private static readonly TimeSpan PaneDelivery = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Silence is counted from the last beat either way, so beats never stack. Sits below the turn's
    /// handshake by the time a pulse takes to reach the pane.
    /// </summary>
    public static readonly TimeSpan QuietBeforeSolidWorks =
        ConceptTurnBudget.Handshake - PaneDelivery;

    /// <summary>
    /// How long the pane waits on its own (<see cref="ConceptTurnBudget.ClientCeiling"/>). A call whose
    /// budget reaches past it is announced rather than merely beaten for.
    /// </summary>
    public static readonly TimeSpan PanesOwnWait = ConceptTurnBudget.ClientCeiling;

    /// <summary>
    /// Spoken when the thread has returned: nothing holds it any more, so whatever was announced no
    /// longer stands.
    /// </summary>
    public static readonly TimeSpan NothingHoldsTheThread = TimeSpan.Zero;

    /// <summary>
    /// Assumed for a call that reports no budget of its own: the longest a whole-document tool may take
    /// (<see cref="ToolBudgets.WholeDocument"/>).
    /// </summary>
    public static readonly TimeSpan UnboundedCall = ToolBudgets.WholeDocument;

    /// <summary>
    /// Receives null for a plain beat, or the quiet the pane should expect, which may be zero to
    /// withdraw an earlier announcement.
    /// </summary>
    private readonly Func<TimeSpan?, Task> _beat;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Unregistered on <see cref="DisposeAsync"/>: the SolidWorks thread keeps reporting work afterwards,
    /// and a registered listener would keep speaking for a turn that has ended.
    /// </summary>
    private readonly IDisposable _solidWorksWork;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _beats;

    /// <summary>When the pane last heard anything, in raw <see cref="TimeProvider.GetTimestamp"/> ticks.</summary>
    private long _lastDelivered;

    /// <summary>What we have already said about a call running past the pane's own wait.</summary>
    private QuietAnnounced _announced;

    public DrawingTurnHeartbeat(Func<TimeSpan?, Task> beat, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(beat);
        ArgumentNullException.ThrowIfNull(clock);
        _beat = beat;
        _clock = clock;
        // Counting from construction means the first SolidWorks beat cannot fire until a full
        // quiet spell has passed since the turn began.
        _lastDelivered = clock.GetTimestamp();
        _solidWorksWork = SolidWorksThreadProgress.Listen(this);
        // Started last, so the loop never runs against a half-built instance.
        _beats = BeatUntilStoppedAsync(_stop.Token);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so any callback already in flight returns early instead of speaking for an
        // ended turn.
        _stop.Cancel();
        _solidWorksWork.Dispose();
        // The loop swallows its own cancellation, so awaiting here does not throw on a normal
        // stop.
        await _beats.ConfigureAwait(false);
        _stop.Dispose();
    }

    /// <summary>Runs on the SolidWorks thread (<see cref="ISolidWorksThreadListener"/>), so the beat must not queue behind it.</summary>
    void ISolidWorksThreadListener.Holding(TimeSpan? silenceBudget)
    {
        if (_stop.IsCancellationRequested)
        {
            return;
        }

        // A call with no budget of its own is treated as the longest whole-document call, so it is
        // announced rather than merely beaten for.
        var budget = silenceBudget ?? UnboundedCall;

        if (budget > PanesOwnWait)
        {
            AnnounceUnlessThePaneAlreadyWaitsItOut(budget);
            return;
        }

        BeatIfDue();
    }

    /// <summary>
    /// Once an announced call has returned, the change back is spoken as nothing holding the thread, so
    /// the pane stops waiting out a promise the thread no longer keeps.
    /// </summary>
    void ISolidWorksThreadListener.Returned()
    {
        if (_stop.IsCancellationRequested)
        {
            return;
        }

        // Only speaks when an announcement was outstanding; the exchange also keeps two returns
        // from both withdrawing the same one.
        if (Interlocked.Exchange(ref _announced, null) is null)
        {
            return;
        }

        Tell(NothingHoldsTheThread);
    }

    private void AnnounceUnlessThePaneAlreadyWaitsItOut(TimeSpan silenceBudget)
    {
        var previous = Volatile.Read(ref _announced);
        // Skips a new announcement that the old one still covers, with one quiet spell of slack.
        // For example, 40s left on the old promise plus a 12s spell covers a new 50s budget, so
        // nothing is sent.
        if (previous is not null && silenceBudget <= previous.StillCovered(_clock) + QuietBeforeSolidWorks)
        {
            return;
        }

        // Overwritten rather than compare-exchanged, so when two long calls race, the later write
        // is the one that stands.
        Volatile.Write(ref _announced, new QuietAnnounced(_clock.GetTimestamp(), silenceBudget));
        Tell(silenceBudget);
    }

    private void Tell(TimeSpan quietFor)
    {
        // Counts as a delivered beat, so the next bounded call does not beat again straight after
        // an announcement.
        Interlocked.Exchange(ref _lastDelivered, _clock.GetTimestamp());
        // Not awaited: this runs on the SolidWorks thread, and BeatAsync logs its own failures.
        BeatAsync(quietFor);
    }

    /// <summary>
    /// Never blocks: the SolidWorks thread is waiting and so is the caller above it, which is why the timer
    /// below is the loop that keeps the beats coming rather than this. The compare-exchange keeps two
    /// overlapping bounded calls from both speaking in the same quiet spell.
    /// </summary>
    private void BeatIfDue()
    {
        var seenAt = Interlocked.Read(ref _lastDelivered);
        if (_clock.GetElapsedTime(seenAt) < QuietBeforeSolidWorks)
        {
            return;
        }

        // Fails if another beat already moved the stamp after it was read, and that beat then
        // speaks for this spell.
        if (Interlocked.CompareExchange(ref _lastDelivered, _clock.GetTimestamp(), seenAt) != seenAt)
        {
            return;
        }

        // Not awaited, for the same reason as in Tell.
        BeatAsync(quietFor: null);
    }

    private async Task BeatUntilStoppedAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(Interval, _clock);

        try
        {
            while (await timer.WaitForNextTickAsync(stop).ConfigureAwait(false))
            {
                // The timer waits for the pulse, unlike the thread beats, so a slow pane delays
                // the next tick rather than piling up pulses.
                await BeatAsync(quietFor: null).ConfigureAwait(false);
                // Stamped after delivery, so the silence is counted from when the pane was
                // reached.
                Interlocked.Exchange(ref _lastDelivered, _clock.GetTimestamp());
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    /// <remarks>
    /// Fired and forgotten from the SolidWorks thread: a late or dropped pulse is only logged, and the next
    /// beat says the same thing with a fresher clock. The exception has to be observed here or it lands on
    /// the finalizer thread.
    /// </remarks>
    private async Task BeatAsync(TimeSpan? quietFor)
    {
        try
        {
            await _beat(quietFor).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Drawings] a turn heartbeat was not delivered: {ex.Message}");
        }
    }

    /// <summary>
    /// An announcement made for a call running past the pane's own wait: when it was made, and how long a
    /// quiet it promised.
    /// </summary>
    private sealed record QuietAnnounced(long At, TimeSpan QuietFor)
    {
        /// <summary>
        /// Goes negative once the promised quiet has run out. The check in
        /// AnnounceUnlessThePaneAlreadyWaitsItOut then needs the budget to fit within the remaining
        /// slack.
        /// </summary>
        public TimeSpan StillCovered(TimeProvider clock) => QuietFor - clock.GetElapsedTime(At);
    }
}
