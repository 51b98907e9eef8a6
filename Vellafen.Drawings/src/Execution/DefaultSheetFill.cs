using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Raising a default sheet's projected views up the standard scale ladder.
///
/// <para>
/// Once placed, a default sheet's views may leave room for a larger standard
/// scale. This finds the largest ladder rung, up to the sheet plan's maximum
/// scale, at which the arrangement still places, redraws the views there and
/// keeps the raise only when the drawn views stand clear of one another, of
/// the keep-outs and of the drawable area's edge.
/// </para>
///
/// <para>
/// The raise is decided per view set rather than for the sheet as a whole:
/// either every view at the sheet's scale grows, or only those among them that
/// carry an annotation lane; the others keep the sheet's scale, labelled.
/// </para>
/// </summary>
internal static class DefaultSheetFill
{
    /// <summary>Tolerance when comparing a ladder rung with the sheet's scale and the ceiling.</summary>
    private const double RungSlack = 1e-9;

    /// <summary>
    /// If the views sit at the sheet's scale but hold a larger standard scale,
    /// draw them there and return that scale; otherwise return
    /// <paramref name="sheetScale"/>.
    /// </summary>
    /// <remarks>
    /// The drawing's sheet scale is raised first (when a sheet scale was
    /// applied), then the views, and the placement is frozen again
    /// (<see cref="DrawingPlacementStage.FreezeBasePlacement"/>) at the raised
    /// scale. When the raise does not stand, the held scale is redrawn.
    /// </remarks>
    public static double Apply(
        SheetExecutionContext ctx,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<ViewExecutionPlanner.Step> executedSteps,
        double sheetScale,
        double annotationReserveMetres,
        IReadOnlyList<double[]> keepOuts,
        double[] drawableArea,
        List<string> warnings)
    {
        // A scale the plan requested is kept; otherwise the sheet plan's
        // maximum scale is the ceiling no raise goes past.
        if (DefaultViewArrangement.Of(ctx.Plan) is not DefaultViewArrangement arrangement
            || ctx.Plan.Meta.RequestedScale is not null
            || ctx.SheetPlan.MaximumScale is not double ceiling)
        {
            return sheetScale;
        }
        // Measured without a ceiling or extra keep-outs, at the boxes the views drew at the
        // sheet's scale; the candidate raises below scale these boxes rather than redrawing.
        var measured = DrawingPlacementStage.BuildArrangedViews(viewsByPlannedId, executedSteps, null, annotationReserveMetres, null);
        // Only views already at the sheet's scale take part; a view drawn at its own scale keeps
        // it through every raise and redraw.
        var onTheSheetScale = OnTheSheetScale(viewsByPlannedId, sheetScale, warnings);
        var firstAngle = DrawingProjections.IsFirstAngle(ctx.Plan.Meta.Projection);

        // The comfortable gap between views for this sheet size.
        var gapMetres = DrawingLayoutConstants.ComfortViewGapFor(ctx.SheetWidthMetres, ctx.SheetHeightMetres);

        // Only rungs above the sheet's scale are considered; the largest one
        // the measured views still arrange at wins.
        var raise = LargestScaleTheViewsHold(measured, onTheSheetScale.ToReadOnlySet(), sheetScale,
            ctx.ScaleLadder, ceiling, firstAngle, drawableArea, keepOuts, gapMetres, arrangement);
        // Null when no rung above the sheet's scale and at or below the ceiling arranges,
        // including when the ladder has no such rung at all.
        if (raise is null)
        {
            return sheetScale;
        }

        // A rung is kept only when the redrawn drawing stands: no view overlaps
        // another, none reaches a keep-out and every view stays on the drawable
        // area. A raise that would leave overlaps keeps the held scale.
        if (Redrawn(ctx, viewsByPlannedId, executedSteps, onTheSheetScale.ToReadOnlySet(), raise, sheetScale,
            annotationReserveMetres, keepOuts, drawableArea, warnings))
        {
            // The warning names the views left at the sheet's scale, so the labelled exceptions
            // are reported whenever the raise stands.
            warnings.Add(RaisedLine(ctx, sheetScale, raise, onTheSheetScale.ToReadOnlySet()));
            return raise.Scale;
        }

        // The raise did not stand; redraw the views at the held scale.
        Redrawn(ctx, viewsByPlannedId, executedSteps, onTheSheetScale.ToReadOnlySet(),
            new Raise(sheetScale, onTheSheetScale.ToReadOnlySet()), sheetScale,
            annotationReserveMetres, keepOuts, drawableArea, warnings);
        // By here the drawing has been redrawn at the held scale whether or not that redraw itself
        // stands clear; its result is not checked.
        warnings.Add(
            $"placement: the views measured at {ViewFitRepair.FormatScale(sheetScale)} looked to fit at " +
            $"{ViewFitRepair.FormatScale(raise.Scale)}, but drawn there they did not stand clear, so the " +
            $"sheet keeps {ViewFitRepair.FormatScale(sheetScale)}");
        return sheetScale;
    }

