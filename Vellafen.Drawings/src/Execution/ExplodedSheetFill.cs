using SolidWorks.Interop.sldworks;
using UnitConvert = Vellafen.FeatureEngine.Base.UnitConvert;
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;
namespace Vellafen.Drawings.Execution;

/// <summary>
///     Settle the one view that fills the sheet: choose its scale, give it its room, seat it.
/// </summary>
internal static class ExplodedSheetFill
{
    private const string CentredOn = "centred on";

    /// <summary>
    ///     Whether this plan is the open-sheet shape: one pictorial the rule created to fill
    ///     the sheet, and nothing else.
    /// </summary>
    public static bool Applies(IReadOnlyList<ViewExecutionPlanner.Step> executedSteps)
    {
        // Anything beyond a single executed step, even a second view the rule did not create,
        // leaves the sheet to the ordinary layout.
        return executedSteps.Count == 1 && executedSteps[0].Spec.FillsTheSheet;
    }

    /// <summary>
    ///     Set its scale, give it its room, seat it. Returns the scale the sheet finally
    ///     carries.
    /// </summary>
    public static double Apply(
        SheetExecutionContext ctx,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        IReadOnlyList<ViewExecutionPlanner.Step> executedSteps,
        double sheetScale,
        IReadOnlyList<double[]>? keepOuts,
        double[] drawableArea,
        List<string> warnings)
    {
        var spec = executedSteps[0].Spec;
        var label = spec.Id ?? spec.Kind;
        // With no planned id or no bound view there is nothing to measure, so no warning is
        // written and the incoming scale stands.
        if (spec.Id is null || !viewsByPlannedId.TryGetValue(spec.Id, out var view))
        {
            // Keeping the scale is the only honest answer if the binding got lost.
            return sheetScale;
        }

        ctx.Step(new PipelineStep.FittingExplodedView());
        if (!RectGeometry.TryReadViewOutline(view, out var outline, out var fault))
        {
            warnings.Add(
                $"exploded sheet: {label}: its outline is unreadable ({fault}), so it keeps " +
                $"{ViewFitRepair.FormatScale(sheetScale)} and the planned position");
            return sheetScale;
        }

        // A view whose own scale cannot be read is measured as if it drew at the sheet scale.
        var drawn = DrawingViewStage.DrawnScale(view, label, warnings);
        var viewScale = drawn ?? sheetScale;
        // Dividing by a zero scale or extent below would give an infinite or zero unit size, so an
        // empty reading stops here.
        if (viewScale <= 0 || RectGeometry.Width(outline) <= 0 || RectGeometry.Height(outline) <= 0)
        {
            warnings.Add(
                $"exploded sheet: {label}: SolidWorks reports an empty outline at " +
                $"{ViewFitRepair.FormatScale(viewScale)}, so the pictorial keeps the planned scale and position");
            return sheetScale;
        }

        // Missing keep-outs mean the whole drawable area is one free opening.
        var openings = FreeBand.Openings(drawableArea, keepOuts ?? Array.Empty<double[]>());

        // The unit at 1:1 and the room its balloon ring asks for on either side.
        var unit = new
        {
            Width = RectGeometry.Width(outline) / viewScale,
            Height = RectGeometry.Height(outline) / viewScale,
            Hold = 2 * BalloonRing.FirstRingReachMetres
        };
        var rung = sheetScale;
        string? caveat = null;
        FreeBand free;
        // A requested scale is the maker's word, not the free-space policy's: the view
        // keeps it and is only given the free area that holds it best.
        if (ctx.Plan.Meta.RequestedScale is null)
        {
            var placement = ExplodedSheetFit.Choose(unit.Width, unit.Height, openings, unit.Hold,
                ctx.ScaleLadder, ctx.SheetPlan.MaximumScale ?? viewScale, ctx.SheetPlan.MinimumScale);
            free = placement.Free;
            rung = Rescale(ctx, view, sheetScale, viewScale, placement.Choice.Scale, label, warnings);
            caveat = placement.Choice.Caveat;
        }
        else
        {
            // With a requested scale the outline is already at paper size, so the drawn outline,
            // not the 1:1 unit, is compared against each opening.
            free = ExplodedSheetFit.Holding(RectGeometry.Width(outline), RectGeometry.Height(outline), openings,
                unit.Hold);
        }

        // In the corner the plan names for the pictorial; the centre is the fallback when
        // no corner could be honoured.
        var landed = Seat(view, free, DefaultViewArrangement.PictorialCornerOf(ctx.Plan),
            label, warnings, out var where, out var fault2);
        // Each landing adds its own clause to one warning, so the maker always gets a single line
        // about this view.
        var standing = landed switch
        {
            Landing.Seated => $" and stands {where} the {Mm(free.Width)} × {Mm(free.Height)} free area",
            Landing.Overflows => $", is {where} the {Mm(free.Width)} × {Mm(free.Height)} free area but still " +
                                 "reaches past it — the placement pass takes it from here",
            _ => " and could not be placed (" + fault2 + "), so it stays where the plan put it"
        };
        warnings.Add(
            $"exploded sheet: {label} spans {Mm(unit.Width)} × {Mm(unit.Height)} at 1:1" + standing +
            $" at {ViewFitRepair.FormatScale(rung)}" +
            (ctx.Plan.Meta.RequestedScale is not null
                ? ", the scale you asked for"
                : ", with " + Mm(BalloonRing.FirstRingReachMetres) + " held on every side for its balloons") +
            (caveat is null ? "" : "; " + caveat));
        // The returned value is what the sheet and title block should report, which may differ
        // from the view's own scale.
        return rung;
    }

