using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Withdraws a view the run drew for a flat-pattern step when that view shows the part's folded solid rather than its
/// blank, so the drawing carries no view named as a flat pattern with nothing flat about it. Each withdrawal is
/// recorded on the sheet's outcome and caveats.
/// </summary>
internal static class FlatPatternHold
{
    public static void Apply(SheetExecutionContext ctx,
        Dictionary<string, IView> viewsByPlannedId, List<ViewExecutionPlanner.Step> executedSteps, SheetOutcome outcome)
    {
        var held = executedSteps
            .Where(step => ViewCreationIntents.IsFlatPattern(step.Spec.CreationIntent))
            .ToList();
        if (held.Count == 0)
            return;

        // The part's flat pattern is read once and checked against every flat-pattern view.
        var blank = PartFlatPattern.Of(ctx.SwApp, ctx.ModelPath);
        foreach (var step in held)
        {
            var plannedId = step.Spec.Id;
            // A step with no planned id, or whose view was never drawn, has nothing to withdraw.
            if (plannedId is null || !viewsByPlannedId.TryGetValue(plannedId, out var view))
                continue;
            // A null role means the view is not shown to be folded, and it is kept.
            if (FlatPatternViewCreator.ShowsTheFoldedPart(ctx.Drawing, view, blank) is not { } role)
                continue;

            var viewId = DrawingViewNames.OrPlaceholder(view);
            // If the removal fails, the view, the step and the outcome are all left unchanged.
            if (!DrawingViewRemoval.Remove(ctx.DrawingModelDoc, view, outcome.Warnings))
                continue;

            viewsByPlannedId.Remove(plannedId);
            // Removing from executedSteps is safe inside this loop because the loop walks the
            // separate held list.
            executedSteps.Remove(step);
            outcome.Withdrawn(step.Spec, step.SkipIsRequired, plannedId, viewId,
                FlatPatternViewCreator.FoldedFlat(role));

            outcome.Caveats = outcome.Caveats.FlatShowedTheFoldedPart();
        }
    }
}
