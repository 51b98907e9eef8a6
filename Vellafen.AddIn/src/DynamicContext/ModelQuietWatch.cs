using System;
using System.Diagnostics;
using System.Threading;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Watches one model round for silence and announces it. Content frames, reasoning frames, tool-call
/// frames and retry notices all count as the model's voice; a quiet round says something is still
/// happening instead of leaving the UI and the log looking hung.
/// </summary>
internal sealed class ModelQuietWatch : IAsyncDisposable
{
    /// <summary>
    /// How often the watch checks the clock, and therefore the worst extra silence of one beat.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(25);

    private readonly CancellationTokenSource _stop;
    private readonly Task _beats;
    /// <summary>
    /// The clock starts at construction, so the first beat measures silence from the moment the
    /// round was watched.
    /// </summary>
    private long _lastHeard = Stopwatch.GetTimestamp();

    public ModelQuietWatch(int step, Action<RoundNotice>? onNotice, TimeSpan interval,
                           CancellationToken cancellationToken)
    {
        if (interval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(interval), interval, "A beat needs a positive interval.");
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Without a listener no beat task runs, yet Heard and DisposeAsync still work against the
        // completed task.
        _beats = onNotice is null ? Task.CompletedTask : BeatWhileQuietAsync(step, onNotice, interval, _stop.Token);
    }

    /// <summary>Any write from the model — content, reasoning, or a tool call proposed or rewriting one.</summary>
    public void Heard() =>
        Interlocked.Exchange(ref _lastHeard, Stopwatch.GetTimestamp());

    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the delay loop, and awaiting it before disposal keeps the token source
        // alive until the loop has stopped reading it.
        _stop.Cancel();
        await _beats.ConfigureAwait(false);
        _stop.Dispose();
    }

    public static void Announce(Action<RoundNotice>? onNotice, RoundNotice notice)
    {
        // A listener fault is logged and swallowed so that a broken UI callback cannot fail the
        // model round.
        try { onNotice?.Invoke(notice); }
        catch (Exception fault) { Logger.Warn($"[Transport] the {notice.Kind} notice for step {notice.Step} threw, ignoring: {fault.Message}"); }
    }

    private TimeSpan SinceLastHeard() =>
        Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastHeard));

    /// <summary>
    /// Sleeps on the target of the last frame rather than a fixed cadence: a frame arriving mid-sleep
    /// pushes the target out by exactly that long, so silence of one interval is measured whether or not
    /// the activity and the timer happen to share a moment.
    /// </summary>
    private async Task BeatWhileQuietAsync(int step, Action<RoundNotice> onNotice, TimeSpan interval,
                                           CancellationToken cancellationToken)
    {
        var after = interval;
        while (await QuietForAsync(after, cancellationToken).ConfigureAwait(false))
        {
            var silence = SinceLastHeard();
            // A frame heard mid-sleep means silence is short of a full interval; sleeping only the
            // remainder, e.g. 25s minus 10s is 15s, announces exactly one interval after the last
            // frame.
            if (silence < interval)
                after = interval - silence;
            else
            {
                Announce(onNotice, new RoundNotice(step, RoundNoticeKind.ModelQuiet, silence));
                // After an announcement the next beat waits a full interval, so continued silence
                // repeats roughly every 25 seconds.
                after = interval;
            }
        }
    }

    private static async Task<bool> QuietForAsync(TimeSpan after, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(after, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
