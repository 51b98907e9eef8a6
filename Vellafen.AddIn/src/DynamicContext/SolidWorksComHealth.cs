using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Whether SolidWorks has missed a COM deadline.
///
/// <para>Once a SolidWorks-thread call does not return inside its budget, assume SolidWorks
/// is wedged in modal work or a dialog. Do not queue another call behind that thread;
/// return a plain stop-try-anything result that says to save and restart.</para>
/// </summary>
public static class SolidWorksComHealth
{
    /// <summary>
    /// 1 once the latch has tripped, 0 otherwise; read and written only through Volatile and
    /// Interlocked so any thread sees it.
    /// </summary>
    private static int _suspect;
    private static int _hold;
    private static string? _reason;
    private static AbandonedCall? _abandoned;
    private static AbandonedCall? _waitedOut;

    /// <summary>The advice when SolidWorks stopped answering: save and restart.</summary>
    public const string RestartMessage = "A previous operation stopped responding and SolidWorks may be in an unstable state. Please save your work and restart SolidWorks before continuing — VELLAFEN paused new actions to avoid a crash.";

    /// <summary>The advice when SolidWorks is still working on the abandoned step: wait, no
    /// restart needed.</summary>
    public const string StillWorkingMessage = "SolidWorks is still working on a step VELLAFEN sent it. VELLAFEN stopped this request and starts nothing new until SolidWorks finishes that step; there is no need to restart SolidWorks.";

    /// <summary>The advice when SolidWorks still responds but has not finished the step —
    /// most likely a dialog waiting for the user.</summary>
    public const string StillRespondingMessage = "SolidWorks still responds but has not finished a step VELLAFEN sent it; it may be waiting for you to answer a dialog. VELLAFEN stopped this request and starts nothing new until SolidWorks finishes that step.";

    /// <summary>
    /// Same value as HostPingBudget, kept as a constant for places that need milliseconds.
    /// </summary>
    public const int HostPingBudgetMs = 4000;

    /// <summary>How long a throwaway host ping, and the wait for an abandoned call, may take.</summary>
    public static readonly TimeSpan HostPingBudget = TimeSpan.FromMilliseconds(HostPingBudgetMs);

    public static bool IsSuspect => Volatile.Read(ref _suspect) != 0;

    public static string? SuspectReason => Volatile.Read(ref _reason);

    /// <summary>Who held the silent thread when the deadline passed. Advice speaks from this,
    /// never from the reason text.</summary>
    public static SolidWorksHold Hold => (SolidWorksHold)Volatile.Read(ref _hold);

    /// <summary>The tail every trip and every refusal says, picked by who held the silent
    /// thread.</summary>
    public static string Advice => AdviceFor(Hold);

    public static string AdviceFor(SolidWorksHold hold) => hold switch
    {
        SolidWorksHold.StillResponding => StillRespondingMessage,
        SolidWorksHold.StillWorking => StillWorkingMessage,
        _ => RestartMessage,
    };

    public static void MarkSuspect(string reason)
    {
        MarkSuspect(reason, SolidWorksHold.StoppedAnswering);
    }

    private static void MarkSuspect(string reason, SolidWorksHold hold)
    {
        // Only the first trip records a reason, so later trips never overwrite the cause shown to
        // the user; the hold is still updated each time.
        if (Interlocked.Exchange(ref _suspect, 1) == 0)
        {
            Volatile.Write(ref _reason, reason);
        }

        Volatile.Write(ref _hold, (int)hold);
    }

    /// <summary>Resets the latch and forgets the abandoned call.</summary>
    public static void Clear()
    {
        // Hold is reset to StoppedAnswering, the value that selects the restart advice.
        Volatile.Write(ref _suspect, 0);
        Volatile.Write(ref _hold, (int)SolidWorksHold.StoppedAnswering);
        Volatile.Write(ref _reason, null);
        Volatile.Write(ref _abandoned, null);
        Volatile.Write(ref _waitedOut, null);
    }

    /// <summary>Whether SolidWorks can be used again: waits for an abandoned call to return,
    /// then asks the UI thread. An answer clears the latch.</summary>
    public static bool ConfirmUsable(Func<UiThreadVerdict> askTheUiThread)
    {
        // Any verdict other than Responded, including a null delegate, keeps the latch closed with
        // the current hold.
        return Confirmed(() =>
            askTheUiThread?.Invoke() == UiThreadVerdict.Responded ? null : Hold, HostPingBudget);
    }

    /// <summary>Whether SolidWorks can be used again, proven by a throwaway call through the
    /// SolidWorks thread. On that thread itself the abandoned call is not waited for.</summary>
    public static bool ConfirmUsableThrough(ISolidWorksThreadDispatcher solidWorksThread)
    {
        ArgumentNullException.ThrowIfNull(solidWorksThread);

        return Confirmed(() =>
        {
            var result = solidWorksThread.TryInvoke(() => true,
                SolidWorksCallBudget.Fixed(HostPingBudget));

            // Only a timed-out ping carries a hold.
            return result.TimedOut ? result.Hold : null;
        }, solidWorksThread.IsCurrent ? TimeSpan.Zero : HostPingBudget);
    }

