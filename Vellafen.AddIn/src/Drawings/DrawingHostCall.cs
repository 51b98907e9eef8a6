using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>Thrown when a drawing step on the SolidWorks thread was not started or did not
///  answer in time.</summary>
public sealed class SolidWorksUnansweredException : SolidWorksStopException
{
    /// <summary>
    /// Uses the current hold reported by SolidWorksComHealth and counts the step as started.
    /// </summary>
    public SolidWorksUnansweredException(string message)
        : this(message, SolidWorksComHealth.Hold, null, true)
    {
    }

    SolidWorksUnansweredException(string message, SolidWorksHold hold, string? unfinished, bool started)
        : base(message, unfinished)
    {
        Hold = hold;
        Started = started;
    }

    public SolidWorksHold Hold { get; }

    /// <summary>False when the step was refused before it was started.</summary>
    public bool Started { get; }

    /// <summary>
    /// Marks the step as refused before dispatch, so callers can tell it never ran.
    /// </summary>
    public static SolidWorksUnansweredException NotStarted(string message)
    {
        return new SolidWorksUnansweredException(message, SolidWorksComHealth.Hold, null, false);
    }

    /// <summary>
    /// Keeps Hold and Started unchanged so the rewrapped exception still says whether the step ran.
    /// </summary>
    public override SolidWorksStopException After(string unfinished)
    {
        return new SolidWorksUnansweredException(MessageAfter(unfinished), Hold, UnfinishedAfter(unfinished), Started);
    }
}

/// <summary>Runs drawing work on the SolidWorks thread under the reentrancy guard, optionally
///  within a time budget after which the call is abandoned and reported.</summary>
public static class DrawingHostCall
{
    const string LogPrefix = "[DrawingHost]";

    /// <summary>
    /// Reads get the whole-document tool budget while answering, but are never allowed past a
    /// twenty-minute ceiling.
    /// </summary>
    public static SolidWorksCallBudget ReferenceRead { get; } = SolidWorksCallBudget.WhileAnswering(
        global::Vellafen.Drawings.Execution.Toolbox.ToolBudgets.WholeDocument,
        TimeSpan.FromMinutes(ReferenceReadCeilingMinutes));

    const string NextStepNotStarted = "the next drawing step was not started";
    const string NextStep = "the next drawing step";

    /// <summary>
    /// Used by ReferenceRead above; a const, so its place after that initializer is fine.
    /// </summary>
    const int ReferenceReadCeilingMinutes = 20;

    /// <summary>Run <paramref name="work"/> on the SolidWorks thread, with no clock on the
    ///  answer.</summary>
    /// <exception cref="SolidWorksUnansweredException">An earlier call on the SolidWorks
    ///  thread is still unanswered, so the work was not started.</exception>
    public static T Run<T>(ISolidWorksThreadDispatcher solidWorksThread, Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(solidWorksThread);

        // An earlier abandoned call may still be running on the SolidWorks thread; dispatching
        // behind it would queue work that cannot start, so refuse first.
        var held = SolidWorksComHealth.Unanswered(solidWorksThread, NextStepNotStarted);
        if (held != null)
            throw SolidWorksUnansweredException.NotStarted(held);

        // Checked before entering the guard, so a refusal here leaves no operation open.
        solidWorksThread.Headroom.Require(NextStep);

        // The guard stays entered until Invoke returns; this overload has no clock, so it waits
        // for the answer.
        using var operation = SolidWorksReentrancyGuard.Enter();
        return solidWorksThread.Invoke(work);
    }

    /// <summary>Runs <paramref name="work"/> within <paramref name="budget"/>; throws when it
    ///  is not started, refused or abandoned.</summary>
    public static T RunWithin<T>(ISolidWorksThreadDispatcher solidWorksThread, string what, TimeSpan budget, Func<T> work)
    {
        return RunWithin(solidWorksThread, what, WhileAnswering(budget), work);
    }

    public static T RunWithin<T>(ISolidWorksThreadDispatcher solidWorksThread, string what, SolidWorksCallBudget budget, Func<T> work)
    {
        return RunWithin(solidWorksThread, what, budget, work, NotStarted<T>, Stop<T>, Starved<T>);
    }

    /// <summary>For a step that follows an earlier call which did not answer: it is only run
    ///  when <paramref name="budget"/> outlasts that call.</summary>
    public static T RunAfterAnEarlierCall<T>(ISolidWorksThreadDispatcher solidWorksThread, string what, SolidWorksCallBudget budget, Func<T> work)
    {
        return RunAfterAnEarlierCall(solidWorksThread, what, budget, work, NotStarted<T>, Stop<T>);
    }

