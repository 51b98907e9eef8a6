using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One pass of the batch: the kept-drawing guard, the stored-drawing try, and the planned path behind
/// both — the three arcs a batch item is taken along. <see cref="PlanNotice"/> belongs to this pass.
/// </summary>
internal sealed class DraftingBatch
{
    /// <summary>
    /// Joins the blocking issues' messages into the single line of a not-executable outcome.
    /// </summary>
    private const string BlockerSeparator = "; ";

    private readonly IDrawingSubsystem _subsystem;
    private readonly BatchRecreation _stored;
    private readonly Func<BatchItem, CancellationToken, Task<DrawingPlanResult>> _plan;
    private readonly Func<GeneratedSlot.Write, DrawingPlan, AssemblySaveAnswer, CancellationToken, Task<DrawingExecution>> _execute;

    /// <param name="plan">Plans one batch item.</param>
    /// <param name="execute">Generates and executes a plan into the slot it was given.</param>
    public DraftingBatch(
        IDrawingSubsystem subsystem,
        BatchRecreation stored,
        Func<BatchItem, CancellationToken, Task<DrawingPlanResult>> plan,
        Func<GeneratedSlot.Write, DrawingPlan, AssemblySaveAnswer, CancellationToken, Task<DrawingExecution>> execute)
    {
        _subsystem = subsystem ?? throw new ArgumentNullException(nameof(subsystem));
        _stored = stored ?? throw new ArgumentNullException(nameof(stored));
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    /// <summary>
    /// The notice the first drawn plan of this pass leads with, if any.
    /// </summary>
    public string? PlanNotice { get; private set; }

    /// <param name="item">A part or assembly of the batch.</param>
    public async Task<BatchDraw> DrawAsync(BatchItem item, CancellationToken cancellation)
    {
        var modelPath = item.Path;
        // A protected model is reported as not made before any slot lookup, stored-drawing try or
        // planning.
        if (DrawingProtectedPathHold.ForTheDrawingOf(modelPath) is { } boundary)
        {
            return Done(item, AssemblyBatchCoordinator.ItemOutcome.NotMade(modelPath, boundary.Said, boundary.Prose));
        }

        // A drawing the plugin left, and that is still its own, is kept rather than drawn again.
        if (await ItsSlotAsync(item, cancellation).ConfigureAwait(false) is GeneratedSlot.Kept kept)
        {
            return Done(item, AssemblyBatchCoordinator.ItemOutcome.Kept(modelPath, kept));
        }

        // Kept drawings were already checked above, so a configured item still keeps one before it
        // is planned.
        if (item.Configuration is not null)
        {
            // The caller asked for this configuration; we hold no replica we could apply it with,
            // and planning it without the caller's configuration would draft a model that differs.
            return await PlannedAsync(item, miss: null, cancellation).ConfigureAwait(false);
        }

        // Only unconfigured items reach the stored-drawing try; a miss carries on into planning
        // with the miss reported.
        var tried = await _stored.TryAsync(modelPath, cancellation).ConfigureAwait(false);
        switch (tried)
        {
            case StoredDrawingTried.Made made:
                return Done(item, made.Item);
            case StoredDrawingTried.Planned planned:
                return await PlannedAsync(item, planned.Miss, cancellation).ConfigureAwait(false);
            default:
                // Guards a StoredDrawingTried case added later but not handled here.
                throw new InvalidOperationException(
                    $"{tried.GetType().Name} is neither made nor planned");
        }
    }

    /// <summary>
    /// Every outcome records the configuration it was drawn in, null when the model's own was used.
    /// </summary>
    private static BatchDraw.Done Done(BatchItem item, AssemblyBatchCoordinator.ItemOutcome outcome) =>
        new(outcome with { Drawn = item.Configuration });

    private async Task<BatchDraw> PlannedAsync(BatchItem item, ReplicaMiss? miss, CancellationToken cancellation)
    {
        var planned = await _plan(item, cancellation).ConfigureAwait(false);
        // A plan that needs the user's input stops the item with a question rather than an
        // outcome.
        if (planned is {
            Outcome: "needs_input",
            Ask: DrawingStandardAsk ask,
        })
        {
            return new BatchDraw.Asks(ask);
        }

        return Done(item, await DrawPlannedAsync(item, planned, miss, cancellation).ConfigureAwait(false));
    }

    private async Task<AssemblyBatchCoordinator.ItemOutcome> DrawPlannedAsync(BatchItem item, DrawingPlanResult planned, ReplicaMiss? miss, CancellationToken cancellation)
    {
        var modelPath = item.Path;

        // A failed plan, or one without a plan, is reported as not made before any slot is opened.
        if (planned is not { Success: true, Plan: { } plan })
        {
            // A model with no geometry gets its own label rather than the general not-planned one.
            var outcome = planned is { Outcome: "shows_no_geometry" }
                ? BatchSaid.ShowsNoGeometry
                : BatchSaid.NotPlanned;
            return AssemblyBatchCoordinator.ItemOutcome.NotMade(
                modelPath,
                outcome,
                planned.Message ?? "no drawing plan produced");
        }

        // An unexecutable plan is not made, even though the planning itself succeeded.
        if (planned.ValidationReport is { IsExecutable: false } notReady)
        {
            return AssemblyBatchCoordinator.ItemOutcome.NotMade(
                modelPath,
                BatchSaid.NotExecutable,
                "plan not executable: " + string.Join(BlockerSeparator, notReady.BlockingIssues.Select(issue => issue.Message)));
        }

        // Only the first drawn plan's notice is kept; later ones are ignored for the pass.
        PlanNotice ??= planned.LeadingNotice;

        // This slot is keyed on the plan's reference fingerprints, not the learned ones used by
        // the kept-drawing guard.
        var slot = SlotFor(item, plan.Meta?.SourceReferenceFingerprints);
        return slot is GeneratedSlot.Write write
            ? Made(modelPath, await _execute(write, plan, AssemblySaveAnswer.NotAsked, cancellation).ConfigureAwait(false), planned, miss)
            : AssemblyBatchCoordinator.ItemOutcome.Unwritten(modelPath, slot);
    }

    /// <summary>Whether the drawing the plugin left for this part is still its own.</summary>
    public async Task<bool> KeepsAsync(BatchItem item, CancellationToken cancellation) =>
        await ItsSlotAsync(item, cancellation).ConfigureAwait(false) is GeneratedSlot.Kept;

    /// <summary>
    /// Uses the fingerprints learned from stored drawings to tell whether the plugin's drawing is
    /// still its own.
    /// </summary>
    private async Task<GeneratedSlot> ItsSlotAsync(BatchItem item, CancellationToken cancellation)
    {
        return SlotFor(item, await _stored.LearnedFingerprintsAsync(item.Path, cancellation).ConfigureAwait(false));
    }

    /// <summary>
    /// Always asks to replace an existing plugin drawing, under the turn's consent.
    /// </summary>
    private GeneratedSlot SlotFor(BatchItem item, IReadOnlyCollection<string> learnedFingerprints) =>
        _subsystem.SlotFor(
            item.Path,
            WhenVellafensDrawingExists.Replace,
            _stored.Turn.Consent,
            learnedFingerprints,
            item.Configuration);

    /// <summary>
    /// What <see cref="DrawingExecution"/> said, as the batch item it is.
    /// </summary>
    private AssemblyBatchCoordinator.ItemOutcome Made(string modelPath, DrawingExecution made, DrawingPlanResult planned, ReplicaMiss? miss)
    {
        // Case order matters: a saved but incomplete drawing with no stop is matched before the
        // success case.
        switch (made)
        {
            // Requires a usable file name, otherwise the item falls to a later case.
            case { Complete: false, Stop: null, DrawingPath: { } drawingPath } when FileNameOf(drawingPath) is { } file:
                return Incomplete(modelPath, file, made, planned, miss);

            case { Success: true }:

                return Drawn(
                    modelPath,
                    BatchSaid.Drawn(FileNameOf(made.DrawingPath)),
                    made,
                    planned,
                    miss);

            default:

                // Without a stop reason the item gets the general not-drawn label.
                return AssemblyBatchCoordinator.ItemOutcome.NotMade(modelPath, made.Stop ?? BatchSaid.NotDrawn, made.Markdown);
        }
    }

    /// <summary>
    /// A drawing that was saved but not drawn whole. Reported as drawn, with a line of its own,
    /// rather than as not made.
    /// </summary>
    private AssemblyBatchCoordinator.ItemOutcome Incomplete(string modelPath, string file, DrawingExecution made, DrawingPlanResult planned, ReplicaMiss? miss)
    {
        // Logged with the execution's text, because the outcome reports it as drawn.
        Logger.Warn(
            $"[Drawings] batch item '{Path.GetFileName(modelPath)}' was saved as '{file}' but not all of it was drawn: {made.Markdown}");

        return Drawn(modelPath, BatchSaid.Incomplete(file), made, planned, miss);
    }

    private AssemblyBatchCoordinator.ItemOutcome Drawn(
        string modelPath,
        LocalizedText said,
        DrawingExecution made,
        DrawingPlanResult planned,
        ReplicaMiss? miss) =>
        new(modelPath, true, said)
        {
            Notices = ItsNotices(made, planned, miss),
            ReleaseReady = made.ReleaseReady,
            Defaults = planned.Defaults,

            // The reference the drawing followed; null when no supplied standard contributed to it.
            DrawnFrom = planned.StandardUse?.ReferenceName,

            // The assembly note the drawing was saved with, if any.
            AssemblyNote = made.AssemblyNote is { } note ? AssemblyNoteSaid.Of(note) : null,
        };

    /// <summary>
    /// The could-not-recreate line comes first and is dropped when null; the check line comes last,
    /// only when a check ran.
    /// </summary>
    private IReadOnlyList<LocalizedText> ItsNotices(DrawingExecution made, DrawingPlanResult planned, ReplicaMiss? miss) =>
    [
        .. new[] { StandardUseLine.CouldNotRecreate(planned.StandardUse, _stored.Turn.Asked, miss) }.OfType<LocalizedText>(),
        .. made.Notices,
        .. made.Check is { } check ? new[] { BatchSaid.Checked(check) } : [],
    ];

    /// <summary>
    /// A blank path gives null, not an empty file name.
    /// </summary>
    private static string? FileNameOf(string? drawingPath) =>
        !string.IsNullOrWhiteSpace(drawingPath)
            ? Path.GetFileName(drawingPath)
            : null;
}