    /// <summary>
    /// The largest standard scale above the sheet's, up to <paramref name="ceiling"/>,
    /// at which the arrangement still places — and the set of views grown at it.
    /// </summary>
    /// <remarks>
    /// Rungs are tried from the top down; at each rung every view at the sheet's
    /// scale is grown first, then only those of them that carry an annotation
    /// lane. The first combination the arrangement places wins. Fit is not
    /// monotone in the rung, so every rung is tried rather than stopping at the
    /// first that fails.
    /// </remarks>
    internal static Raise? LargestScaleTheViewsHold(
        IReadOnlyList<DrawingPlacementStage.ArrangedView> measured,
        IReadOnlySet<string> onTheSheetScale,
        double sheetScale,
        IReadOnlyList<double> ladder,
        double ceiling,
        bool firstAngle,
        double[]? drawableArea,
        IReadOnlyList<double[]> keepOuts,
        double gapMetres,
        DefaultViewArrangement arrangement)
    {
        // The views at the sheet's scale that carry an annotation lane: the
        // second candidate set grows only these.
        var heldByPromise = measured
            .Where(view => onTheSheetScale.Contains(view.Id)
                && DrawingLayoutConstants.CarriesAnnotationLane(view.Kind))
            .Select(view => view.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Order matters: the full set is tried before the lane-carrying subset at the same rung,
        // so growing every view wins when both place.
        IReadOnlySet<string>[] growths = [onTheSheetScale, heldByPromise.ToReadOnlySet()];
        // The slack keeps a rung equal to the sheet's scale out and a rung equal to the ceiling in
        // despite floating-point noise; with a ladder of 1, 2 and 5, a sheet at 1 and a ceiling of
        // 2, only 2 is tried.
        return ladder
            .Where(rung => rung > sheetScale + RungSlack && rung <= ceiling + RungSlack)
            .OrderByDescending(rung => rung)
            .SelectMany(rung => growths.Where(grown => grown.Count > 0).Select(grown => new Raise(rung, grown)))
            .FirstOrDefault(raise => DrawingPlacementStage.Arrange(
                Grown(measured, raise.Grown, raise.Scale / sheetScale), firstAngle,
                drawableArea, keepOuts, gapMetres, arrangement) is not null);
    }

    /// <summary>The warning that reports the raise: the new scale and the views that kept the sheet's scale.</summary>
    private static string RaisedLine(
        SheetExecutionContext ctx, double sheetScale, Raise raise, IReadOnlySet<string> onTheSheetScale)
    {
        // Views on the sheet's scale that the chosen raise did not grow; empty when the full set
        // won.
        var heldViews = onTheSheetScale.Where(id => !raise.Grown.Contains(id)).ToList();
        return $"placement: the views measured at {ViewFitRepair.FormatScale(sheetScale)} left room on the " +
            $"{ctx.SheetPlan.Size} sheet, so it is drawn at {ViewFitRepair.FormatScale(raise.Scale)}, the " +
            "largest " + "standard scale at which they and their dimension lanes still stand clear of " +
            "each other and the title block" +
            (heldViews.Count == 0
                ? ""
                : $"; {string.Join(", ", heldViews)} keeps {ViewFitRepair.FormatScale(sheetScale)}, its scale " +
                  "labelled, because drawn at the sheet's scale it would not fit its corner");
    }

    /// <summary>
    /// <paramref name="views"/> with the views in <paramref name="grown"/> scaled up by
    /// <paramref name="factor"/>; the others keep their boxes.
    /// </summary>
    private static List<DrawingPlacementStage.ArrangedView> Grown(
        IReadOnlyList<DrawingPlacementStage.ArrangedView> views,
        IReadOnlySet<string> grown,
        double factor) =>
        views.Select(view => grown.Contains(view.Id) ? Grown(view, factor) : view).ToList();

    /// <summary>
    /// Growth is about the outline's centre, so a view's position in the measured arrangement is
    /// kept and only its size changes; the arrangement then moves boxes as needed.
    /// </summary>
    private static DrawingPlacementStage.ArrangedView Grown(DrawingPlacementStage.ArrangedView view, double factor)
    {
        var lane = view.Lane;
        // The outline is the box without its annotation lanes: it grows about
        // its own centre and the lanes are added back unchanged.
        double[] outline =
        [
            view.Box[0] + lane.Left,
            view.Box[1] + lane.Bottom,
            view.Box[2] - lane.Right,
            view.Box[3] - lane.Top,
        ];
        // With a 40 × 20 outline and a factor of 2 (sheet 1:2 raised to 1:1), the half sizes
        // become 40 and 20, so the grown outline is 80 × 40 about the same centre.
        var halfWidth = RectGeometry.Width(outline) * factor / 2;
        var halfHeight = RectGeometry.Height(outline) * factor / 2;
        var centreX = RectGeometry.CentreX(outline);
        var centreY = RectGeometry.CentreY(outline);
        return new DrawingPlacementStage.ArrangedView
        {
            Id = view.Id,
            Kind = view.Kind,
            ParentId = view.ParentId,
            SectionDirection = view.SectionDirection,
            Lane = lane,
            Fidelity = view.Fidelity,
            Locked = view.Locked,
            Box =
            [
                centreX - halfWidth - lane.Left,
                centreY - halfHeight - lane.Bottom,
                centreX + halfWidth + lane.Right,
                centreY + halfHeight + lane.Top,
            ],
        };
    }

    /// <summary>
    /// The planned ids of the views drawn at the sheet's scale — the views a
    /// raise re-scales. A view whose drawn scale cannot be read, or differs
    /// from the sheet's, is left out.
    /// </summary>
    private static HashSet<string> OnTheSheetScale(
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        double sheetScale,
        List<string> warnings) =>
        viewsByPlannedId
            .Where(entry =>
            {
                // An unreadable drawn scale leaves the view out of every raise, so it is never
                // re-scaled here.
                var drawn = DrawingViewStage.DrawnScale(entry.Value, entry.Key, warnings);
                return drawn is double scale && ViewFitRepair.ScaleMatches(scale, sheetScale);
            })
            .Select(entry => entry.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Scale the views to <paramref name="raise"/> and redraw: the grown views
    /// take the raised scale, the rest of the sheet-scale views keep
    /// <paramref name="heldScale"/>, the placement is frozen again and the
    /// drawn views are re-measured. True when nothing overlaps afterwards and
    /// no view reaches a keep-out or leaves the drawable area.
    /// </summary>
    private static bool Redrawn(
        SheetExecutionContext ctx,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<ViewExecutionPlanner.Step> executedSteps,
        IReadOnlySet<string> onTheSheetScale,
        Raise raise,
        double heldScale,
        double annotationReserveMetres,
        IReadOnlyList<double[]> keepOuts,
        double[]? drawableArea,
        List<string> warnings)
    {
        // When no sheet scale was applied the drawing's sheet scale is left alone and only the
        // views change.
        if (ctx.SheetScaleApplied)
        {
            DrawingSheetSetup.ApplySheetScale(ctx.Drawing, raise.Scale, warnings);
        }
        foreach (var plannedId in onTheSheetScale)
        {
            // A view not in the grown set is set back to the held scale, which undoes an earlier
            // raise when this is the fallback redraw.
            var scale = raise.Grown.Contains(plannedId) ? raise.Scale : heldScale;
            var view = viewsByPlannedId[plannedId];
            var drawn = DrawingViewStage.DrawnScale(view, plannedId, warnings);
            // A view already at its target scale is not re-scaled, avoiding a needless
            // regeneration of that view.
            if (drawn is not null && ViewFitRepair.ScaleMatches(drawn.Value, scale))
            {
                continue;
            }
            DrawingViewStage.ApplyScale(view, scale, plannedId, warnings);
        }
        // Frozen at the raised scale, with no scale ladder to step it back down; whether the result
        // is acceptable is decided by the fresh measurement that follows.
        DrawingPlacementStage.FreezeBasePlacement(
            ctx, viewsByPlannedId, executedSteps, raise.Scale, warnings,
            annotationReserveMetres, keepOuts, allowScaleLadder: false, lockedIds: new HashSet<string>(),
            drawableArea: drawableArea);
        return StandsClear(viewsByPlannedId, drawableArea, keepOuts);
    }

    /// <summary>
    /// Whether the drawing now STANDS: the measured boxes overlap nothing, hold
    /// every sheet keep-out clear and stay inside the drawable area. Measured
    /// fresh from the drawn views; a view whose outline cannot be read fails.
    /// </summary>
    private static bool StandsClear(
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        double[]? drawableArea,
        IReadOnlyList<double[]> keepOuts)
    {
        // Keys compare without case, matching the planned-id sets built elsewhere in this class.
        var boxes = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (plannedId, view) in viewsByPlannedId)
        {
            if (!RectGeometry.TryReadViewOutline(view, out var outline, out _))
            {
                // One unreadable outline fails the whole check, so a raise is never kept on
                // partial measurements.
                return false;
            }
            boxes[plannedId] = outline;
        }
        return DrawingExecutor.PlacementFaults.Measure(boxes, drawableArea, keepOuts).Clean;
    }

    /// <summary>
    /// A candidate raise: <paramref name="Scale"/> is the candidate
    /// drawing-wide scale, <paramref name="Grown"/> the set of views
    /// scaled to it (the others keep the scale they already drew at).
    /// </summary>
    internal sealed record Raise(double Scale, IReadOnlySet<string> Grown);
}
