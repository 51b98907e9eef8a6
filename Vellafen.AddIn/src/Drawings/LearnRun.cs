using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One standard learn run: its task, the progress it has reported, the key it learns for, and the lease of the account it learns for.
/// </summary>
internal sealed class LearnRun
{
    /// <summary>
    /// Claimed only ever goes from 0 to 1; nothing resets it.
    /// </summary>
    private int _claimed;

    internal LearnRun(
        Task<CompanyDrawingStandard> learning,
        LearnProgress progress,
        LearnRunKey key,
        AccountLease lease)
    {
        Learning = learning;
        Progress = progress;
        Key = key;
        Lease = lease;
    }

    /// <summary>The whole of the learn run.</summary>
    public Task<CompanyDrawingStandard> Learning { get; }

    /// <summary>What the run stages were last told, for a request that joined rather than started.</summary>
    public LearnProgress Progress { get; }

    /// <summary>
    /// Whether some request claimed this run, by joining it or by claiming it while it was in flight.
    /// </summary>
    public bool Claimed => Volatile.Read(ref _claimed) == 1;

    internal LearnRunKey Key { get; }

    internal AccountLease Lease { get; }

    /// <summary>
    /// Volatile keeps a claim set under the runs' lock visible to readers of Claimed that take no
    /// lock.
    /// </summary>
    internal void Claim() => Volatile.Write(ref _claimed, 1);

    /// <summary>True while this run has not yet ended and was started under this lease.</summary>
    internal bool InFlightFor(AccountLease lease) => !Learning.IsCompleted && Lease == lease;
}
