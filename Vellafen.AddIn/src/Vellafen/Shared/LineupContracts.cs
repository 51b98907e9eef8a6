/*
 * Names the three kinds of lineup source and the contract each source meets to load a snapshot
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.Shared;

public enum LineupSource
{
    Compiled,
    Bootstrap,
    Stored,
}

public interface ILineupSource
{
    LineupSource Kind { get; }

    Task<LineupSnapshot> LoadAsync(CancellationToken ct);
}