    private static bool Confirmed(Func<SolidWorksHold?> unansweredPing, TimeSpan waitForTheAbandonedCall)
    {
        // An untripped latch needs no proof and never pings.
        if (!IsSuspect)
        {
            return true;
        }

        var abandoned = Volatile.Read(ref _abandoned);

        // An abandoned call that has not returned in time keeps the latch closed.
        if (abandoned != null && !abandoned.Returned.Wait(waitForTheAbandonedCall))
        {
            return false;
        }

        // The ping runs only after the abandoned call has returned, so it is never queued behind
        // that call.
        var hold = unansweredPing();

        if (hold != null)
        {
            // A failed ping updates only the hold, so the advice follows what the latest ping saw
            // while the first reason stays.
            Volatile.Write(ref _hold, (int)hold.Value);

            return false;
        }

        // Only a returned abandoned call plus an answered ping reopens the latch.
        Clear();
        return true;
    }

    /// <summary>Whether the abandoned call no longer holds SolidWorks after the caller waited
    /// out <paramref name="budget"/>. A call that was already waited out once is only
    /// glanced at afterwards.</summary>
    public static bool Outlasted(ISolidWorksThreadDispatcher solidWorksThread, SolidWorksCallBudget budget)
    {
        ArgumentNullException.ThrowIfNull(budget);

        var abandoned = Pending(solidWorksThread);

        if (abandoned == null)
        {
            return true;
        }

        // Glanced after the call was waited out, waited on in full before it.
        var waitedOut = ReferenceEquals(Volatile.Read(ref _waitedOut), abandoned);

        if (!Holds(abandoned, waitedOut ? Glance(budget) : budget))
        {
            return true;
        }

        // Remembers this call as waited out so the next check only glances at it.
        Volatile.Write(ref _waitedOut, abandoned);

        return false;
    }

    /// <summary>Whether the abandoned call no longer holds SolidWorks within one host-ping
    /// budget and a throwaway ping through the SolidWorks thread is answered.</summary>
    public static bool Recheck(ISolidWorksThreadDispatcher solidWorksThread)
    {
        var abandoned = Pending(solidWorksThread);

        // The abandoned call is checked first so the ping is not sent while it still holds the
        // thread.
        return (abandoned == null || !Holds(abandoned, SolidWorksCallBudget.Fixed(HostPingBudget)))
            && ConfirmUsableThrough(solidWorksThread);
    }

    private static AbandonedCall? Pending(ISolidWorksThreadDispatcher solidWorksThread)
    {
        ArgumentNullException.ThrowIfNull(solidWorksThread);

        // Nothing is pending when the latch is open or when called on the SolidWorks thread, where
        // waiting could deadlock.
        return IsSuspect && !solidWorksThread.IsCurrent
            ? Volatile.Read(ref _abandoned)
            : null;
    }

    private static bool Holds(AbandonedCall abandoned, SolidWorksCallBudget budget)
    {
        // A null observation means the call no longer holds SolidWorks.
        if (abandoned.Outlast(budget) is not { } observed)
        {
            return false;
        }

        Volatile.Write(ref _hold, (int)observed);

        return true;
    }

    private static SolidWorksCallBudget Glance(SolidWorksCallBudget budget)
    {
        // A glance never waits longer than one host ping.
        return SolidWorksCallBudget.Fixed(
            budget.Silence < HostPingBudget ? budget.Silence : HostPingBudget);
    }

    /// <summary>Null when a throwaway ping is answered; otherwise the refusal for
    /// <paramref name="blocked"/>.</summary>
    public static string? Unanswered(ISolidWorksThreadDispatcher solidWorksThread, string blocked)
    {
        return ConfirmUsableThrough(solidWorksThread) ? null : Blocked(blocked);
    }

    /// <summary>The refusal for a call made after the latch tripped.</summary>
    public static string Blocked(string blocked)
    {
        if (Hold != SolidWorksHold.StoppedAnswering)
        {
            // A busy hold gets the wait or dialog advice; only StoppedAnswering gets the restart
            // text.
            return $"{SuspectReason} — SolidWorks is still busy with it, so {blocked}. {Advice}";
        }

        return $"{SuspectReason} — SolidWorks has not answered since, so {blocked}. {RestartMessage}";
    }

    /// <summary>Trips the latch for a call that did not finish within
    /// <paramref name="budget"/>, as one that stopped answering.</summary>
    public static string Abandoned(string what, TimeSpan budget)
    {
        // Uses the same TimeSpan as the silence that opened the hold and marks the call as already
        // answered, so nothing waits on it later.
        return Abandoned(what, SolidWorksCallBudget.Fixed(budget),
            SolidWorksHold.StoppedAnswering, AbandonedCall.Answered);
    }

    /// <summary>Trips the latch for an abandoned call and returns the reason with its advice.
    /// A call still running speaks the ceiling the caller waited; one that stopped answering
    /// speaks the silence that opened the hold.</summary>
    public static string Abandoned(string what, SolidWorksCallBudget budget,
        SolidWorksHold hold, AbandonedCall left)
    {
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentNullException.ThrowIfNull(left);

        string reason;

        if (hold != SolidWorksHold.StoppedAnswering)
        {
            // A call still running reports the ceiling the caller waited; one that went silent
            // reports the silence budget.
            reason = $"{what} was still running after {budget.Ceiling.TotalSeconds:0} s";
        }
        else
        {
            reason = $"{what} did not finish within {budget.Silence.TotalSeconds:0} s";
        }

        // The advice reads the hold this trip just stamped.
        MarkSuspect(reason, hold);
        // Stored after the latch trips, so a Confirmed call that sees the latch but not this call
        // yet skips the wait and goes straight to the ping.
        Volatile.Write(ref _abandoned, left);
        return reason + ". " + AdviceFor(hold);
    }
}
