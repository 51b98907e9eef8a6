using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The loop's deterministic repairs, wired to the one gate every CAD-changing
/// call passes. A repair that does not land is left for another pass or a
/// reviewer rather than reported as done.
/// </summary>
internal sealed class SubsystemQaRepairs : IDrawingQaRepairs
{
    private readonly IDrawingSubsystem _subsystem;
    private readonly string _drawingPath;
    private readonly Vellafen.Drawings.Contracts.DrawingPlan _plan;

    public SubsystemQaRepairs(IDrawingSubsystem subsystem, string drawingPath, Vellafen.Drawings.Contracts.DrawingPlan plan)
    {
        // Only the subsystem is required; the path and the plan are passed to every edit as given.
        _subsystem = subsystem ?? throw new ArgumentNullException(nameof(subsystem));
        _drawingPath = drawingPath;
        _plan = plan;
    }

    /// <summary>
    /// Which markers the next pass should repair.
    /// </summary>
    public IReadOnlyList<ReadabilityRepair> Plan(DrawingQaPass pass, CancellationToken cancellationToken)
    {
        // The pass supplies the document, the snapshot and the markers to repair, so it cannot be
        // null.
        ArgumentNullException.ThrowIfNull(pass);
        return ReadabilityRepairs.Plan(pass.Document, pass.Snapshot, _plan, pass.ToRepair, cancellationToken);
    }

    public async Task<IReadOnlyList<RefinementEdit>> ApplyAsync(
        IReadOnlyList<ReadabilityRepair> repairs,
        DrawingLayoutSnapshot sheet,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repairs);
        var applied = new List<RefinementEdit>();
        foreach (var repair in repairs)
        {
            // Cancellation is checked between repairs, so a cancelled pass stops before the next
            // CAD edit and keeps the edits already made.
            cancellationToken.ThrowIfCancellationRequested();
            var result = await _subsystem.ExecuteEditAsync(_drawingPath, repair.Request, _plan, cancellationToken).ConfigureAwait(false);
            // A call that succeeds without changing anything is not counted as an edit, so a no-op
            // repair is never reported as fixed.
            if (result.Success && result.Changed)
                applied.Add(new RefinementEdit(repair.Request, result, sheet));
            else
                Vellafen.AddIn.Utils.Logger.Info($"[DrawingQa] {repair.Request.Tool} for {repair.Why} did not land: {result.Message}");
        }
        // Repairs that failed or changed nothing are logged and left out, so the list holds only
        // edits that landed, in the order they were applied.
        return applied;
    }
}