    public static T RunAfterAnEarlierCall<T>(ISolidWorksThreadDispatcher solidWorksThread, string what, SolidWorksCallBudget budget, Func<T> work, Func<string, T> notStarted, Func<string, T> abandoned)
    {
        // A step after an unanswered call only runs when its budget outlasts that call; otherwise
        // it is reported as not started without touching the thread.
        if (!SolidWorksComHealth.Outlasted(solidWorksThread, budget))
            return notStarted(SolidWorksComHealth.Blocked(what + " was not started"));

        return RunWithin(solidWorksThread, what, budget, work, notStarted, abandoned);
    }

    /// <summary>Reports a step that was not started or was abandoned through
    ///  <paramref name="notStarted"/> and <paramref name="abandoned"/>.</summary>
    public static T RunWithin<T>(ISolidWorksThreadDispatcher solidWorksThread, string what, TimeSpan budget, Func<T> work, Func<string, T> notStarted, Func<string, T> abandoned)
    {
        return RunWithin(solidWorksThread, what, WhileAnswering(budget), work, notStarted, abandoned);
    }

    public static T RunWithin<T>(ISolidWorksThreadDispatcher solidWorksThread, string what, SolidWorksCallBudget budget, Func<T> work, Func<string, T> notStarted, Func<string, T> abandoned)
    {
        return RunWithin(solidWorksThread, what, budget, work, notStarted, abandoned, Starved<T>);
    }

    /// <summary>Runs <paramref name="work"/> within <paramref name="budget"/> and returns the
    ///  reason as text when it was not started, refused or abandoned.</summary>
    public static string TidyUp(ISolidWorksThreadDispatcher solidWorksThread, string what, TimeSpan budget, Func<string> work)
    {
        // Every failure becomes text: not started and abandoned pass their reason through, and a
        // headroom refusal gives its message.
        return RunWithin(solidWorksThread, what, WhileAnswering(budget), work, WhyNot, WhyNot, refused => refused.Message);
    }

    /// <summary>
    /// Order matters: an unanswered earlier call wins over a headroom refusal, and both are checked
    /// before the guard is entered, so nothing is dispatched when either applies.
    /// </summary>
    static T RunWithin<T>(ISolidWorksThreadDispatcher solidWorksThread, string what, SolidWorksCallBudget budget, Func<T> work, Func<string, T> notStarted, Func<string, T> abandoned, Func<SolidWorksOutOfGraphicsObjectsException, T> starved)
    {
        ArgumentNullException.ThrowIfNull(solidWorksThread);
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentNullException.ThrowIfNull(notStarted);
        ArgumentNullException.ThrowIfNull(abandoned);
        ArgumentNullException.ThrowIfNull(starved);

        var held = SolidWorksComHealth.Unanswered(solidWorksThread, what + " was not started");
        if (held != null)
            return notStarted(held);

        var refused = solidWorksThread.Headroom.Refusal(what);
        if (refused != null)
            return starved(refused);

        SolidWorksAttempt<T> attempt;
        // The guard is released as soon as TryInvoke returns, including on a timeout, while the
        // abandoned work keeps running on the SolidWorks thread.
        using (SolidWorksReentrancyGuard.Enter())
        {
            attempt = solidWorksThread.TryInvoke(work, budget);
        }
        if (!attempt.TimedOut)
            return attempt.Value;

        // The hold reported is capped by the budget, so an abandoned call never claims a longer
        // hold than the budget allows.
        var given = SolidWorksComHealth.Abandoned(what, budget, budget.HoldAtTheCap(attempt.Hold), attempt.Left);
        // Later calls are held back by the Unanswered check until this call answers.
        Logger.Warn($"{LogPrefix} {given}; the call is still running on the SolidWorks thread and nothing more is dispatched until it answers");

        return abandoned(given);
    }

    /// <summary>Builds a call budget from <paramref name="budget"/> and the whole-document
    ///  tool budget.</summary>
    public static SolidWorksCallBudget WhileAnswering(TimeSpan budget)
    {
        return SolidWorksCallBudget.WhileAnswering(budget, ToolBudgets.WholeDocument);
    }

    /// <summary>Throws when the receipt reports an abandoned call; returns it otherwise.</summary>
    public static ToolReceipt Answered(ToolReceipt receipt)
    {
        // Turns an abandoned receipt into the same exception as an abandoned dispatch, so callers
        // stop the same way.
        return receipt.Status == ToolStatus.Abandoned ? throw new SolidWorksUnansweredException(receipt.Message) : receipt;
    }

    static T Stop<T>(string unanswered)
    {
        throw new SolidWorksUnansweredException(unanswered);
    }

    static T NotStarted<T>(string unanswered)
    {
        throw SolidWorksUnansweredException.NotStarted(unanswered);
    }

    /// <summary>
    /// The refusal is rethrown as it came, not wrapped, so callers can catch the
    /// out-of-graphics-objects case by type.
    /// </summary>
    static T Starved<T>(SolidWorksOutOfGraphicsObjectsException refused)
    {
        throw refused;
    }

    static string WhyNot(string why) => why;
}
