using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The reference's arrangement held against extraction, and nothing more.
/// </summary>
/// <remarks>
/// Every view is seated on or near where the reference puts it. Views that project from
/// another view are seated together as one cluster, so the projections keep the
/// reference's layout. Independent views are then seated into what is left.
/// </remarks>
internal static class ReferencePlacementHold
{
    // Resolution rather than a limit: the search takes each view's nearest clear place on
    // an axis of this pitch, so a view that does not fit is found where it least overlaps
    // what is already placed, however small the gap left.
    private const int GridCellsAcrossTheLongSide = 120;

    // How many shifts of the settled block are tried before the independent views are
    // seated around it unshifted. A budget over candidates, not over iterations of a
    // search assumed to come up empty.
    private const int ClusterShiftsTried = 400;

    /// <summary>The sheet scale the drawing now stands at, and whether anything on the sheet changed.</summary>
    internal readonly record struct Held(double SheetScale, bool ChangedTheSheet);

    /// <summary>
    /// Seats every measured view on or near where the reference put it, drawing views
    /// smaller or stepping the sheet scale down until each one stands alone, and writes
    /// back the views that moved.
    /// </summary>
    /// <returns>
    /// The sheet scale the drawing now stands at, which is the scale it was handed at
    /// unless a view would not stand alone there and the sheet had to step down for it.
    /// </returns>
    public static Held Apply(
        SheetExecutionContext ctx,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<ViewExecutionPlanner.Step> executedSteps,
        IReadOnlyList<double[]> keepOuts,
        double[] drawableArea,
        double sheetScale,
        bool reportsAnUntouchedSheet,
        List<string> warnings)
    {
        var area = AreaOf(ctx.SheetWidthMetres, ctx.SheetHeightMetres, keepOuts, drawableArea);
        var reach = ZoneReach(ctx.SheetWidthMetres, ctx.SheetHeightMetres);

        var measured = Measure(viewsByPlannedId, executedSteps);
        var seating = Solve(measured, area, reach);

        // An unseated view is first drawn one step smaller; when none can be, the sheet
        // steps down a scale. This repeats until every view is seated or nothing is left
        // to step down.
        var shrunk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changedTheSheet = false;
        // Each pass either marks a view as shrunk, lowers the sheet scale or breaks out. A view is
        // shrunk at most once and the scale ladder has a floor, so the loop always ends.
        while (seating.Unseated.Count > 0)
        {
            // ToList runs Shrink on every unseated view that has not been shrunk yet, in one pass.
            // A view that Shrink turns down is asked again on later passes, because it never joins
            // the shrunk set.
            var shrinkable = seating.Unseated.Where(id => !shrunk.Contains(id) && Shrink(ctx, viewsByPlannedId, executedSteps, id, warnings)).ToList();
            if (shrinkable.Count > 0)
            {
                shrunk.UnionWith(shrinkable);
            }
            else
            {
                // The sheet steps down only when no unseated view could be drawn smaller.
                var walked = SteppedDown(ctx, sheetScale, seating.Unseated, warnings);
                if (walked is null)
                {
                    // At the ladder's floor, or where the sheet scale could not be applied, the
                    // loop gives up. Whatever is still unseated falls to the unlimited-reach pass
                    // below.
                    break;
                }

                sheetScale = walked.Value;
            }

            // Anything that reaches this point has rescaled a view or the sheet, so the sheet
            // counts as changed even if no view moves afterwards.
            changedTheSheet = true;
            // Rescaling changes every outline, so the views are read again and the whole layout is
            // solved again rather than patched.
            measured = Measure(viewsByPlannedId, executedSteps);
            seating = Solve(measured, area, reach);
        }

        // What is still unseated is seated again with unlimited reach.
        if (seating.Unseated.Count > 0)
        {
            warnings.Add($"placement: {string.Join(", ", seating.Unseated)} found no clear place near where the reference arrangement " +
                         "puts it, so it was seated at the nearest clear place on the sheet");
            // A reach of MaxValue means the search may go anywhere on the sheet. Views still
            // unseated after this pass stay where they stand, because Solve fills in every missing
            // target from the measured box.
            seating = Solve(measured, area, reach: double.MaxValue);
        }

        var moves = MovesFrom(measured, seating);
        if (moves.Count == 0)
        {
            // With no moves, the warning is added only on request. The returned flag still reports
            // any rescaling done in the loop.
            if (reportsAnUntouchedSheet)
            {
                warnings.Add($"placement: {measured.Count} view(s) stand where the reference arrangement puts them — none " +
                             $"touches another view, the title block, a table or the border");
            }

            return new Held(sheetScale, changedTheSheet);
        }

        // ApplyMoves reports how many of the moves changed the sheet.
        var carried = DrawingPlacementStage.ApplyMoves(moves, executedSteps, viewsByPlannedId, warnings);
        warnings.Add($"placement: the reference arrangement is held; {carried} of {moves.Count} view(s) were moved the " +
                     $"least distance that clears what they touched: {string.Join("; ", moves.Select(Describe))}");
        // A scale change counts as changing the sheet even when ApplyMoves carried none of the
        // moves.
        return new Held(sheetScale, changedTheSheet || carried > 0);
    }

