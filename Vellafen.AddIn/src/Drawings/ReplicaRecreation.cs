using System.IO;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Recreating what was drawn before, behind the drawing the reader has open.
/// </summary>
/// <remarks>The core has already judged whether to recreate; this judges how the
/// recreation comes out.</remarks>
internal abstract record ReplicaRecreated
{
    /// <summary>
    /// The private constructor keeps the three nested records as the only outcomes, so a caller can
    /// match on them without a default case.
    /// </summary>
    private ReplicaRecreated()
    {
    }

    /// <summary>
    /// It stopped: a file it would replace is held open.
    /// </summary>
    public sealed record Stopped(LocalizedText Said) : ReplicaRecreated;

    /// <summary>It recreated nothing.</summary>
    public sealed record NotRecreated(string Reason) : ReplicaRecreated;

    /// <summary>It recreated the drawing and delivered it.</summary>
    public sealed record Recreated(
            ReplicaResult Result, string Drawn, IReadOnlyList<LocalizedText> Notices)
        : ReplicaRecreated;
}

/// <summary>
/// Recreating what was drawn before, and working out what came of it.
/// </summary>
internal sealed class ReplicaRecreation
{
    private readonly IDrawingReplication _replication;
    private readonly IReplicaPane _pane;
    private readonly Func<long> _nowMs;

    public ReplicaRecreation(
        IDrawingReplication replication, IReplicaPane pane, Func<long> nowMs)
    {
        _replication = replication ?? throw new ArgumentNullException(nameof(replication));
        _pane = pane ?? throw new ArgumentNullException(nameof(pane));
        _nowMs = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
    }

    /// <summary>Names the model whose stored reference is being checked.</summary>
    public static LocalizedText Checking(string modelPath) =>
        DrawingSteps.CheckingStoredReference(Path.GetFileName(modelPath));

    /// <summary>Puts each notice in the log and in the chat.</summary>
    public static void Say(IReplicaPane pane, IReadOnlyList<ReplicaNotice> notices)
    {
        foreach (var notice in notices)
        {
            Log(notice);
            pane.Log(notice.Said);
        }
    }

    /// <summary>Puts each notice in the log only.</summary>
    public static void Log(IReadOnlyList<ReplicaNotice> notices)
    {
        foreach (var notice in notices)
        {
            Log(notice);
        }
    }

    private static void Log(ReplicaNotice notice)
    {
        Logger.Info($"[DrawingReplica] {notice.Reason}");
    }

    /// <summary>Checks what was drawn before, then recreates and delivers.</summary>
    public async Task<ReplicaRecreated> RecreateAsync(
        StoredReplica replica, GeneratedSlot.Write slot, CancellationToken cancellation)
    {
        var result = Run(replica, slot.Target, cancellation);

        // A held-open file is checked before success, so a run that stopped on a locked file
        // always reports Stopped even if it also carries a path.
        if (result.HeldOpen is { } heldOpen)
        {
            return new ReplicaRecreated.Stopped(DrawingSteps.HeldOpen(heldOpen));
        }

        // An empty or missing drawing path counts as nothing recreated, even when the run says it
        // succeeded.
        if (!result.Success || result.DrawingPath is not { Length: > 0 } drawn)
        {
            return new ReplicaRecreated.NotRecreated(result.Message);
        }

        // These replies are logged to the pane here and also returned among the notices, so the
        // caller receives them without logging them again.
        var replies = GeneratedSlotReplies.ExistingDrawings(
            slot, result.PassedOver, result.Replaced, drawn);

        foreach (var line in replies)
        {
            _pane.Log(line);
        }

        // The plan and part references stay null because the drawing comes from the stored
        // replica, not from a new plan.
        await DeliverAsync(replica, result, new SessionDraft(
            drawingPath: drawn,
            modelPath: slot.Target.ModelPath,
            plan: null,
            createdViews: null)).ConfigureAwait(false);

        // The notice that the replica predates the reader comes first, followed by the slot
        // replies.
        var notices = ReplicaChat.PredatesTheReader(replica).Concat(replies).ToList();
        return new ReplicaRecreated.Recreated(result, drawn, notices);
    }

    private ReplicaResult Run(
        StoredReplica replica, DrawingWriteTarget.Generated target, CancellationToken cancellation)
    {
        _pane.Progress(DrawingSteps.DrawingFrom(replica.Reference.File));

        // The start time is taken before the run so the trace covers the whole replication,
        // including its progress reports.
        var started = _nowMs();
        var result = _replication.Run(replica, target, cancellation, _pane.Progress);

        _pane.Traced(
            $"reference={replica.Reference.File}, model={Path.GetFileName(target.ModelPath)}",
            result,
            started);

        // Only a hung host escalates; any other failure returns to the caller as a result.
        if (!result.HostHung)
        {
            return result;
        }

        // A stop reason on a hung run is shown to the user before the exception, because the throw
        // ends this step.
        if (result.Stop is { } stop)
        {
            Stopped(stop);
        }

        throw new SolidWorksUnansweredException(result.Message);
    }

    private void Stopped(ReplicaStop stop)
    {
        var said = ReplicaChat.Stopped(stop);
        Logger.Info($"[DrawingReplica] {said.Transcript}");
        _pane.Log(said);
    }

    private async Task DeliverAsync(
        StoredReplica replica, ReplicaResult result, SessionDraft drawn)
    {
        Logger.Info($"[DrawingReplica] recreated '{replica.Reference.File}' as " +
            $"'{drawn.DrawingPath}': {result.Message}");

        foreach (var deviation in ReplicaChat.Deviations(result))
        {
            _pane.Log(deviation);
        }

        // Delivery comes after the deviations are logged, so the chat lists them before the
        // drawing opens.
        await _pane.ShowAsync(drawn).ConfigureAwait(false);
    }
}
