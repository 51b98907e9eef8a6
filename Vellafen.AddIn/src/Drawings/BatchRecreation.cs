using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Replica;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>How one batch member whose own drawing is the thing wanted turns out.</summary>
internal abstract record StoredDrawingTried
{
    /// <summary>
    /// The private constructor limits the variants to Made and Planned, so the switch in TryAsync
    /// covers every case.
    /// </summary>
    private StoredDrawingTried()
    {
    }

    /// <summary>The model's outcome is recorded as a batch item.</summary>
    public sealed record Made(AssemblyBatchCoordinator.ItemOutcome Item)
        : StoredDrawingTried;

    /// <summary>The drawing was not reproduced; a plan is offered instead and no item is recorded.</summary>
    public sealed record Planned(ReplicaMiss Miss)
        : StoredDrawingTried;
}

/// <summary>Recreates, for one batch member at a time, the drawing stored for that model.</summary>
internal sealed class BatchRecreation
{
    private readonly ReplicaSources _sources;
    private readonly IReplicaPane _pane;
    private readonly Func<long> _nowMs;
    private readonly IReadOnlyList<LocalizedText> _recreatedNotices;

    public BatchRecreation(
        ReplicaSources sources,
        StoredDrawingTurn turn,
        IReplicaPane pane,
        Func<long> nowMs,
        bool instructed
    )
    {
        _sources = sources ?? throw new ArgumentNullException(nameof(sources));
        Turn = turn ?? throw new ArgumentNullException(nameof(turn));
        _pane = pane ?? throw new ArgumentNullException(nameof(pane));
        _nowMs = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
        // Built once here because the notice depends only on whether the batch was instructed, not
        // on the model.
        _recreatedNotices = instructed
            ? [ReplicaChat.IgnoresInstructions()]
            : [];
    }

    /// <summary>The turn the batch's drawings are chosen and drawn in.</summary>
    public StoredDrawingTurn Turn { get; }

    public Task<IReadOnlyCollection<string>> LearnedFingerprintsAsync(string modelPath,
        CancellationToken cancellation) =>
        _sources.LearnedFingerprintsAsync(modelPath, cancellation);

    /// <summary>One model holding a stored drawing, asked of its own drawing specifically.</summary>
    public async Task<StoredDrawingTried> TryAsync(
        string modelPath,
        CancellationToken cancellation
    )
    {
        var replication = await _sources.ReplicationForAsync(modelPath, cancellation)
            .ConfigureAwait(false);
        var choice = await StoredDrawingOfTheModel.ChooseAsync(
            replication,
            modelPath,
            Turn,
            _pane,
            cancellation
        ).ConfigureAwait(false);
        var drawn = await StoredDrawingOfTheModel.DrawnAsync(
                replication, choice, Turn, _pane, _nowMs, cancellation
            ).ConfigureAwait(false);
        // Only Planned leaves the batch without an item; every other outcome records exactly one
        // item for the model.
        switch (drawn)
        {
            case StoredDrawingDrawn.Planned created:
                return new StoredDrawingTried.Planned(created.Miss);
            case StoredDrawingDrawn.Stopped stopped:
                // A stopped drawing still counts as a batch item, recorded as not made with what
                // was said and no result text.
                return Made(
                    AssemblyBatchCoordinator.ItemOutcome.NotMade(modelPath,
                        stopped.Said, why: null));
            case StoredDrawingDrawn.Unwritten unwritten:
                return Made(
                    AssemblyBatchCoordinator.ItemOutcome.Unwritten(
                        modelPath, unwritten.Slot));
            case StoredDrawingDrawn.Recreated recreated:
                // A recreation reproduces the stored drawing as it was, so any instructions given
                // for the batch are marked as ignored.
                return Made(new AssemblyBatchCoordinator.ItemOutcome(
                    modelPath, Success: true, recreated.Answer)
                { Notices = _recreatedNotices,
                  ReleaseReady =
                      Vellafen.Drawings.Replica.ReplicaSummary.IsExact(recreated.Made.Result) });
            // A new outcome kind must be mapped here; otherwise the batch fails loudly rather than
            // silently dropping the model.
            default:
                throw new InvalidOperationException(
                    $"{drawn.GetType().Name} is not a stored-drawing outcome a batch knows");
        }
    }

    private static StoredDrawingTried Made(
        AssemblyBatchCoordinator.ItemOutcome item
    ) =>
        new StoredDrawingTried.Made(item);
}