    /// <summary>The offset of every view whose seat differs from where it stands now.</summary>
    internal static IReadOnlyList<ViewPlacementSolver.Move> MovesFrom(IReadOnlyList<HeldView> held, Seating seating)
        => held
            .Where(view => seating.Targets.TryGetValue(view.Id, out var target) && Moved(view.Box, target))
            .Select(view => new ViewPlacementSolver.Move { Id = view.Id, Offset = Offset(view.Box, seating.Targets[view.Id]) })
            .ToList();

    /// <summary>
    /// One rung down the standard ladder, or null at the design's floor or where the
    /// sheet scale could not be applied.
    /// </summary>
    private static double? SteppedDown(SheetExecutionContext ctx, double sheetScale, IReadOnlyList<string> unseated, List<string> warnings)
    {
        // A MinimumScale of null becomes a floor of 0, which leaves the descent bounded only by
        // the ladder itself.
        var lower = StandardScaleLadder.RungBelow(ctx.ScaleLadder, sheetScale, ctx.SheetPlan.MinimumScale ?? 0);
        // The scale is applied to the drawing before the warning is written, so a rung the drawing
        // refuses is never reported as taken.
        if (lower <= 0 || !DrawingSheetSetup.ApplySheetScale(ctx.Drawing, lower, warnings))
        {
            return null;
        }

        warnings.Add($"placement: {string.Join(", ", unseated)} found no clear place near where the reference arrangement " +
                     $"puts it at {ViewFitRepair.FormatScale(sheetScale)}, so the sheet was stepped to {ViewFitRepair.FormatScale(lower)}, " +
                     "the next scale the reference allows");
        return lower;
    }

    /// <summary>Where a view may stand — the drawable area less every usable keep-out zone.</summary>
    internal static SeatingArea AreaOf(double sheetW, double sheetH, IReadOnlyList<double[]>? keepOuts, double[] drawableArea)
        => new(
            drawableArea,
            (keepOuts ?? Array.Empty<double[]>()).Where(zone => zone is not null && zone.Length >= 4).ToList(),
            Math.Max(sheetW, sheetH) / GridCellsAcrossTheLongSide,
            DrawingLayoutConstants.MinViewGapMetres);

    /// <summary>
    /// How far a view may be carried from where the reference put it: a fifth of the
    /// sheet's long side.
    /// </summary>
    internal static double ZoneReach(double sheetW, double sheetH)
        => Math.Max(sheetW, sheetH) * 0.2;

