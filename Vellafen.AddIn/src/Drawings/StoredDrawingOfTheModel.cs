/*
 * Decides how a model's normal drawing is produced and then carries out that decision, in two
 * calls. ChooseAsync looks up a stored copy, asks ReplicaPolicy whether to follow the standard,
 * selects a replica and requests a slot, and returns a StoredDrawingChoice. DrawnAsync turns that
 * choice into a StoredDrawingDrawn and recreates the drawing only for a Recreate choice. Selection
 * notices appear on the pane only when the user asked; otherwise they are only logged.
 */
using Vellafen.AddIn.Utils;
using Vellafen.Drawings;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Replica;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Whether and how a model's normal drawing is recreated from a stored copy.
/// </summary>
internal static class StoredDrawingOfTheModel
{
    /// <summary>
    /// Chooses between planning the drawing, stopping, leaving it unwritten, or
    /// recreating it from a stored copy of the model.
    /// </summary>
    public static async Task<StoredDrawingChoice> ChooseAsync(
        this IDrawingReplication replication,
        string modelPath,
        StoredDrawingTurn turn,
        IReplicaPane pane,
        CancellationToken ct)
    {
        StoredReplica? stored =
            await replication.StoredForAsync(modelPath, ct).ConfigureAwait(false);

        // The policy learns only whether a stored copy exists, not which one. The copy itself is
        // picked later by SelectAsync from the turn's attachments.
        RecreationDecision decision = ReplicaPolicy.Decide(
            turn.Request, turn.UserWords, stored is not null);

        Log(modelPath, turn, decision);

        // A Follow decision normally ends in planning. The exception is when the user asked and
        // the standard was followed only because of a missing reference. In that case selection
        // still runs, and because turn.Asked is true, its notices are shown on the pane.
        if (decision is RecreationDecision.Follow follow
            && !ExplainsTheMissingReference(turn, follow))
        {
            return StoredDrawingChoice.Planned;
        }

        pane.Progress(ReplicaRecreation.Checking(modelPath));

        ReplicaSelection selection =
            await replication.SelectAsync(turn.Attached, modelPath, ct).ConfigureAwait(false);

        // Notices are shown when the user asked, otherwise only logged.
        if (turn.Asked)
        {
            ReplicaRecreation.Say(pane, selection.Notices);
        }
        else
        {
            ReplicaRecreation.Log(selection.Notices);
        }

        // A stop from selection takes precedence over any replica the selection also returned.
        if (selection.Stop is { } stopped)
        {
            return new StoredDrawingChoice.Stop(stopped);
        }

        // With no stop and no replica, the result is planning without a recorded miss.
        if (selection.Replica is null)
        {
            return StoredDrawingChoice.Planned;
        }

        // Only a Write slot leads to recreation. Every other kind of GeneratedSlot is returned as
        // Unwritten so the caller sees which slot was refused.
        switch (replication.SlotFor(
            modelPath, turn.WhenItsDrawingExists, turn.Consent, selection.Replica.Fingerprint))
        {
            case GeneratedSlot.Write write:
                return new StoredDrawingChoice.Recreate(selection.Replica, write);

            case var unwritten:
                return new StoredDrawingChoice.Unwritten(unwritten);
        }
    }

    /// <summary>
    /// Logs which way the decision went and any quoted words the user never wrote.
    /// </summary>
    private static void Log(string modelPath, StoredDrawingTurn turn, RecreationDecision decision)
    {
        // When the policy is disabled, nothing is logged, not even the stray quotes.
        if (!ReplicaPolicy.IsEnabled())
        {
            return;
        }

        string model = Path.GetFileName(modelPath);

        // A null Request skips this line entirely. Each quote that the request cites but the
        // user's words lack is listed, separated by "; ".
        if (turn.Request?.QuotesTheUserNeverSaid(turn.UserWords) is { Count: > 0 } stray)
        {
            Logger.Info($"[DrawingReplica] '{model}': ignored words the user never wrote: "
                      + string.Join("; ", stray));
        }

        // Because + binds tighter than ?:, the "(the user asked for it)" suffix is appended only
        // to the second message, never to the follows-the-standard one.
        Logger.Info(decision is RecreationDecision.Follow follow
            ? $"[DrawingReplica] '{model}' follows the standard: {follow.Why}"
            : $"[DrawingReplica] '{model}' is its own drawing's recreation"
                + (turn.Asked ? " (the user asked for it)" : ""));
    }

    /// <summary>
    /// Whether the user asked and the standard was followed because of a
    /// missing reference, in which case a stored copy is still tried.
    /// </summary>
    private static bool ExplainsTheMissingReference(
        StoredDrawingTurn turn, RecreationDecision.Follow follow) =>
        turn.Asked && follow.Because == StandardFollowedBecause.HasMissingReference;

    /// <summary>
    /// Carries out a choice made by <see cref="ChooseAsync"/>.
    /// </summary>
    public static async Task<StoredDrawingDrawn> DrawnAsync(
        this IDrawingReplication replication,
        StoredDrawingChoice choice,
        StoredDrawingTurn turn,
        IReplicaPane pane,
        Func<long> nowMs,
        CancellationToken ct)
    {
        switch (choice)
        {
            // Plan maps to the shared NothingStored instance, which is a Planned with a null miss.
            case StoredDrawingChoice.Plan:
                return StoredDrawingDrawn.NothingStored;

            case StoredDrawingChoice.Stop stop:
                return new StoredDrawingDrawn.Stopped(stop.Said);

            case StoredDrawingChoice.Unwritten unwritten:
                return new StoredDrawingDrawn.Unwritten(unwritten.Slot);

            case StoredDrawingChoice.Recreate recreate:
                return await RecreatedAsync(
                    replication, recreate, turn, pane, nowMs, ct).ConfigureAwait(false);

            default:
                throw new InvalidOperationException(
                    $"{choice.GetType().Name} is not a stored-drawing choice");
        }
    }

    private static async Task<StoredDrawingDrawn> RecreatedAsync(
        IDrawingReplication replication,
        StoredDrawingChoice.Recreate recreate,
        StoredDrawingTurn turn,
        IReplicaPane pane,
        Func<long> nowMs,
        CancellationToken ct)
    {
        StoredReplica replica = recreate.Replica;

        // A fresh ReplicaRecreation is built on each call and receives the caller's millisecond
        // clock.
        ReplicaRecreated made = await new ReplicaRecreation(replication, pane, nowMs)
            .RecreateAsync(replica, recreate.Slot, ct)
            .ConfigureAwait(false);

        // NotRecreated does not fail the turn. It is recorded as a miss against the slot's target
        // model path and falls back to planning, while a stop during recreation becomes Stopped.
        return made switch
        {
            ReplicaRecreated.Recreated r => new StoredDrawingDrawn.Recreated(
                r, ReplicaChat.Answer(r.Result, replica.Reference.File, r.Notices, turn.Asked)),

            ReplicaRecreated.Stopped s => new StoredDrawingDrawn.Stopped(s.Said),

            ReplicaRecreated.NotRecreated notRecreated =>
                new StoredDrawingDrawn.Planned(ReplicaMiss.FellBackToPlanning(
                    replica, recreate.Slot.Target.ModelPath, notRecreated)),

            _ => throw new InvalidOperationException($"{made.GetType().Name} is not a recreation"),
        };
    }
}
