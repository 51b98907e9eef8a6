using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// How an assembly batch starts: it draws its queue, answers instead when there is nothing to draw, or first asks
/// before it would replace drawings VELLAFEN already made.
/// </summary>
internal sealed class BatchStart(IDrawingSubsystem subsystem, ReplicaSources sources, IReplicaPane pane)
{
    /// <summary>
    /// Decides for the batch of the model. The question is asked only when the turn leaves existing drawings open:
    /// "keep existing" draws the missing ones and the turn's replace answer draws them all.
    /// </summary>
    public async Task<BatchStarting> OfAsync(string model, BatchToDraw batch, AssemblyBatchSelection scope,
        StoredDrawingTurn stored, bool keepExisting, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(stored);
        if (batch.Queue.Count == 0)
            return new BatchStarting.Answered(new BatchAnswer([BatchBlock.Of(BatchSaid.NothingToDraw)]));
        if (keepExisting || stored.WhenItsDrawingExists == WhenVellafensDrawingExists.Replace)
            return new BatchStarting.Draws(batch);
        var overwrites = await BatchOverwrites.OfAsync(subsystem, batch.Queue, stored.Consent, sources, ct).ConfigureAwait(false);
        return overwrites.Existing.Count > 0 ? new BatchStarting.Asks(overwrites) : new BatchStarting.Draws(batch);
    }
}
