using System.Runtime.ExceptionServices;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// A stage call that either runs once or is abandoned: abandoned before it starts, it never runs;
/// abandoned while it runs, it calls back once it has returned.
/// </summary>
internal sealed class ReplicaStageCall
{
    private const int Queued = 0;

    private const int Running = 1;

    private const int Returned = 2;

    private const int Abandoned = 3;

    private readonly Func<ReplicaResult> _work;

    private Action? _afterAbandoned;

    private ReplicaResult? _answer;

    private ExceptionDispatchInfo? _failure;

    private int _state;

    internal ReplicaStageCall(Func<ReplicaResult> work) => _work = work;

    /// <summary>Runs the stage, or abandons it before it started and reports that by returning <c>null</c>.</summary>
    internal ReplicaResult? Run()
    {
        // Only a call still queued may start; if Abandon got there first the work never runs and
        // the callback fires here instead.
        if (Interlocked.CompareExchange(ref _state, Running, Queued) is not Queued)
        {
            Volatile.Read(ref _afterAbandoned)?.Invoke();
            return null;
        }

        try
        {
            return _answer = _work();
        }
        catch (Exception failure)
        {
            _failure = ExceptionDispatchInfo.Capture(failure);
            throw;
        }
        finally
        {
            // Moving from running to returned fails only when Abandon marked the call abandoned
            // while the work ran, so the callback then fires exactly once, after the work has
            // ended.
            if (Interlocked.CompareExchange(ref _state, Returned, Running) is Abandoned)
            {
                Volatile.Read(ref _afterAbandoned)?.Invoke();
            }
        }
    }

    /// <summary>Abandons the stage, refusing once it has returned; the given action runs once an abandoned stage would have started or has returned.</summary>
    internal bool Abandon(Action afterAbandoned)
    {
        // The callback is published before the state changes, so whichever side sees the abandoned
        // state also sees the callback.
        Volatile.Write(ref _afterAbandoned, afterAbandoned);
        // The loop retries when Run changes the state between the read and the exchange; it gives
        // up only once the call has returned.
        for (var observed = Volatile.Read(ref _state); observed is not Returned; observed = Volatile.Read(ref _state))
        {
            if (Interlocked.CompareExchange(ref _state, Abandoned, observed) == observed)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The stage's answer, rethrowing what it threw; <c>null</c> when it has been abandoned.</summary>
    internal ReplicaResult? Answered()
    {
        // Rethrowing through the captured info keeps the original stack trace of the stage's
        // failure.
        _failure?.Throw();
        return _answer;
    }
}
