using System.ComponentModel;
using System.Diagnostics;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Runs work on the SolidWorks (UI) thread, where in-process COM calls must be made: at once when
/// the caller is already on it, otherwise marshalled through the UI invoke target.
/// </summary>
public interface ISolidWorksThreadDispatcher
{
    /// <summary>Whether the caller is on the SolidWorks thread (or no thread to marshal to is known).</summary>
    bool IsCurrent { get; }

    /// <summary>The process's graphics-object headroom, checked before work that draws.</summary>
    GraphicsObjectHeadroom Headroom { get; }

    void Invoke(Action work);

    T Invoke<T>(Func<T> work);

    /// <summary>Runs <paramref name="work"/>, waiting no longer than <paramref name="budget"/> for it.</summary>
    SolidWorksAttempt<T> TryInvoke<T>(Func<T> work, TimeSpan budget);

    /// <summary>Runs <paramref name="work"/>, waiting up to the budget's silence for it to start and its ceiling in all.</summary>
    SolidWorksAttempt<T> TryInvoke<T>(Func<T> work, SolidWorksCallBudget budget);

    /// <summary>Runs <paramref name="work"/> on the SolidWorks thread once SolidWorks has settled.</summary>
    SolidWorksSettledGate.SettledWork PostWhenSettled(string label, Func<string> work);

    /// <summary>Runs <paramref name="work"/> once SolidWorks has settled, waiting no longer than <paramref name="patience"/>; work not begun by then never runs.</summary>
    SolidWorksAttempt<T> TryInvokeWhenSettled<T>(string label, Func<T> work, TimeSpan patience);
}

/// <summary>What a bounded call into SolidWorks came to.</summary>
public readonly record struct SolidWorksAttempt<T>(bool TimedOut, T Value, SolidWorksHold Hold, AbandonedCall Left)
{
    internal static SolidWorksAttempt<T> Answered(T value) => new(false, value, SolidWorksHold.StillResponding, AbandonedCall.Answered);
}

/// <summary>
/// A call the caller stopped waiting for: whether it has started on the SolidWorks thread, and a
/// wait handle set once it has returned.
/// </summary>
public sealed class AbandonedCall
{
    private readonly ManualResetEventSlim _started;

    internal AbandonedCall(ManualResetEventSlim started, ManualResetEventSlim returned)
    {
        _started = started;
        Returned = returned;
    }

    /// <summary>A call that has already returned; nothing waits on it.</summary>
    public static AbandonedCall Answered { get; } = new(new ManualResetEventSlim(true), new ManualResetEventSlim(true));

    /// <summary>Set once the call has returned.</summary>
    public ManualResetEventSlim Returned { get; }

    /// <summary>
    /// Waits out <paramref name="budget"/> for the call to return: null when it did, otherwise how
    /// it still holds SolidWorks (never started: no contact; started and still running: still working).
    /// </summary>
    public SolidWorksHold? Outlast(SolidWorksCallBudget budget)
    {
        ArgumentNullException.ThrowIfNull(budget);
        var started = Stopwatch.StartNew();
        if (!_started.Wait(budget.Silence))
            return Returned.IsSet ? null : SolidWorksHold.NoContact;
        var left = budget.Ceiling - started.Elapsed;
        if (Returned.Wait(left > TimeSpan.Zero ? left : TimeSpan.Zero))
            return null;
        return SolidWorksHold.StillWorking;
    }
}

/// <summary>The dispatcher over a UI invoke target (a Windows Forms control created on the SolidWorks thread).</summary>
public sealed class SolidWorksThreadDispatcher : ISolidWorksThreadDispatcher
{
    private readonly Func<ISynchronizeInvoke?> _target;
    private readonly SolidWorksSettledGate _gate;

    private SolidWorksThreadDispatcher(Func<ISynchronizeInvoke?> target, SolidWorksSettledGate gate)
    {
        _target = target;
        _gate = gate;
    }

    /// <summary>A dispatcher over <paramref name="target"/>; a null target runs work on the calling thread.</summary>
    public static ISolidWorksThreadDispatcher For(ISynchronizeInvoke? target, SolidWorksSettledGate? gate = null) =>
        new SolidWorksThreadDispatcher(() => target, gate ?? SolidWorksSettledGate.Shared);

    /// <summary>A dispatcher that asks <paramref name="target"/> for the invoke target on every call, so one set later is used.</summary>
    public static ISolidWorksThreadDispatcher For(Func<ISynchronizeInvoke?> target) =>
        new SolidWorksThreadDispatcher(target ?? (() => null), SolidWorksSettledGate.Shared);

    public bool IsCurrent => _target() is not { InvokeRequired: true };

    public GraphicsObjectHeadroom Headroom => GraphicsObjectHeadroom.OfThisProcess;

    public void Invoke(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        Invoke<object?>(() =>
        {
            work();
            return null;
        });
    }

    public T Invoke<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        var target = _target();
        if (target is not { InvokeRequired: true })
            return work();
        try
        {
            return (T)target.Invoke(work, null)!;
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    public SolidWorksAttempt<T> TryInvoke<T>(Func<T> work, TimeSpan budget) =>
        TryInvoke(work, SolidWorksCallBudget.Fixed(budget > TimeSpan.Zero ? budget : TimeSpan.FromMilliseconds(1)));

    public SolidWorksAttempt<T> TryInvoke<T>(Func<T> work, SolidWorksCallBudget budget)
    {
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(budget);
        var target = _target();
        if (target is not { InvokeRequired: true })
            return SolidWorksAttempt<T>.Answered(work());

        var call = new PendingCall<T>(work);
        target.BeginInvoke(new Action(call.Run), null);
        return call.Await(budget);
    }

    public SolidWorksSettledGate.SettledWork PostWhenSettled(string label, Func<string> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        var item = new SolidWorksSettledGate.SettledWork(label, work);
        var target = _target();
        if (target is not { InvokeRequired: true })
            _gate.PostWhenSettled(item);
        else
            target.BeginInvoke(new Action(() => _gate.PostWhenSettled(item)), null);
        return item;
    }

    public SolidWorksAttempt<T> TryInvokeWhenSettled<T>(string label, Func<T> work, TimeSpan patience)
    {
        ArgumentNullException.ThrowIfNull(work);
        var call = new PendingCall<T>(work);
        var posted = PostWhenSettled(label, () =>
        {
            call.Run();
            return "ran";
        });
        var attempt = call.Await(SolidWorksCallBudget.Fixed(patience > TimeSpan.Zero ? patience : TimeSpan.FromMilliseconds(1)));
        // Work that has not begun is withdrawn, so it never runs after the caller gave up.
        if (attempt.TimedOut) posted.TryWithdraw();
        return attempt;
    }

    /// <summary>One marshalled call: its start and return, and what it returned or threw.</summary>
    private sealed class PendingCall<T>(Func<T> work)
    {
        private readonly ManualResetEventSlim _started = new(false);
        private readonly ManualResetEventSlim _returned = new(false);
        private T _value = default!;
        private Exception? _error;

        public void Run()
        {
            _started.Set();
            try
            {
                _value = work();
            }
            catch (Exception ex)
            {
                _error = ex;
            }
            finally
            {
                _returned.Set();
            }
        }

        public SolidWorksAttempt<T> Await(SolidWorksCallBudget budget)
        {
            var left = new AbandonedCall(_started, _returned);
            if (left.Outlast(budget) is { } hold)
                return new SolidWorksAttempt<T>(true, default!, hold, left);
            if (_error is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_error).Throw();
            return SolidWorksAttempt<T>.Answered(_value);
        }
    }
}