    /// <summary>
    ///     Bring the pictorial, and where the sheet scale is already settled the sheet too,
    ///     to the target scale.
    /// </summary>
    /// <returns>The scale the sheet carries afterwards.</returns>
    private static double Rescale(
        SheetExecutionContext ctx,
        IView view,
        double sheetScale,
        double drawnAt,
        double target,
        string label,
        List<string> warnings)
    {
        // Before the sheet scale is applied only the view is rescaled; a refused scale returns the
        // scale the view was drawn at.
        if (!ctx.SheetScaleApplied)
        {
            if (!DrawingViewStage.ApplyScale(view, target, label, warnings))
            {
                return drawnAt;
            }

            return target;
        }

        // When SolidWorks refuses the sheet scale, the pictorial carries the target on its
        // own and the title block states the sheet's scale.
        var settled = ViewFitRepair.ScaleMatches(sheetScale, target) ||
                      DrawingSheetSetup.ApplySheetScale(ctx.Drawing, target, warnings);
        if (!settled)
        {
            // The result of this view-only write is not checked; the sheet's kept scale is
            // returned either way.
            DrawingViewStage.ApplyScale(view, target, label, warnings);
            warnings.Add(
                $"exploded sheet: the sheet kept {ViewFitRepair.FormatScale(sheetScale)}, so {label} " +
                $"carries {ViewFitRepair.FormatScale(target)} on its own and the title block states " +
                "the sheet's scale");
            // The title block keeps stating the unchanged sheet scale, so that is what is
            // returned.
            return sheetScale;
        }

        // A view that did not follow the new sheet scale is set to it explicitly.
        var adopted = DrawingViewStage.DrawnScale(view, label, warnings);
        // Views that follow the sheet scale need nothing more; one that keeps its own scale, or
        // cannot be read, is set directly.
        if (adopted is null || !ViewFitRepair.ScaleMatches(adopted.Value, target))
        {
            DrawingViewStage.ApplyScale(view, target, label, warnings);
        }

        return target;
    }

    /// <summary>
    ///     Set the pictorial in the free area: in the corner the plan names for it, or on the
    ///     area's centre.
    /// </summary>
    /// <remarks>
    ///     The seated outline is then tested against the free area; a result outside it
    ///     leaves the placement pass in charge.
    /// </remarks>
    private static Landing Seat(
        IView view,
        FreeBand free,
        SheetCorner? corner,
        string label,
        List<string> warnings,
        out string where,
        out string fault)
    {
        where = CentredOn;
        // Both the outline and the view origin are needed, since the move is applied to the origin
        // by the offset between centres.
        if (!RectGeometry.TryReadViewOutline(view, out var outline, out fault) ||
            !ViewPositionWriter.TryRead(view, out var origin, out fault))
        {
            return Landing.Unplaced;
        }

        var (target, how) = TargetOf(free, outline, corner);
        where = how;
        var dx = RectGeometry.CentreX(target) - RectGeometry.CentreX(outline);
        var dy = RectGeometry.CentreY(target) - RectGeometry.CentreY(outline);
        // Offsets of half a millimetre or less leave the view where it is rather than issuing a
        // write.
        if (Math.Abs(dx) > 0.0005 || Math.Abs(dy) > 0.0005)
        {
            var moved = ViewPositionWriter.Place(view, origin[0] + dx, origin[1] + dy,
                label, "standing " + where + " the free area", warnings);
            if (!moved)
            {
                fault = "the move did not land";
                return Landing.Unplaced;
            }
        }

        // The outline is read again after the move so the containment test sees where the view
        // actually ended up.
        if (!RectGeometry.TryReadViewOutline(view, out var seated, out fault))
        {
            return Landing.Unplaced;
        }

        // This only catches a pictorial larger than the band — the placement pass, which
        // seats views against obstacles, is the next step rather than something to
        // second-guess here.
        return RectGeometry.Contains(free.Rect, seated) ? Landing.Seated : Landing.Overflows;
    }

    /// <summary>The pictorial's outline at its corner, or at the free area's centre.</summary>
    private static (double[] Outline, string How) TargetOf(FreeBand free, double[] outline, SheetCorner? corner)
    {
        var width = RectGeometry.Width(outline);
        var height = RectGeometry.Height(outline);
        // The corner box keeps the ring reach from the band's edges, and is used only if it then
        // lies wholly inside the band.
        if (corner is { } diagonal)
        {
            var outlineAtCorner = diagonal.Box(free.Rect, width, height, BalloonRing.FirstRingReachMetres);
            if (RectGeometry.Contains(free.Rect, outlineAtCorner))
            {
                return (outlineAtCorner, "in the " + diagonal.Named + " corner of");
            }
        }

        // Centring can still overflow a band smaller than the outline; the containment check
        // afterwards reports that.
        return ([
            free.CentreX - width / 2, free.CentreY - height / 2,
            free.CentreX + width / 2, free.CentreY + height / 2
        ], CentredOn);
    }

    /// <summary>What the maker reads on the sheet: paper millimetres, to the nearest tenth.</summary>
    private static string Mm(double metres)
    {
        return $"{UnitConvert.MetersToMm(metres):0.#} mm";
    }

    /// <summary>How the pictorial landed: seated in the free area, overflowing it, or not placed.</summary>
    private enum Landing { Seated, Overflows, Unplaced }
}