    /// <summary>
    /// Every cluster on its own near where the reference put it, and the new views into
    /// what is left.
    /// </summary>
    /// <remarks>
    /// Clusters are settled first, each placed as a whole near source, so that a free
    /// view does not claim the space a cluster needs.
    /// </remarks>
    internal static Seating Solve(IReadOnlyList<HeldView> views, SeatingArea area, double reach)
    {
        var clustered = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        var ids = views.Select(view => view.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A parent that is not among the views dictates nothing, so its children are
        // roots: a cluster exists where something projects from another view.
        var roots = views.Where(view => view.ParentId is null || !ids.Contains(view.ParentId)).ToList();
        // Only roots that have at least one child form a cluster. A lone root is left to the
        // free-view pass.
        foreach (var root in roots.Where(root => views.Any(view => IsChildOf(view, root))))
        {
            // Clusters are settled one after another into the same dictionary, so each one must
            // clear the clusters settled before it.
            SettleCluster(Cluster(root, views), area, clustered);
        }

        // Independent views largest first, so the ones that need a place the most get the
        // first choice of where to stand.
        var free = roots.Where(root => !clustered.ContainsKey(root.Id))
            .OrderByDescending(view => RectGeometry.Width(view.Box) * RectGeometry.Height(view.Box)).ToList();

        // The settled block is tried at each shift in turn, and the first shift under which
        // every independent view is seated wins; failing that, the block stays where it
        // settled.
        var seating = ShiftsMakingRoom(clustered, area)
            .Select(shift => SeatFree(Shifted(clustered, shift), free, area, reach))
            .FirstOrDefault(candidate => candidate.Unseated.Count == 0) ?? SeatFree(clustered, free, area, reach);

        // Cluster members that have a parent and no seat are filled in from their measured box.
        // This way Targets covers every view, and MovesFrom finds no move for them.
        foreach (var view in views.Where(view => !seating.Targets.ContainsKey(view.Id)))
        {
            // A seat equal to the measured box produces no move in MovesFrom.
            seating.Targets[view.Id] = view.Box;
        }

        return seating;
    }

    /// <summary>
    /// The shifts applied to the whole settled block before any independent view is
    /// seated, no shift first.
    /// </summary>
    private static IEnumerable<double[]> ShiftsMakingRoom(IReadOnlyDictionary<string, double[]> clustered, SeatingArea area)
    {
        var origin = new double[] { 0, 0 };
        if (clustered.Count == 0)
        {
            // With no clusters the only shift is zero, and the free views are seated exactly once.
            return new[] { origin };
        }

        // Offsets nearest first, kept only where every cluster stays clear of the area's
        // keep-outs.
        var block = clustered.Values.Aggregate(RectGeometry.Union);
        // The zero shift is tried first, so the block keeps its settled place whenever the free
        // views fit around it. Take(400) caps the candidate count before the Where filter runs, so
        // fewer than 400 shifts may survive.
        return SheetSeating.OffsetsKeeping(block, origin, area, area.Step, double.PositiveInfinity)
            .Prepend(origin)
            .Take(ClusterShiftsTried)
            .Where(shift => clustered.Values.All(box => SheetSeating.Clear(RectGeometry.Translate(box, shift[0], shift[1]), area, Array.Empty<double[]>())));
    }

    /// <summary>Every view carried by the same offset, so a composite's relationships survive the move whole.</summary>
    private static Dictionary<string, double[]> Shifted(IReadOnlyDictionary<string, double[]> boxes, double[] shift)
        => boxes.ToDictionary(pair => pair.Key, pair => RectGeometry.Translate(pair.Value, shift[0], shift[1]), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Free views are seated in list order, each against the boxes already placed, so an earlier
    /// view can take the space a later one would have used.
    /// </summary>
    private static Seating SeatFree(
        IReadOnlyDictionary<string, double[]> clustered, IReadOnlyList<HeldView> free, SeatingArea area, double reach)
    {
        // The boxes are copied so that seating one shift's candidate leaves the shared cluster
        // dictionary untouched.
        var boxes = clustered.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        var unseated = new List<string>();

        foreach (var view in free)
        {
            var width = RectGeometry.Width(view.Box);
            var height = RectGeometry.Height(view.Box);
            var centre = new[] { RectGeometry.CentreX(view.Box), RectGeometry.CentreY(view.Box) };

            // Where the reference put it, when that place is clear; otherwise the nearest
            // clear place to it, by the length of the translation.
            var box = SheetSeating.Clear(view.Box, area, boxes.Values)
                ? view.Box
                : SheetSeating.NearestClear(width, height, centre, reach, area, boxes.Values);

            if (box is null)
            {
                unseated.Add(view.Id);
            }

            // An unseated view still records its original box here. Views seated after it treat
            // that box as occupied, and MovesFrom sees it as not moved.
            boxes[view.Id] = box ?? view.Box;
        }

        return new Seating(boxes, unseated);
    }

    /// <summary>
    /// Where every view now stands, read before anything moves so that the identity
    /// result is known as one.
    /// </summary>
    private static List<HeldView> Measure(IReadOnlyDictionary<string, IView> viewsByPlannedId, IReadOnlyList<ViewExecutionPlanner.Step> executedSteps)
    {
        var measured = new List<HeldView>();
        foreach (var step in executedSteps)
        {
            // A step that has no id, or whose view was never created, is skipped and so is never
            // moved.
            if (step.Spec.Id is not { } id || !viewsByPlannedId.TryGetValue(id, out var view))
            {
                continue;
            }

            // A view whose outline cannot be read is left out of the solve entirely and stays
            // where it is.
            if (RectGeometry.TryReadViewOutline(view, out var box, out _))
            {
                measured.Add(new HeldView(id, step.Spec.ParentViewId, step.Spec.SectionDirection, box));
            }
        }

        return measured;
    }

    /// <summary>
    /// Steps one view down the standard ladder, unless it carries an annotation lane.
    /// </summary>
    private static bool Shrink(SheetExecutionContext ctx, IReadOnlyDictionary<string, IView> viewsByPlannedId, IReadOnlyList<ViewExecutionPlanner.Step> executedSteps, string id, List<string> warnings)
    {
        var step = executedSteps.FirstOrDefault(candidate => string.Equals(candidate.Spec.Id, id, StringComparison.OrdinalIgnoreCase));
        // Views that carry an annotation lane are never rescaled, so the loop in Apply has to step
        // the sheet down for them.
        if (step is null || DrawingLayoutConstants.CarriesAnnotationLane(step.Spec))
        {
            return false;
        }

        var view = viewsByPlannedId[id];
        // A floor of 0 here means a view may go down as far as the ladder goes, independent of the
        // sheet plan's MinimumScale.
        var next = StandardScaleLadder.RungBelow(ctx.ScaleLadder, view.ScaleDecimal, 0);
        if (next <= 0 || !DrawingViewStage.ApplyScale(view, next, id, warnings))
        {
            return false;
        }

        warnings.Add($"placement: {id} does not fit near where the reference arrangement puts it at its own scale, so " +
                     $"it was drawn one step smaller, at {ViewFitRepair.FormatScale(next)} — it carries no dimension");
        return true;
    }

    private static bool IsChildOf(HeldView view, HeldView parent)
        => string.Equals(view.ParentId, parent.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A view and the views that project from it, arranged the way the reference has
    /// them and each clear of the others.
    /// </summary>
    /// <remarks>
    /// Each child, breadth first from the root, is carried along its projection side
    /// until it clears the views already in the cluster.
    /// </remarks>
    private static Dictionary<string, double[]> Cluster(HeldView root, IReadOnlyList<HeldView> views)
    {
        var boxes = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase) { [root.Id] = root.Box };
        var queue = new Queue<HeldView>(new[] { root });
        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();
            // The boxes.ContainsKey check keeps a view from being placed twice. It also stops the
            // walk if the parent ids form a cycle.
            foreach (var child in views.Where(view => IsChildOf(view, parent) && !boxes.ContainsKey(view.Id)))
            {
                // The child is placed against the parent's carried box, so a grandchild follows
                // its parent along the projection axis.
                boxes[child.Id] = ClearOfTheCluster(child, boxes[parent.Id], boxes.Values.ToList());
                queue.Enqueue(child);
            }
        }

        return boxes;
    }

    /// <summary>
    /// The side a child projects from.
    /// </summary>
    /// <remarks>
    /// The side the sweep recorded governs; a view without one is read from its outline
    /// against the parent's.
    /// </remarks>
    private static DrawingPlacementStage.ProjectionSide SideOf(HeldView child, double[] parentBox) => child.Side switch
    {
        "right_of" => DrawingPlacementStage.ProjectionSide.Right,
        "left_of" => DrawingPlacementStage.ProjectionSide.Left,
        "above" => DrawingPlacementStage.ProjectionSide.Above,
        "below" => DrawingPlacementStage.ProjectionSide.Below,
        _ => DrawingPlacementStage.MeasuredSide(child.Box, parentBox),
    };

    /// <summary>
    /// Carries a view along its projection axis until it clears everything already seated.
    /// </summary>
    private static double[] ClearOfTheCluster(HeldView child, double[] parentBox, IReadOnlyList<double[]> placed)
    {
        var side = SideOf(child, parentBox);
        var box = child.Box;
        var gap = DrawingLayoutConstants.MinViewGapMetres;
        // There are at most placed.Count + 1 tries, since each carry clears one more box. If the
        // last try still touches something, the box is returned as it stands.
        for (var carried = 0; carried <= placed.Count; carried++)
        {
            // A box is only pushed further along its own axis. It is never moved sideways, because
            // that would break the projection alignment.
            var met = placed.FirstOrDefault(other => RectGeometry.CloserThan(box, other, gap));
            if (met is null)
            {
                return box;
            }

            // Boxes are [minX, minY, maxX, maxY]. For example, going right, a met box whose maxX
            // is 0.30 with a gap of 0.01 puts the child's minX at 0.31.
            box = side switch
            {
                DrawingPlacementStage.ProjectionSide.Right => RectGeometry.Translate(box, met[2] + gap - box[0], 0),
                DrawingPlacementStage.ProjectionSide.Left => RectGeometry.Translate(box, met[0] - gap - box[2], 0),
                DrawingPlacementStage.ProjectionSide.Above => RectGeometry.Translate(box, 0, met[3] + gap - box[1]),
                _ => RectGeometry.Translate(box, 0, met[1] - gap - box[3]),
            };
        }

        return box;
    }

    /// <summary>
    /// Seats one cluster as a whole - the projections are the reference's layout, so
    /// they stand together as well - at the nearest place every member is clear.
    /// </summary>
    private static void SettleCluster(IReadOnlyDictionary<string, double[]> cluster, SeatingArea area, Dictionary<string, double[]> settled)
    {
        var block = cluster.Values.Aggregate(RectGeometry.Union);
        var others = settled.Values.ToList();

        // Nearest offset first at unlimited reach; where none clears, the cluster stays
        // where it stands.
        var shift = SheetSeating.OffsetsKeeping(block, new double[] { 0, 0 }, area, area.Step, double.PositiveInfinity)
            .FirstOrDefault(candidate => cluster.Values.All(box => SheetSeating.Clear(RectGeometry.Translate(box, candidate[0], candidate[1]), area, others)));

        // All members take the same shift, so the spacing inside the cluster found by
        // ClearOfTheCluster is kept.
        foreach (var (id, box) in cluster)
        {
            // If no offset clears, shift is null and the members keep their clustered boxes, even
            // where they overlap settled views.
            settled[id] = shift is null ? box : RectGeometry.Translate(box, shift[0], shift[1]);
        }
    }

    /// <summary>
    /// Only the minimum corner is compared. The size is not, because a seat always keeps the view's
    /// own width and height.
    /// </summary>
    private static bool Moved(double[] from, double[] to)
        => Math.Abs(to[0] - from[0]) > 1e-6 || Math.Abs(to[1] - from[1]) > 1e-6;

    private static double[] Offset(double[] from, double[] to) => new[] { to[0] - from[0], to[1] - from[1] };

    private static string Describe(ViewPlacementSolver.Move move)
        => $"{move.Id} {Mm(move.Offset[0])}/{Mm(move.Offset[1])}";

    /// <summary>
    /// For example, 0.0125 m formats as "+12.5 mm" and 0 formats as "0 mm".
    /// </summary>
    private static string Mm(double metres)
        => $"{Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(metres):+0.#;-0.#;0} mm";

    /// <param name="ParentId">The planned parent view's id, or null.</param>
    /// <param name="Side">
    /// The relation as the sweep recorded it — <c>right_of</c>, <c>above</c> and so on —
    /// or null for a view that stands alone.
    /// </param>
    internal sealed record HeldView(string Id, string? ParentId, string? Side, double[] Box);

    /// <summary>Where each seated view stands, and the ones the sheet could not take.</summary>
    internal sealed record Seating(Dictionary<string, double[]> Targets, IReadOnlyList<string> Unseated);
}
