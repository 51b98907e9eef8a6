using System;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The latest standard learn run this server is doing: starting one, or letting a request join one already
/// running for the same key under the same lease, and waiting until the latest run has ended.
///
/// A new run is queued after the run before it, whatever that run ended with.
/// </summary>
internal sealed class StandardLearnRuns
{
    private readonly object _gate = new();

    private LearnRun? _latest;

    /// <summary>
    /// The run a learn for this key, under this lease, should take part in: the one already running when it matches, else a new one,
    /// reported as joined or not.
    /// </summary>
    public (LearnRun Run, bool Joined) StartOrJoin(
        LearnRunKey key,
        AccountLease lease,
        Action<LearnStep>? stages,
        Func<LearnProgress, CancellationToken, Task<CompanyDrawingStandard>> learn)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(learn);

        lock (_gate)
        {
            var running = _latest;

            // Joining needs all three: the run still running, the same lease and an equal key. A
            // run that has ended is never joined.
            if (running is not null && running.InFlightFor(lease) && running.Key.Equals(key))
            {
                // The join is marked so the run's owner can tell that another request is waiting
                // on it.
                running.Claim();

                return (running, true);
            }

            // The new run waits on the previous one even when it is not joined, so two learns
            // never run at once.
            var prior = _latest?.Learning;
            // Progress is relayed through the run so that a request that joins later can read the
            // stages already reached.
            var relay = new LearnProgress(null, stages);

            // CancellationToken.None keeps the task queued even after the lease ends; cancellation
            // is checked inside, once the prior run has settled.
            var submitted = Task.Run(
                async () =>
                {
                    await SettledAsync(prior).ConfigureAwait(false);

                    // A lease that ended while this run waited for its turn cancels the run before it learns.
                    lease.Ended.ThrowIfCancellationRequested();

                    // The lease's token also cancels the learn itself if the lease ends part way
                    // through.
                    return await learn(relay, lease.Ended).ConfigureAwait(false);
                },
                CancellationToken.None);

            var run = new LearnRun(submitted, relay, key, lease);

            // The newest run replaces the old reference; the old run still finishes, because the
            // new one awaits it.
            _latest = run;

            return (run, false);
        }
    }

    /// <summary>
    /// The latest run, but only while it is still in flight for this lease.
    /// </summary>
    public LearnRun? Of(AccountLease lease)
    {
        lock (_gate)
        {
            return _latest is { } configured && configured.InFlightFor(lease) ? configured : null;
        }
    }

    /// <summary>
    /// The latest run, but only while it is still in flight for this lease, marking it claimed.
    /// </summary>
    public LearnRun? Claim(AccountLease lease)
    {
        lock (_gate)
        {
            if (_latest is not { } latest || !latest.InFlightFor(lease))
                return null;

            latest.Claim();

            return latest;
        }
    }

    /// <summary>
    /// Waits for the latest run to end. False when there was nothing to wait for; true once the run has ended,
    /// however it ended.
    /// </summary>
    public async Task<bool> WhenIdleAsync(CancellationToken ct)
    {
        Task? running;

        lock (_gate)
        {
            // Only the task is read under the lock; the await happens outside it, so StartOrJoin
            // is not blocked.
            running = _latest?.Learning;
        }

        if (running is null || running.IsCompleted)
            return false;

        try
        {
            await running.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Logger.Info(
                $"[RefLearn] the learn run waited for ended with {ex.GetType().Name}: {ex.Message}; " +
                "what follows reads the standard as it is stored.");
        }

        return true;
    }

    /// <summary>
    /// A prior failure is logged and swallowed so that it never stops the run queued after it.
    /// </summary>
    private static async Task SettledAsync(Task? prior)
    {
        if (prior is null || prior.IsCompleted)
            return;

        try
        {
            await prior.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Info("[RefLearn] the learn run before this one ended with " + ex.GetType().Name + ".");
        }
    }
}
