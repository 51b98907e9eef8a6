/*
 * Moves the drawing views on one SolidWorks sheet into a layout, and reports each decision and
 * failure as a warning string. FreezeBasePlacement drives the main flow. It first asks the default
 * arrangement (BuildArrangedViews, Arrange, SolveArrangement and their seating helpers) for a
 * per-view offset, then falls back to ViewPlacementSolver through SolvePreferringReservations and
 * the lane-shrinking SolveWithAnnotationLane, and on a ladder rung steps pictorial views or the
 * sheet scale down before trying again. Solved or arranged offsets are written through ApplyMoves,
 * which reads each centre before writing and again after, so its count is of moves that verifiably
 * landed. SeparateResidualOverlaps, SettleIntoDrawableArea and NormalizeSheetScaleLinks are
 * separate passes that re-read the live views rather than sharing state, and ReserveSectionSlots
 * builds the held rectangles the placement methods accept as reservedSlots.
 */
using System.Globalization;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;
using Vellafen.FeatureEngine.Base;

using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

// Places the views the tool created on their sheet. The default arrangement is tried first: views
// are seated beside their parents by projection (first angle puts them on the far side), the group
// is centred in the sheet's free area, and the isometric goes in its corner. When that cannot be
// done, the constraint solver lays the sheet out, with held slots for sections that are not cut
// yet, and the sheet scale is stepped down when nothing fits at the current one.
internal static class DrawingPlacementStage
{
    // Slack for floating-point noise when comparing outline separations against a gap.
    private const double RoundingSlackMetres = 0.000000001;

    // The smallest offset treated as a real move, and the step used when a group is slid toward
    // the middle of the sheet.
    private const double LoweringStepMetres = 0.0005;

    // Derived kinds whose alignment to their parent may be released so a solved centre can be reached.
    private static readonly IReadOnlyList<string> AlignmentReleasableKinds = ["detail", "auxiliary"];

    /// <summary>
    /// The default arrangement of every view the tool created, with the constraint solver as the
    /// fallback and the scale ladder as the last resort. Returns the scale the sheet ends at.
    /// </summary>
    public static double FreezeBasePlacement(
        SheetExecutionContext ctx,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<ViewExecutionPlanner.Step> executedSteps,
        double sheetScale,
        List<string> warnings,
        double annotationReserveMetres,
        IReadOnlyList<double[]> keepOuts,
        bool allowScaleLadder,
        ISet<string> lockedIds,
        double[]? drawableArea = null,
        IReadOnlyList<ViewPlacementSolver.Item>? reservedSlots = null)
    {
        // The scale the sheet holds after any rung taken so far. Every exit returns it, so the
        // caller learns the final scale even when no layout was found.
        var currentScale = sheetScale;
        // Set only when the pictorial step-down actually changed a view. While it stays false, a
        // later attempt may still try that step before touching the sheet scale.
        var performedInitialScaleRung = false;

        // Three attempts when the scale may change, one when it may not.
        for (var attempt = !allowScaleLadder ? 1 : 3; ; attempt--)
        {
            // The default arrangement is retried at the start of every attempt, so after a rescale
            // it gets the first chance at the smaller outlines. With the ladder on, attempt starts
            // at 3 and drops by one on each pass, including the pass after a pictorial step. At
            // most two rungs of either kind happen before the counter ends the loop.
            if (TryArrangeFromScratch(ctx, viewsByPlannedId, executedSteps, lockedIds, annotationReserveMetres, keepOuts, drawableArea, reservedSlots, warnings))
            {
                return currentScale;
            }

            // Items are built with the lane for a zero reserve, so the hard-constraint solve sees
            // the measured outlines. The requested reserve travels instead as each dimensioned
            // item's AnnotationReserveMetres.
            var items = BuildPlacementItems(viewsByPlannedId, executedSteps, lockedIds, DrawingLayoutConstants.AnnotationLaneFor(0), annotationReserveMetres);
            // No executed step has a live view with a readable outline, so there is nothing to
            // solve and the scale is returned as it stands.
            if (items.Count == 0)
            {
                return currentScale;
            }

            // The hard-constraint solve, with any held section slots taken into account. Its
            // Solved, OnlyGapsTooTight and SuggestedScale flags choose which of the branches below
            // runs.
            var first = SolvePreferringReservations(
                ctx, items, currentScale, keepOuts, drawableArea, reservedSlots, warnings);
            if (first.Solved)
            {
                // The hard-constraint layout fits; prefer one that also holds the annotation lanes.
                var practical = first;
                // With no reserve requested there is no lane layout to prefer, and the
                // hard-constraint moves are written as they are.
                if (annotationReserveMetres > 0)
                {
                    // Null means no rung of the lane ladder, not even the floor, solved at this
                    // scale. The scale is kept rather than stepped down for the lanes alone, and
                    // the hard-constraint layout is used.
                    var gapReduction = SolveWithAnnotationLane(
                        ctx, viewsByPlannedId, executedSteps, lockedIds, currentScale, keepOuts, drawableArea, reservedSlots,
                        annotationReserveMetres, warnings);
                    if (gapReduction is not null)
                    {
                        practical = gapReduction;
                    }
                    else
                    {
                        warnings.Add(
                            $"placement: an annotation-lane reserve does not fully fit at {ViewFitRepair.FormatScale(currentScale)} " +
                            $"even shrunk to {Mm(SmallestLaneSide(annotationReserveMetres))} per dimensioned side " +
                            "— keeping the scale and the hard-constraint layout (expect tighter dimension lanes)");
                    }
                }

                // The moves are written even if some fail. The count returned covers only the
                // moves read back at their target.
                var applied = ApplyMoves(practical.Moves, executedSteps, viewsByPlannedId, warnings);
                foreach (var line in practical.Explanation)
                {
                    // Each explanation line is tagged "planned" as soon as one move failed to
                    // land, because the explanation then describes the solved layout rather than
                    // what the sheet holds.
                    warnings.Add((applied == practical.Moves.Count ? "placement: " : "placement (planned): ") + line);
                }

                if (applied < practical.Moves.Count)
                {
                    warnings.Add(
                        $"placement: {practical.Moves.Count - applied} of {practical.Moves.Count} solved view move(s) " +
                        "did not land — the layout described above is what was asked for, not what the sheet holds");
                }

                return currentScale;
            }

            // The failed solve's explanation is passed on before any fallback, so its reason stays
            // in the warnings whichever branch follows.
            foreach (var line in first.Explanation) warnings.Add("placement: " + line);

            // Without the ladder only one attempt runs, and none of the failed solve's moves is
            // written here; the views stay where they are for a later pass.
            if (!allowScaleLadder)
            {
                warnings.Add("placement: section anchors could not be fully cleared by translation — leaving for the refine pass (no rescale after sections exist)");
                return currentScale;
            }

            // Only the gaps are short: keep the scale and seat the views.
            if (first.OnlyGapsTooTight)
            {
                // Only the gap rule is broken, so the solved moves are written even though
                // neighbours end nearer than the minimum gap. The scale is left alone.
                var applied = ApplyMoves(first.Moves, executedSteps, viewsByPlannedId, warnings);
                warnings.Add(
                    $"placement: the scale the standard names is kept at {ViewFitRepair.FormatScale(currentScale)} " +
                    $"and {applied} view(s) were seated on the paper — neighbours sit closer than the {Mm(DrawingLayoutConstants.MinViewGapMetres)} gap the standard likes, which is easier to open up " +
                    "by dragging a view than a whole sheet drawn too small to read");
                return currentScale;
            }

            // The last attempt ends the ladder here. It falls through to the closing warning
            // without writing the failed solve's moves.
            if (attempt <= 1) break;

            // A solver that names no smaller scale also ends the ladder.
            if (first.SuggestedScale is not { } suggested) break;

            // The scale never goes below the sheet plan's minimum.
            if (ctx.SheetPlan.MinimumScale is { } minimumScale && suggested < minimumScale)
            {
                // The failed solve's moves are still written at the kept scale, so the views go as
                // near the solved layout as the sheet allows.
                var applied = ApplyMoves(first.Moves, executedSteps, viewsByPlannedId, warnings);
                warnings.Add(
                    $"placement: {ViewFitRepair.FormatScale(suggested)} would take this sheet below {ViewFitRepair.FormatScale(minimumScale)}, one step under the scale the reference drawings are " +
                    $"drawn at, so {ViewFitRepair.FormatScale(currentScale)} is kept and {applied} view(s) were " +
                    "seated where the sheet allows — a drawing shrunk until it reads as a speck matches the standard less well than one drawn tight");
                return currentScale;
            }

            // One structural step before the sheet scale changes: the views that carry no dimensions
            // are stepped down first, so the dimensioned views keep the sheet's scale.
            if (!performedInitialScaleRung && StepPictorialViewsDown(ctx, viewsByPlannedId, executedSteps, currentScale, suggested, warnings))
            {
                // The continue still decrements attempt, so this rung uses up one of the three
                // attempts. For example: attempt 3 fails and steps the pictorials; attempt 2 fails
                // and rescales the sheet; attempt 1 either succeeds or breaks out.
                performedInitialScaleRung = true;
                continue;
            }

            // A false return means the sheet did not take the scale. The loop below sets the same
            // scale on each executed view that has an id and a live view.
            if (!DrawingSheetSetup.ApplySheetScale(ctx.Drawing, suggested, warnings))
            {
                // The sheet did not take the scale: scale each view instead.
                foreach (var step in executedSteps)
                {
                    if (step.Spec.Id is { } nonNullId
                        && viewsByPlannedId.TryGetValue(nonNullId, out var hostView))
                    {
                        DrawingViewStage.ApplyScale(hostView, suggested, step.Spec.Id!, warnings);
                    }
                }
            }

            // Recorded whether the sheet or the views took the scale, so the next attempt and the
            // return value both use the suggested scale.
            currentScale = suggested;
            // One more chance at the new scale.
        }

        // The closing message depends on whether section slots were held. With slots, the loop
        // ended with no solved move written and the reservation still in place.
        warnings.Add(reservedSlots is { Count: > 0 }
            ? $"placement: no layout at {ViewFitRepair.FormatScale(currentScale)} or below holds the base views and " +
              $"the slot held for {string.Join("; ", reservedSlots.Select(DescribeSlot))} at the same time, so " +
              "no view was moved and the reservation was not dropped — every view is still where SolidWorks put it. Cut that section on a sheet of its own, or re-run on a larger sheet size, before releasing this one"
            : "placement: hard constraints (margins/gaps/title block) not fully satisfiable at " + ViewFitRepair.FormatScale(currentScale) +
              " — keeping the layout; remaining issues go to the refine pass");

        return currentScale;
    }

    /// <summary>
    /// Steps every view that carries no annotation lane, and is at or above the sheet scale, down to
    /// the reduced scale, so the dimensioned views keep the sheet's scale.
    /// </summary>
    private static bool StepPictorialViewsDown(
        SheetExecutionContext ctx,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<ViewExecutionPlanner.Step> executedSteps,
        double sheetScale,
        double reducedScale,
        List<string> warnings)
    {
        // Counts the views whose scale write succeeded. Only a non-zero count makes this count as
        // a rung.
        var stepped = 0;

        foreach (var step in executedSteps)
        {
            // Views that carry an annotation lane keep the sheet scale; steps with no id or no
            // live view are skipped.
            if (step.Spec.Id is not { } id
                || DrawingLayoutConstants.CarriesAnnotationLane(step.Spec)
                || !viewsByPlannedId.TryGetValue(id, out var view))
                continue;
            double viewScale;
            // A view whose scale cannot be read is left alone rather than failing the whole rung.
            try { viewScale = view.ScaleDecimal; } catch (Exception) { continue; }
            // The 0.001 tolerance leaves views that already sit below the sheet scale. For
            // example, with a sheet scale of 0.5 a view at 0.5 is stepped, while one at 0.25, or
            // one reading zero or less, is left as it is.
            if (viewScale <= 0 || viewScale < sheetScale - 0.001)
                continue;
            if (DrawingViewStage.ApplyScale(view, reducedScale, id, warnings))
                stepped++;
        }

        // Returning false lets the caller change the sheet scale in this same attempt instead.
        if (stepped == 0)
            return false;

        warnings.Add(
            $"placement: {stepped} view(s) that carry no dimensions were stepped to {ViewFitRepair.FormatScale(reducedScale)} " +
            $"so the dimensioned views keep {ViewFitRepair.FormatScale(sheetScale)} — a pictorial view is drawn from the body diagonal and is " +
            "always the largest view on the sheet, so letting it decide the sheet scale shrinks every view that carries a dimension");
        return true;
    }

    // ---------------------------------------------------------------------------- reserved slots

    /// <summary>
    /// The sections the plan commits but no live view exists for yet, folded in as fixed rectangles.
    /// </summary>
    public static List<ViewPlacementSolver.Item> ReserveSectionSlots(
        IReadOnlyList<ViewExecutionPlanner.Step> sectionSteps,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        double sheetW,
        double sheetH,
        double[] drawableArea,
        double annotationReserveMetres,
        IReadOnlyList<double[]>? keepOuts = null,
        List<string>? warnings = null)
    {
        // One request per section step with a non-blank id; SectionSlotReserver.Build turns the
        // requests into locked solver items.
        var requests = new List<SectionSlotReserver.Request>();
        foreach (var step in sectionSteps)
        {
            var spec = step.Spec;
            if (string.IsNullOrWhiteSpace(spec.Id))
                continue;

            // The parent is the only thing that exists to measure, but measuring it is not always possible.
            double[]? parentOutline = null;
            // ParentViewId must name a live view; otherwise parentOutline stays null.
            if (!string.IsNullOrWhiteSpace(spec.ParentViewId) &&
                viewsByPlannedId.TryGetValue(spec.ParentViewId, out var parent))
            {
                try { parentOutline = parent.GetOutline() as double[]; }
                catch { /* no readable outline — no slot is reserved for this section */ }
            }
            // Only the warning is written here. The request is still added below, with a null
            // ParentOutline, and Build decides what that yields.
            if (parentOutline is not { Length: >= 4 })
            {
                warnings?.Add(
                    $"{spec.Id}: no slot was reserved for it — its parent " +
                    $"'{spec.ParentViewId ?? "(none named)"}' has no readable outline, so the layout solver " +
                    "placed the other views as if this one did not exist and it lands wherever SolidWorks put it");
            }

            // The planned centre is passed on wherever it is known.
            double[]? preferred = null;
            // A planned centre of at least two values is converted to sheet metres with the
            // sheet's width and height; without one, PreferredCentreMetres stays null.
            if (spec.NormalizedCenter is { Length: >= 2 } center)
            {
                var (preferredX, preferredY) = SheetGeometry.ToSheetMetres(center, sheetW, sheetH);
                preferred = [preferredX, preferredY];
            }

            // CentreWasLearned uses the same ViewCenterSources.IsHeld test that
            // HoldsItsPlannedCentre applies to base views.
            requests.Add(new SectionSlotReserver.Request
            {
                SectionId = spec.Id!,
                ParentOutline = parentOutline,
                PreferredCentreMetres = preferred,
                CentreWasLearned = ViewCenterSources.IsHeld(spec.CenterSource),
                SectionDirection = spec.SectionDirection,
                CreationIntent = spec.CreationIntent,
            });
        }

        // The reserver gets the drawable area, the annotation reserve and the keep-outs along with
        // the requests.
        var slots = SectionSlotReserver.Build(
            requests,
            drawableArea,
            annotationReserveMetres,
            keepOuts);

        // The note about parent footprints is written only when at least one slot came back.
        if (slots.Count > 0)
        {
            warnings?.Add(
                "placement: the slot held for " +
                string.Join("; ", slots.Select(DescribeSlot)) +
                " is its parent's footprint standing in for the section's own — a section has no outline until it is cut, so " +
                "the layout is re-solved on its measured outline once it exists");
        }

        return slots;
    }

    /// <summary>
    /// Solve WITH the reserved slots as fixed rectangles. When that cannot fit but the base views fit
    /// on their own, the slots are re-flowed into the space the base views leave free and solved again.
    /// </summary>
    private static ViewPlacementSolver.Solution SolvePreferringReservations(
        SheetExecutionContext ctx,
        List<ViewPlacementSolver.Item> items,
        double currentScale,
        IReadOnlyList<double[]>? keepOuts,
        double[]? drawableArea,
        IReadOnlyList<ViewPlacementSolver.Item>? reservedSlots,
        List<string>? warnings)
    {
        // Sheet size and scale ladder are read once, so every solve below sees the same inputs.
        var sheetW = ctx.SheetWidthMetres;
        var sheetH = ctx.SheetHeightMetres;
        var ladder = ctx.ScaleLadder;

        // The plain solve is deferred in a lambda and runs only on the path where no slots are
        // held.
        var withoutReservations = () =>
            ViewPlacementSolver.Solve(sheetW, sheetH, items, currentScale, ladder, keepOuts, drawableArea);

        // Null and empty reservations both take the plain path.
        if (reservedSlots is not { Count: > 0 })
            return withoutReservations();

        // First choice: base views and slots together. A success is returned at once.
        var reservedSolution = ViewPlacementSolver.Solve(
            sheetW,
            sheetH,
            Held(items, reservedSlots),
            currentScale,
            ladder,
            keepOuts,
            drawableArea);
        if (reservedSolution.Solved)
        {
            return reservedSolution;
        }

        // Second solve: base views alone. Its result is never returned; it only shows whether the
        // slots are what blocks the layout.
        var unreservedSolution = ViewPlacementSolver.Solve(
            sheetW,
            sheetH,
            items,
            currentScale,
            ladder,
            keepOuts,
            drawableArea);
        // If the base views fail even alone, the slots are not the cause. The reserved solution,
        // with its explanation and suggested scale, goes back to drive the caller's ladder.
        if (!unreservedSolution.Solved)
        {
            return reservedSolution;
        }

        // The slots are re-placed into the space left by where the base views would stand under
        // the unreserved solution. Null means no free place exists for them.
        var reflowed = SectionSlotReserver.Reflow(
            reservedSlots,
            PlacedOutlines(items, unreservedSolution),
            drawableArea,
            keepOuts);
        if (reflowed is null)
        {
            // No free place for the held section: the reservation is not given up.
            return reservedSolution;
        }

        // Third solve: base views with the re-flowed slots. A failure here returns the first
        // reserved solution, so a reflow that does not solve is dropped without a warning.
        var reflowedSolution = ViewPlacementSolver.Solve(
            sheetW,
            sheetH,
            Held(items, reflowed),
            currentScale,
            ladder,
            keepOuts,
            drawableArea);
        if (!reflowedSolution.Solved)
        {
            return reservedSolution;
        }

        // Lane rungs pass null warnings, so this note appears only for the hard-constraint solve,
        // not once per rung.
        warnings?.Add(
            "placement: the slot held for " +
            string.Join("; ", reflowed.Select(DescribeSlot)) +
            " was measured beside its parent before the base views were laid out, and the laid-out base " +
            "views cover it at " + ViewFitRepair.FormatScale(currentScale) + " — it was re-flowed into the " +
            "sheet they leave free, so the section still has a place of its own to be cut into");

        return reflowedSolution;
    }

    /// <summary>The base items plus their reservations, as one held set.</summary>
    private static List<ViewPlacementSolver.Item> Held(
        IReadOnlyList<ViewPlacementSolver.Item> items,
        IReadOnlyList<ViewPlacementSolver.Item> reservedSlots)
    {
        // Base items come before the slots, so the solver's item list keeps the live views first.
        var held = new List<ViewPlacementSolver.Item>(items.Count + reservedSlots.Count);
        held.AddRange(items);
        held.AddRange(reservedSlots);
        return held;
    }

    // Where every base view would stand under a solved layout. A view the solve did not move keeps
    // its measured footprint.
    private static List<double[]> PlacedOutlines(
        IReadOnlyList<ViewPlacementSolver.Item> items,
        ViewPlacementSolver.Solution solution) =>
        [.. items.Select(item =>
        {
            // Moves are matched to items by id, ignoring case. A missing move, or one whose offset
            // has fewer than two values, leaves the item at zero offset. For example, an outline
            // [0.10, 0.10, 0.20, 0.15] moved by (0.03, -0.01) stands at [0.13, 0.09, 0.23, 0.14].
            // The outline is the item's own, so it already includes any lane grown into it.
            var move = solution.Moves.FirstOrDefault(move => string.Equals(move.Id, item.Id, StringComparison.OrdinalIgnoreCase));
            var offset = move?.Offset;
            var dx = offset is { Length: >= 2 } ? offset[0] : 0.0;
            var dy = offset is { Length: >= 2 } ? offset[1] : 0.0;
            var outline = item.Outline;
            return new[] { outline[0] + dx, outline[1] + dy, outline[2] + dx, outline[3] + dy };
        })];

    /// <summary>
    /// The smallest per-dimensioned-side reserve the lane may shrink to. A request already below the
    /// lane minimum is its own floor.
    /// </summary>
    private static double SmallestLaneSide(double requestedReserveMetres)
        => Math.Min(DrawingLayoutConstants.AnnotationLaneMinReserveMetres, requestedReserveMetres);

    /// <summary>
    /// Walks the lane width from the requested reserve down to the floor, grows each view's box by
    /// that lane, and returns the first solution that fits at the current scale, or null. The
    /// comfort reserve passed to the items is zero because the lane is now part of the outlines
    /// themselves.
    /// </summary>
    private static ViewPlacementSolver.Solution? SolveWithAnnotationLane(
        SheetExecutionContext ctx,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<ViewExecutionPlanner.Step> executedSteps,
        ISet<string>? lockedIds,
        double currentScale,
        IReadOnlyList<double[]>? keepOuts,
        double[]? drawableArea,
        IReadOnlyList<ViewPlacementSolver.Item>? reservedSlots,
        double requestedReserveMetres,
        List<string> warnings)
    {
        // A request already below the lane minimum is its own floor, so every rung then equals the
        // request.
        var floor = SmallestLaneSide(requestedReserveMetres);

        // From the requested reserve down to the floor, the first lane that solves wins.
        var shrinkSteps = DrawingLayoutConstants.AnnotationLaneShrinkSteps;
        for (var shrinkStep = 0; shrinkStep <= shrinkSteps; shrinkStep++)
        {
            // Linear steps from the request to the floor; the last rung lands exactly on the
            // floor. For example, with a 10 mm request, a 6 mm floor and four shrink steps, the
            // rungs are 10, 9, 8, 7 and 6 mm.
            var lane = requestedReserveMetres - (requestedReserveMetres - floor) * shrinkStep / shrinkSteps;
            // Items are rebuilt for each rung. Passing null warnings keeps the reflow note from
            // being written once per rung.
            var solution = SolvePreferringReservations(
                ctx,
                BuildPlacementItems(viewsByPlannedId, executedSteps, lockedIds, DrawingLayoutConstants.AnnotationLaneFor(lane), 0),
                currentScale,
                keepOuts,
                drawableArea,
                reservedSlots,
                warnings: null);
            if (!solution.Solved)
                continue;

            // Only a shrink is reported; a fit at the full requested lane adds no warning.
            if (shrinkStep > 0)
            {
                warnings.Add(
                    $"placement: the annotation-lane reserve was shrunk from {Mm(requestedReserveMetres)} to {Mm(lane)} per dimensioned side " +
                    $"({Mm(lane * DrawingLayoutConstants.AnnotationLanePlainSideFraction)} on the plain sides) " +
                    $"so the layout still fits at {ViewFitRepair.FormatScale(currentScale)}");
            }

            return solution;
        }

        return null;
    }

    // ---------------------------------------------------------------------------- applying moves

    /// <summary>Writes each solved move and counts the ones SolidWorks actually took.</summary>
    internal static int ApplyMoves(
        IReadOnlyList<ViewPlacementSolver.Move> moves,
        IReadOnlyList<ViewExecutionPlanner.Step> executedSteps,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<string> warnings)
    {
        // Every live view's centre is read before any write. Each offset therefore applies to
        // where the view stood when the solve measured it, not to a position changed by an earlier
        // write in this method.
        var before = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, view) in viewsByPlannedId)
        {
            if (TryReadPosition(view, out var position, out var fault))
            {
                before[id] = position;
            }
            else
            {
                warnings.Add(
                    $"placement: {id}: its centre could not be read before the layout moves ({fault}) — " +
                    "it was left wherever SolidWorks placed it");
            }
        }

        // Target and kind are kept per id, ignoring case, so the read-back pass can verify each
        // move and decide whether releasing alignment is allowed.
        var written = new Dictionary<string, (double[] Target, string? Kind)>(StringComparer.OrdinalIgnoreCase);
        foreach (var step in executedSteps)
        {
            // Moves are found through the steps, so a move whose id matches no executed step is
            // never written. The step also supplies the view's Kind.
            var move = moves.FirstOrDefault(candidate => string.Equals(candidate.Id, step.Spec.Id, StringComparison.OrdinalIgnoreCase));
            if (move is null)
                continue;
            // A move is skipped without a warning here when its offset is too short, its view is
            // missing, or its start could not be read (that case was already warned above).
            if (move.Offset is not { Length: >= 2 }
                || !viewsByPlannedId.TryGetValue(move.Id, out var view)
                || !before.TryGetValue(move.Id, out var start))
                continue;

            // The target is the start centre plus the offset. For example, a start of (0.200,
            // 0.150) with an offset of (-0.030, 0.012) gives (0.170, 0.162).
            var target = new[] { start[0] + move.Offset[0], start[1] + move.Offset[1] };
            try
            {
                view.Position = target;
                // Recorded only once the write did not throw, so a thrown write is never verified
                // or counted.
                written[move.Id] = (target, step.Spec.Kind);
            }
            catch (Exception ex)
            {
                warnings.Add(
                    $"placement: {move.Id}: the solved move to {Centre(target)} threw " +
                    $"({ex.GetType().Name}: {ex.Message}) — it is still at {Centre(start)}");
            }
        }

        // Verification runs only after every move has been issued; a view that could not be read
        // back is not counted.
        var landed = 0;
        foreach (var (id, (target, kind)) in written)
        {
            if (!TryReadPosition(viewsByPlannedId[id], out var actual, out var fault))
            {
                warnings.Add(
                    $"placement: {id}: the move to {Centre(target)} was written but its centre could not be " +
                    $"read back ({fault}) — treat its placement as unverified");
            }
            else if (Matches(actual, target))
            {
                landed++;
            }
            else if (TryReleaseAlignmentAndPlace(viewsByPlannedId[id], id, kind, target, warnings))
            {
                landed++;
            }
            else
            {
                warnings.Add(
                    $"placement: {id}: SolidWorks did not take the solved centre — asked for {Centre(target)}, " +
                    $"read back {Centre(actual)}");
            }
        }

        return landed;
    }

    // A derived view aligned to its parent may refuse a move; its alignment is released and the move retried.
    private static bool TryReleaseAlignmentAndPlace(IView view, string id, string? kind, double[] target, List<string> warnings)
    {
        // Any other kind keeps its alignment; false sends the caller on to report the refusal.
        if (!AlignmentReleasableKinds.Contains(kind ?? "", StringComparer.OrdinalIgnoreCase))
            return false;

        try
        {
            // Both calls share one try, so a failure in either one is reported as a failed
            // release.
            view.RemoveAlignment();
            view.Position = target;
        }
        catch (Exception ex)
        {
            warnings.Add(
                $"placement: {id}: the view is aligned to its parent and the alignment could not be released " +
                $"({ex.GetType().Name}: {ex.Message}), so the solved centre {Centre(target)} cannot be reached");
            return false;
        }

        // The position is read back after the release, so success means the target was verified,
        // not just written.
        if (!TryReadPosition(view, out var actual, out var fault))
        {
            warnings.Add(
                $"placement: {id}: the alignment was released and the move to {Centre(target)} written, but " +
                $"the centre could not be read back ({fault}) — treat its placement as unverified");
            return false;
        }

        if (!Matches(actual, target))
        {
            warnings.Add(
                $"placement: {id}: even with its alignment released SolidWorks did not take {Centre(target)} " +
                $"— it reads {Centre(actual)}");
            return false;
        }

        // Success is also reported, because the view no longer follows its parent's projection.
        warnings.Add(
            $"placement: {id}: the view was aligned to its parent, which pinned it outside the sheet; the " +
            $"alignment was released so it could be placed at {Centre(target)} — the projection is no longer " +
            "locked to its parent, so check that relationship before release");
        return true;
    }

    /// <summary>
    /// The tolerance for a landed move is whatever ViewPositionWriter.Landed applies.
    /// </summary>
    private static bool Matches(double[] actual, double[] target) => ViewPositionWriter.Landed(actual, target);

    private static bool TryReadPosition(IView view, out double[] position, out string fault)
        => ViewPositionWriter.TryRead(view, out position, out fault);

    /// <summary>
    /// Formats a centre as "(x mm, y mm)" through Mm.
    /// </summary>
    private static string Centre(double[] position) => $"({Mm(position[0])}, {Mm(position[1])})";

    /// <summary>
    /// Interpolation formats in the current culture, unlike Millimetres, which uses the invariant
    /// culture.
    /// </summary>
    private static string Mm(double metres) => $"{UnitConvert.MetersToMm(metres):0.#} mm";

    /// <summary>
    /// Renders a slot as its section id and its [minX minY .. maxX maxY] corners in millimetres,
    /// with " locked" added for locked slots.
    /// </summary>
    private static string DescribeSlot(ViewPlacementSolver.Item slot) =>
        $"{SectionSlotReserver.SectionIdOf(slot.Id)} " +
        $"[{Mm(slot.Outline[0])} {Mm(slot.Outline[1])} .. {Mm(slot.Outline[2])} {Mm(slot.Outline[3])}]" +
        (slot.Locked ? " locked" : "");

    // ---------------------------------------------------------------------------- solver items

    private static List<ViewPlacementSolver.Item> BuildPlacementItems(
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<ViewExecutionPlanner.Step> executedSteps,
        ISet<string>? lockedIds,
        DrawingLayoutConstants.AnnotationLane lane,
        double comfortReserveMetres)
    {
        // One item per executed step that has a live view with an outline of at least four values.
        var items = new List<ViewPlacementSolver.Item>();
        foreach (var step in executedSteps)
        {
            var id = step.Spec.Id;
            if (string.IsNullOrWhiteSpace(id) || !viewsByPlannedId.TryGetValue(id, out var view))
                continue;

            double[]? outline = null;
            // A view whose outline cannot be read is left out of the items, so the solver neither
            // moves it nor keeps other views clear of it.
            try { outline = view.GetOutline() as double[]; }
            catch { /* no readable outline — the view is left out */ }
            if (outline is not { Length: >= 4 })
                continue;

            // A locked view, or one that holds its planned centre, gets no lane.
            var locked = (lockedIds is not null && lockedIds.Contains(id)) || HoldsItsPlannedCentre(step);
            // A locked view is given the default lane value, so its outline is not grown by the
            // requested lane.
            var held = locked ? default : lane;
            // The outline grows by the lane on each side. For example, an outline [0.10, 0.10,
            // 0.20, 0.18] with 8 mm on every side becomes [0.092, 0.092, 0.208, 0.188]. The parent
            // and free axis give the solver its alignment constraint, and only dimensioned views
            // carry the comfort reserve.
            items.Add(new ViewPlacementSolver.Item
            {
                Id = id,
                Outline = [outline[0] - held.Left, outline[1] - held.Bottom, outline[2] + held.Right, outline[3] + held.Top],
                ParentId = ResolveAlignmentParent(step, viewsByPlannedId),
                Axis = DeriveFreeAxis(step, viewsByPlannedId, view),
                Locked = locked,
                AnnotationReserveMetres = ViewCarriesDimensions(step) ? comfortReserveMetres : 0,
                CentreFidelity = ViewCenterSources.Fidelity(step.Spec.CenterSource),
            });
        }

        return items;
    }

    /// <summary>
    /// A held centre source only locks a view when a planned centre of at least two values exists
    /// to hold.
    /// </summary>
    private static bool HoldsItsPlannedCentre(ViewExecutionPlanner.Step step) =>
        ViewCenterSources.IsHeld(step.Spec.CenterSource) && step.Spec.NormalizedCenter is { Length: >= 2 };

    /// <summary>
    /// The same test decides which views keep the sheet scale in StepPictorialViewsDown.
    /// </summary>
    private static bool ViewCarriesDimensions(ViewExecutionPlanner.Step step) =>
        DrawingLayoutConstants.CarriesAnnotationLane(step.Spec);

    /// <summary>
    /// ResolveParentId is given a membership test on the live views along with the creation intent
    /// and the planned parent id.
    /// </summary>
    private static string? ResolveAlignmentParent(
        ViewExecutionPlanner.Step step,
        IReadOnlyDictionary<string, IView> viewsByPlannedId) =>
        ViewAlignmentPolicy.ResolveParentId(step.Spec.CreationIntent, step.Spec.ParentViewId, viewsByPlannedId.ContainsKey);

    private static ViewPlacementSolver.FreeAxis DeriveFreeAxis(
        ViewExecutionPlanner.Step step,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        IView view)
    {
        // A view with no resolved parent is free on both axes.
        var parentId = ResolveAlignmentParent(step, viewsByPlannedId);
        if (parentId is null)
            return ViewPlacementSolver.FreeAxis.Both;

        try
        {
            // The view's centre and its parent's centre are both read. The parent id came from
            // ResolveParentId through ContainsKey, so the indexer looks up a key that test
            // accepted.
            return ViewAlignmentPolicy.DeriveFreeAxis(
                step.Spec.SectionDirection,
                view.Position as double[],
                viewsByPlannedId[parentId].Position as double[]);
        }
        catch
        {
            // Position unreadable — treat the view as free on both axes.
        }

        // Reached only when reading a position threw.
        return ViewPlacementSolver.FreeAxis.Both;
    }

    // ---------------------------------------------------------------------------- residual overlaps

    /// <summary>
    /// Moves one view of each pair that stands closer than the minimum gap until no movable pair is
    /// left. Returns the number of separations that landed.
    /// </summary>
    public static int SeparateResidualOverlaps(
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        IReadOnlyList<ViewExecutionPlanner.Step> executedSteps,
        double sheetW,
        double sheetH,
        IReadOnlyList<double[]> keepOuts,
        double[] drawableArea,
        List<string> warnings,
        ISet<string>? lockedIds = null)
    {
        // Without a drawable area of four values, the whole paper is the bound for every
        // separating move.
        var bounds = drawableArea is { Length: >= 4 } ? drawableArea : RectGeometry.Paper(sheetW, sheetH);
        // Counts separations that were verified on the sheet, including those that needed an
        // alignment release.
        var separated = 0;
        // Holds the MoveKey of each (fixed, moving) orientation that failed, so no orientation is
        // tried twice and the search for a movable pair runs out.
        var skipped = new HashSet<string>(StringComparer.Ordinal);

        // At most n² + 1 passes, where n is the number of executed steps. For example, 4 steps
        // allow 17 passes, and each pass handles one pair.
        for (var pass = 0; pass < executedSteps.Count * executedSteps.Count + 1; pass++)
        {
            // Outlines are re-read on every pass, because the previous pass may have moved a view.
            var states = executedSteps
                .Where(step => !string.IsNullOrWhiteSpace(step.Spec.Id) && viewsByPlannedId.ContainsKey(step.Spec.Id))
                .Select(step =>
                {
                    var view = viewsByPlannedId[step.Spec.Id!];
                    double[]? outline = null;
                    try { outline = view.GetOutline() as double[]; }
                    catch { /* no readable outline — the view is left out */ }
                    return (Step: step, View: view, Outline: outline);
                })
                .Where(state => state.Outline is { Length: >= 4 })
                .ToList();

            // Stops when no pair closer than the minimum gap is left that may still be moved.
            if (FindMovableOverlap(states, lockedIds, skipped) is not { } pair)
                break;

            var fixedState = pair.Item1;
            var movingState = pair.Item2;
            var axis = DeriveFreeAxis(movingState.Step, viewsByPlannedId, movingState.View);
            // Every view except the moving one, the fixed one included, is an obstacle the shifted
            // outline must not intersect.
            var others = states
                .Where(state => !ReferenceEquals(state.Step, movingState.Step))
                .Select(state => state.Outline!)
                .ToList();
            // When one of the pair is aligned to the other, the side it stands on is kept;
            // otherwise heldSide is null.
            var heldSide = SideHeldBetween(movingState, fixedState, viewsByPlannedId);
            // Passing a null gap uses MinViewGapMetres. Candidates are limited to the moving
            // view's free axis.
            var offset = ResidualOverlapOffset(fixedState.Outline!, movingState.Outline!, axis, bounds, keepOuts, null, others, heldSide);
            // A view with no planned id is named by DrawingViewNames for the warnings.
            var movingId = movingState.Step.Spec.Id ?? DrawingViewNames.OrPlaceholder(movingState.View);

            if (offset is null)
            {
                // With no candidate on the aligned axis, ReleasedOntoAFreeAxis tries both axes
                // with the alignment released. If that fails too, this orientation is skipped.
                if (ReleasedOntoAFreeAxis(movingState, movingId, fixedState, bounds, keepOuts, others, axis, warnings))
                    separated++;
                else
                    skipped.Add(MoveKey(fixedState, movingState));
                continue;
            }

            // Each failure below records the orientation as skipped, so the next pass moves on to
            // another pair.
            if (!TryReadPosition(movingState.View, out var before, out var readFault))
            {
                warnings.Add(
                    $"placement: {movingId}: its centre could not be read while separating a residual " +
                    $"overlap ({readFault}) — this overlap was left on the sheet");
                skipped.Add(MoveKey(fixedState, movingState));
                continue;
            }

            // Offsets are added to the centre read just now, not to the centre at the start of the
            // pass.
            var target = new[] { before[0] + offset[0], before[1] + offset[1] };
            try
            {
                movingState.View.Position = target;
            }
            catch (Exception ex)
            {
                warnings.Add(
                    $"placement: {movingId}: the separating move to {Centre(target)} threw " +
                    $"({ex.GetType().Name}: {ex.Message}) — it is still at {Centre(before)}");
                skipped.Add(MoveKey(fixedState, movingState));
                continue;
            }

            if (!TryReadPosition(movingState.View, out var actual, out var readBackFault))
            {
                warnings.Add(
                    $"placement: {movingId}: the separating move to {Centre(target)} was written but its " +
                    $"centre could not be read back ({readBackFault}) — treat its placement as unverified");
                skipped.Add(MoveKey(fixedState, movingState));
                continue;
            }

            if (Matches(actual, target))
            {
                separated++;
                continue;
            }

            // SolidWorks held one axis: retry along the other one when it is not already the free axis.
            var refused = RefusedAxis(before, target, actual);
            var perpendicular = PerpendicularTo(refused);
            // There is nothing new to try when the refusal is not a single axis, or when the free
            // axis is the one this move was already limited to.
            if (perpendicular is not { } freeAxis || axis == freeAxis)
            {
                warnings.Add(
                    $"placement: {movingId}: SolidWorks did not take the separating move — asked " +
                    $"for {Centre(target)}, read back {Centre(actual)}");
                skipped.Add(MoveKey(fixedState, movingState));
                continue;
            }

            warnings.Add(
                $"placement: {movingId}: SolidWorks holds it on {AxisName(refused)} — asked for {Centre(target)}, read back {Centre(actual)}; separating along {AxisName(freeAxis)} " +
                "instead, which is the axis its alignment leaves free");
            // First a separation limited to the axis SolidWorks allows; failing that, the
            // alignment is released for detail and auxiliary views only.
            if (TrySeparateAlong(freeAxis, fixedState, movingState, states, bounds, keepOuts, movingId, heldSide, warnings)
                || ReleaseAlignmentAsLastResort(movingState, movingId, target, warnings))
            {
                separated++;
            }
            else
            {
                skipped.Add(MoveKey(fixedState, movingState));
            }
        }

        return separated;
    }

    private static bool ReleasedOntoAFreeAxis(
        (ViewExecutionPlanner.Step Step, IView View, double[]? Outline) movingState,
        string movingId,
        (ViewExecutionPlanner.Step Step, IView View, double[]? Outline) fixedState,
        double[] bounds,
        IReadOnlyList<double[]>? keepOuts,
        IReadOnlyList<double[]> others,
        ViewPlacementSolver.FreeAxis axis,
        List<string> warnings)
    {
        // A view already free on both axes had both tried, so releasing its alignment could open
        // nothing new.
        if (axis == ViewPlacementSolver.FreeAxis.Both)
            return false;

        // Both axes and no held side, because releasing the alignment lifts the side constraint
        // too.
        var offset = ResidualOverlapOffset(
            fixedState.Outline!, movingState.Outline!, ViewPlacementSolver.FreeAxis.Both, bounds, keepOuts, null, others, null);
        if (offset is null)
            return false;

        // An unreadable centre ends the attempt without its own warning; the caller then skips the
        // orientation.
        if (!TryReadPosition(movingState.View, out var before, out _))
            return false;

        var target = new[] { before[0] + offset[0], before[1] + offset[1] };
        // Only detail and auxiliary views get past this call; other kinds return false with their
        // own warning.
        if (!ReleaseAlignmentAsLastResort(movingState, movingId, target, warnings))
            return false;

        warnings.Add(
            $"placement: {movingId}: nothing along {AxisName(axis)} — the only axis its alignment " +
            $"leaves free — clears '{fixedState.Step.Spec.Id}', but {Centre(target)} does once the alignment " +
            "is released");
        return true;
    }

    private static bool ReleaseAlignmentAsLastResort(
        (ViewExecutionPlanner.Step Step, IView View, double[]? Outline) movingState,
        string movingId,
        double[] target,
        List<string> warnings)
    {
        var kind = movingState.Step.Spec.Kind;
        // Kinds outside the releasable list stay aligned, and the overlap stays on the sheet.
        if (!AlignmentReleasableKinds.Contains(kind ?? "", StringComparer.OrdinalIgnoreCase))
        {
            warnings.Add(
                $"placement: {movingId}: no separating move along the axis its alignment leaves free " +
                $"clears its neighbours, and a {kind ?? "view"} stays aligned to its parent by convention — " +
                "the overlap is on the sheet");
            return false;
        }

        if (!TryReleaseAlignmentAndPlace(movingState.View, movingId, kind, target, warnings))
            return false;

        warnings.Add(
            "placement: " + movingId + ": its alignment to its parent was released so it could move clear — no position on the aligned axis " +
            "separated it, and an overlapping view is worse than an unaligned one. It no longer lines up with its parent; re-align it by hand " +
            "if the reader needs that relationship");
        return true;
    }

    /// <summary>The one axis SolidWorks refused to move along, or null when it is not exactly one.</summary>
    internal static ViewPlacementSolver.FreeAxis? RefusedAxis(double[]? before, double[]? asked, double[]? actual)
    {
        // Any position with fewer than two values means no axis can be named.
        if (before is not { Length: >= 2 } || asked is not { Length: >= 2 } || actual is not { Length: >= 2 })
            return null;

        // An axis counts as refused when the ask moved it by more than LoweringStepMetres and the
        // read-back moved it by at most that. For example, before (0.10, 0.10), asked (0.12,
        // 0.10), read (0.10, 0.10) gives X refused and Y not, so the result is X.
        var refusedX = Math.Abs(asked[0] - before[0]) > LoweringStepMetres && Math.Abs(actual[0] - before[0]) <= LoweringStepMetres;
        var refusedY = Math.Abs(asked[1] - before[1]) > LoweringStepMetres && Math.Abs(actual[1] - before[1]) <= LoweringStepMetres;
        // Exactly one refused axis is named; when both or neither are refused, the result is null.
        if (refusedX != refusedY)
            return refusedX ? ViewPlacementSolver.FreeAxis.X : ViewPlacementSolver.FreeAxis.Y;

        return null;
    }

    /// <summary>
    /// Both and null have no perpendicular, so they map to null.
    /// </summary>
    internal static ViewPlacementSolver.FreeAxis? PerpendicularTo(ViewPlacementSolver.FreeAxis? axis) => axis switch
    {
        ViewPlacementSolver.FreeAxis.X => ViewPlacementSolver.FreeAxis.Y,
        ViewPlacementSolver.FreeAxis.Y => ViewPlacementSolver.FreeAxis.X,
        _ => null,
    };

    /// <summary>
    /// Turns an axis into "X", "Y" or "no axis" for the warnings.
    /// </summary>
    private static string AxisName(ViewPlacementSolver.FreeAxis? axis) => axis switch
    {
        ViewPlacementSolver.FreeAxis.X => "X",
        ViewPlacementSolver.FreeAxis.Y => "Y",
        _ => "no axis",
    };

    private static bool TrySeparateAlong(
        ViewPlacementSolver.FreeAxis axis,
        (ViewExecutionPlanner.Step Step, IView View, double[]? Outline) fixedState,
        (ViewExecutionPlanner.Step Step, IView View, double[]? Outline) movingState,
        IReadOnlyList<(ViewExecutionPlanner.Step Step, IView View, double[]? Outline)> states,
        double[] bounds,
        IReadOnlyList<double[]>? keepOuts,
        string movingId,
        HeldSide? heldSide,
        List<string> warnings)
    {
        // Obstacles are rebuilt from the same pass snapshot the caller used, so views moved in
        // this pass are not re-measured.
        var others = states
            .Where(state => !ReferenceEquals(state.Step, movingState.Step))
            .Select(state => state.Outline!)
            .ToList();
        // Same search as the caller's, but limited to the axis SolidWorks leaves free and still
        // keeping the held side.
        var offset = ResidualOverlapOffset(fixedState.Outline!, movingState.Outline!, axis, bounds, keepOuts, null, others, heldSide);
        if (offset is null)
        {
            warnings.Add(
                $"placement: {movingId}: no separating move along {AxisName(axis)} clears its " +
                "neighbours and the sheet margins, so the overlap was left on the sheet");
            return false;
        }

        if (!TryReadPosition(movingState.View, out var before, out var readFault))
        {
            warnings.Add(
                $"placement: {movingId}: its centre could not be read before the {AxisName(axis)} " +
                $"separating move ({readFault}) — the overlap was left on the sheet");
            return false;
        }

        var target = new[] { before[0] + offset[0], before[1] + offset[1] };
        try
        {
            movingState.View.Position = target;
        }
        catch (Exception ex)
        {
            warnings.Add(
                $"placement: {movingId}: the {AxisName(axis)} separating move to {Centre(target)} threw " +
                $"({ex.GetType().Name}: {ex.Message}) — it is still at {Centre(before)}");
            return false;
        }

        if (!TryReadPosition(movingState.View, out var actual, out var readBackFault))
        {
            warnings.Add(
                $"placement: {movingId}: the {AxisName(axis)} separating move to {Centre(target)} was " +
                $"written but its centre could not be read back ({readBackFault}) — treat it as unverified");
            return false;
        }

        // If this move also misses, the view is left where the read-back found it.
        if (!Matches(actual, target))
        {
            warnings.Add(
                $"placement: {movingId}: SolidWorks took neither axis — asked for {Centre(target)} " +
                $"along {AxisName(axis)}, read back {Centre(actual)}");
            return false;
        }

        return true;
    }

    // When one of the pair is aligned to the other, the side it is held on must be kept.
    private static HeldSide? SideHeldBetween(
        (ViewExecutionPlanner.Step Step, IView View, double[]? Outline) moving,
        (ViewExecutionPlanner.Step Step, IView View, double[]? Outline) fixedState,
        IReadOnlyDictionary<string, IView> viewsByPlannedId)
    {
        (ViewExecutionPlanner.Step Step, IView View, double[]? Outline)? aligned =
            IsAlignedTo(moving.Step, fixedState.Step, viewsByPlannedId) ? moving
            : IsAlignedTo(fixedState.Step, moving.Step, viewsByPlannedId) ? fixedState
            : null;
        // Neither view resolves the other as its alignment parent, so no side constraint applies.
        if (aligned is not { } child)
            return null;

        // The side is measured from the aligned one's free axis, whichever of the two it is.
        return HeldSide.Between(moving.Outline!, fixedState.Outline!, DeriveFreeAxis(child.Step, viewsByPlannedId, child.View));
    }

    /// <summary>
    /// True when the child's resolved alignment parent equals the parent's planned id, ignoring
    /// case.
    /// </summary>
    private static bool IsAlignedTo(
        ViewExecutionPlanner.Step child,
        ViewExecutionPlanner.Step parent,
        IReadOnlyDictionary<string, IView> viewsByPlannedId) =>
        string.Equals(ResolveAlignmentParent(child, viewsByPlannedId), parent.Spec.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Orders the two ids ordinally so that both orders give the same key; for example, ("top",
    /// "front") and ("front", "top") both give "front|top". Null ids count as empty.
    /// </summary>
    private static string PairKey(string? first, string? second) =>
        string.CompareOrdinal(first ?? "", second ?? "") > 0 ? second + "|" + first : first + "|" + second;

    private static ((ViewExecutionPlanner.Step Step, IView View, double[]? Outline), (ViewExecutionPlanner.Step Step, IView View, double[]? Outline))? FindMovableOverlap(
        IReadOnlyList<(ViewExecutionPlanner.Step Step, IView View, double[]? Outline)> states,
        ISet<string>? lockedIds,
        ISet<string>? skipPairs = null)
    {
        // Pairs are scanned in state order, i before j, and the first qualifying pair wins.
        for (var i = 0; i < states.Count; i++)
        {
            for (var j = i + 1; j < states.Count; j++)
            {
                var first = states[i];
                var second = states[j];
                // Only pairs nearer than the minimum gap are candidates; pairs farther apart than
                // the gap are never touched.
                if (!CloserThanMinimumGap(first.Outline!, second.Outline!))
                    continue;
                if (skipPairs is not null && skipPairs.Contains(PairKey(first.Step.Spec.Id, second.Step.Spec.Id)))
                    continue;
                // Both views locked means the pair cannot be moved at all.
                if (PreferMovingSecond(first.Step.Spec.Id, second.Step.Spec.Id, lockedIds, first.Step.Spec.CenterSource, second.Step.Spec.CenterSource) is not { } moveSecond)
                    continue;

                // (fixed, moving): the preferred orientation first, then the other one.
                var preferred = moveSecond ? (first, second) : (second, first);
                // Items of each pair are (fixed, moving). The preferred orientation is returned
                // unless it already failed.
                if (skipPairs is null || !skipPairs.Contains(MoveKey(preferred.Item1, preferred.Item2)))
                    return preferred;

                var fallback = moveSecond ? (second, first) : (first, second);
                // The reverse orientation is offered only when the view it would move is not
                // locked.
                if (lockedIds is not null && lockedIds.Contains(fallback.Item2.Step.Spec.Id ?? ""))
                    continue;
                if (skipPairs is null || !skipPairs.Contains(MoveKey(fallback.Item1, fallback.Item2)))
                    return fallback;
            }
        }

        return null;
    }

    /// <summary>
    /// The threshold is MinViewGapMetres; the default arrangement uses its own comfort gap instead.
    /// </summary>
    internal static bool CloserThanMinimumGap(double[] first, double[] second) =>
        RectGeometry.CloserThan(first, second, DrawingLayoutConstants.MinViewGapMetres);

    /// <summary>
    /// Which of two views should move: never a locked one, otherwise the one whose centre has the
    /// lower fidelity, otherwise the second. Null when both are locked.
    /// </summary>
    internal static bool? PreferMovingSecond(
        string? firstId,
        string? secondId,
        ISet<string>? lockedIds,
        string? firstCenterSource = null,
        string? secondCenterSource = null)
    {
        // A null id is never treated as locked.
        var firstLocked = firstId is not null && (lockedIds?.Contains(firstId) ?? false);
        var secondLocked = secondId is not null && (lockedIds?.Contains(secondId) ?? false);
        if (firstLocked && secondLocked)
            return null;
        // The locked view stays put; when only one is locked, the other one moves.
        if (secondLocked)
            return false;
        if (firstLocked)
            return true;

        var firstFidelity = ViewCenterSources.Fidelity(firstCenterSource);
        var secondFidelity = ViewCenterSources.Fidelity(secondCenterSource);
        // The view whose centre source has the lower fidelity moves. For example, first at
        // fidelity 2 and second at 0 gives true, so the second moves. Equal fidelities fall
        // through to moving the second.
        if (firstFidelity != secondFidelity)
            return secondFidelity < firstFidelity;

        return true;
    }

    // ---------------------------------------------------------------------------- border settling

    /// <summary>Pulls every view that crosses the drawable area back inside it, when nothing is in the way.</summary>
    public static int SettleIntoDrawableArea(
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        IReadOnlyDictionary<string, double[]> outlines,
        double[]? drawableArea,
        IReadOnlyList<double[]>? keepOuts,
        List<string> warnings)
    {
        // Without a drawable area of four values there is nothing to settle into, so nothing
        // moves.
        if (drawableArea is not { Length: >= 4 })
            return 0;

        // Where each view stands now; a view that has been settled is checked at its new place.
        var current = outlines.ToDictionary(entry => entry.Key, entry => entry.Value);
        // Counts views verified inside the border, whether pulled straight in or slid along their
        // parent's axis.
        var settled = 0;
        // Each view is measured from its passed-in outline. Blockers are checked against current,
        // which already holds the new places of views settled earlier in this loop.
        foreach (var (id, outline) in outlines)
        {
            // A view already inside the area, or one with no live view, is left alone.
            if (RectGeometry.Contains(drawableArea, outline) || !viewsByPlannedId.TryGetValue(id, out var view))
                continue;

            // A view wider or taller than the area cannot fit by any offset, so no move is tried.
            if (RectGeometry.Width(outline) > RectGeometry.Width(drawableArea) || RectGeometry.Height(outline) > RectGeometry.Height(drawableArea))
            {
                warnings.Add(
                    $"placement: {id} is larger than the drawable area " +
                    $"({Millimetres(RectGeometry.Width(outline))} x {Millimetres(RectGeometry.Height(outline))} mm " +
                    $"against {Millimetres(RectGeometry.Width(drawableArea))} x {Millimetres(RectGeometry.Height(drawableArea))} mm) — no move brings it inside the border; " +
                    "it needs a smaller scale or its own sheet");
                continue;
            }

            // OffsetInto gives the translation that brings the outline inside the drawable area.
            var offset = RectGeometry.OffsetInto(outline, drawableArea);
            // The shifted outline must not intersect another view's current outline or any
            // keep-out; FirstBlocker skips the moving view's own entry.
            var blocker = FirstBlocker(id, Shift(outline, offset), current, keepOuts);
            if (blocker is not null)
            {
                warnings.Add(
                    $"placement: {id} crosses the border safe area and the move that would bring it inside " +
                    $"runs into {blocker} — it ships outside the border");
                continue;
            }

            if (!TryReadPosition(view, out var before, out var readFault))
            {
                warnings.Add(
                    $"placement: {id} crosses the border safe area and its centre could not be read " +
                    $"({readFault}) — it ships outside the border");
                continue;
            }

            var target = new[] { before[0] + offset[0], before[1] + offset[1] };
            try
            {
                view.Position = target;
            }
            catch (Exception ex)
            {
                warnings.Add(
                    $"placement: {id}: the border-settling move to {Centre(target)} threw " +
                    $"({ex.GetType().Name}: {ex.Message}) — it is still at {Centre(before)}");
                continue;
            }

            if (!TryReadPosition(view, out var actual, out var readBackFault))
            {
                warnings.Add(
                    $"placement: {id}: the border-settling move to {Centre(target)} could not be read " +
                    $"back ({readBackFault}) — treat it as unverified");
            }
            else if (!Matches(actual, target))
            {
                // SolidWorks held the view on one axis, so it is slid along the other. Current is
                // then updated from a fresh read whether or not the slide succeeded, so later
                // blocker checks see where the view really is.
                if (SlideAlongItsAxis(view, id, outline, before, actual, drawableArea, current, keepOuts, warnings))
                    settled++;
                if (TryReadPosition(view, out var after, out _))
                    current[id] = Shift(outline, [after[0] - before[0], after[1] - before[1]]);
            }
            else
            {
                warnings.Add(
                    $"placement: {id} was pulled {Millimetres(Math.Abs(offset[0]))}/{Millimetres(Math.Abs(offset[1]))} mm back inside the border safe area after the " +
                    "sections and annotations were in");
                // Current is updated with the planned offset, since the read-back matched it.
                current[id] = Shift(outline, offset);
                settled++;
            }
        }

        return settled;
    }

    // A view held on its parent's axis can still slide along that axis.
    private static bool SlideAlongItsAxis(
        IView view,
        string id,
        double[] outline,
        double[] position,
        double[] actual,
        double[] drawableArea,
        IReadOnlyDictionary<string, double[]> outlines,
        IReadOnlyList<double[]>? keepOuts,
        List<string> warnings)
    {
        // AxisTaken works out which axis SolidWorks let the view move on from the before and
        // read-back centres; a null result means no slide is tried.
        var axisTaken = AlignedViewSlide.AxisTaken(position, actual);
        // Containing gives a slide along that axis that brings the outline inside the area, or
        // null when none does.
        var slide = axisTaken is not null ? AlignedViewSlide.Containing(outline, drawableArea, axisTaken) : null;
        if (slide is null)
        {
            warnings.Add(
                $"placement: {id}: SolidWorks holds it on its parent's axis and no slide along that axis " +
                $"brings it inside the border (read back {Centre(actual)}) — it ships outside the border");
            return false;
        }

        // The slide runs into the same blocker test as the straight move.
        var blocker = FirstBlocker(id, Shift(outline, slide), outlines, keepOuts);
        if (blocker is not null)
        {
            warnings.Add(
                $"placement: {id}: the slide along its parent's axis that would bring it inside the border " +
                $"runs into {blocker} — it ships outside the border");
            return false;
        }

        var target = new[] { position[0] + slide[0], position[1] + slide[1] };
        // ViewPositionWriter.Place writes the move and reports its own failures; a false result
        // ends the attempt without a second warning here.
        if (!ViewPositionWriter.Place(view, target[0], target[1], "placement: " + id, "the slide along its parent's axis", warnings))
            return false;

        warnings.Add(
            $"placement: {id} was slid {Millimetres(Math.Abs(slide[0]))}/{Millimetres(Math.Abs(slide[1]))} mm " +
            "along the axis its parent holds it on, back inside the border safe area");
        return true;
    }

    /// <summary>
    /// Translates a [minX, minY, maxX, maxY] rectangle. For example, [0.1, 0.1, 0.2, 0.2] shifted
    /// by (0.05, 0) gives [0.15, 0.1, 0.25, 0.2].
    /// </summary>
    private static double[] Shift(double[] rect, double[] offset) =>
        [rect[0] + offset[0], rect[1] + offset[1], rect[2] + offset[0], rect[3] + offset[1]];

    private static string? FirstBlocker(
        string movingId,
        double[] shifted,
        IReadOnlyDictionary<string, double[]> outlines,
        IReadOnlyList<double[]>? keepOuts)
    {
        // Returns the id of the first view whose outline intersects the shifted one. Only
        // intersection is tested here, so no gap is required.
        foreach (var (id, outline) in outlines)
        {
            if (!string.Equals(id, movingId, StringComparison.OrdinalIgnoreCase) && RectGeometry.Intersect(shifted, outline))
                return id;
        }

        if (keepOuts is not null && keepOuts.Any(zone => zone is { Length: >= 4 } && RectGeometry.Intersect(shifted, zone)))
            return "the title block/table keep-out";

        return null;
    }

    /// <summary>
    /// Invariant culture with at most one decimal, so 12.34 mm is written as "12.3" under any
    /// locale.
    /// </summary>
    private static string Millimetres(double metres) =>
        UnitConvert.MetersToMm(metres).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Adds the moving id to the pair key, so a failed orientation does not block the reverse one.
    /// For example, "front|top move:top" blocks only moving the top view.
    /// </summary>
    private static string MoveKey(
        (ViewExecutionPlanner.Step Step, IView View, double[]? Outline) fixedState,
        (ViewExecutionPlanner.Step Step, IView View, double[]? Outline) movingState) =>
        PairKey(fixedState.Step.Spec.Id, movingState.Step.Spec.Id) + " move:" + movingState.Step.Spec.Id;

    // Candidate shifts along one axis, from the shift that just clears the neighbour out to the sheet edge.
    private static void AddSeparationRun(List<double[]> into, bool horizontal, double clearingShift, double roomToTheEdge, double step)
    {
        // The step carries the sign of the clearing shift, so the run heads toward the edge on
        // that side.
        var increment = clearingShift < 0 ? -step : step;
        // Candidates run from the clearing shift out to the room left before the edge. A clearing
        // shift larger than that room adds no candidates.
        for (var shift = clearingShift; Math.Abs(shift) <= Math.Abs(roomToTheEdge); shift += increment)
        {
            into.Add(horizontal ? [shift, 0] : [0, shift]);
        }
    }

    /// <summary>
    /// The smallest shift along the free axis (or both) that clears the fixed outline by the gap,
    /// stays inside the bounds and off keep-outs and other views, and keeps any held side.
    /// </summary>
    internal static double[]? ResidualOverlapOffset(
        double[] fixedOutline,
        double[] movingOutline,
        ViewPlacementSolver.FreeAxis axis,
        double[] bounds,
        IReadOnlyList<double[]>? keepOuts,
        double? gapMetres = null,
        IReadOnlyList<double[]>? others = null,
        HeldSide? heldSide = null)
    {
        // The gap doubles as the step between candidates, so the shifts are multiples of the gap
        // beyond the first clearing one.
        var gap = gapMetres ?? DrawingLayoutConstants.MinViewGapMetres;
        var candidates = new List<double[]>();

        if (axis is ViewPlacementSolver.FreeAxis.Both or ViewPlacementSolver.FreeAxis.X)
        {
            // Right run: the shift that puts the moving view's left edge one gap past the fixed
            // view's right edge. For example, fixed [0, 0, 0.1, 0.1], moving [0.09, 0, 0.19, 0.1],
            // a gap of 0.01 and bounds [0, 0, 0.4, 0.3] give shifts 0.02, 0.03 and so on up to
            // 0.21. The left run needs -0.2 against 0.09 of room and adds none.
            AddSeparationRun(candidates, true, fixedOutline[2] + gap - movingOutline[0], bounds[2] - movingOutline[2], gap);
            AddSeparationRun(candidates, true, fixedOutline[0] - gap - movingOutline[2], bounds[0] - movingOutline[0], gap);
        }

        if (axis is ViewPlacementSolver.FreeAxis.Both or ViewPlacementSolver.FreeAxis.Y)
        {
            // The same two runs vertically, above and below the fixed outline.
            AddSeparationRun(candidates, false, fixedOutline[3] + gap - movingOutline[1], bounds[3] - movingOutline[3], gap);
            AddSeparationRun(candidates, false, fixedOutline[1] - gap - movingOutline[3], bounds[1] - movingOutline[1], gap);
        }

        // The candidates are ordered by total shift, X plus Y. OrderBy is stable, so ties keep the
        // order they were added: right, left, up, down. The first candidate that passes every
        // check wins.
        return candidates
            .OrderBy(offset => Math.Abs(offset[0]) + Math.Abs(offset[1]))
            .FirstOrDefault(offset =>
            {
                var shifted = new[]
                {
                    movingOutline[0] + offset[0], movingOutline[1] + offset[1],
                    movingOutline[2] + offset[0], movingOutline[3] + offset[1],
                };
                // The shifted outline must stay inside the bounds.
                if (shifted[0] < bounds[0] || shifted[1] < bounds[1] || shifted[2] > bounds[2] || shifted[3] > bounds[3])
                    return false;
                if (keepOuts is not null && keepOuts.Any(keepOut => keepOut is { Length: >= 4 } && RectGeometry.Intersect(shifted, keepOut)))
                    return false;
                if (others is not null && others.Any(other => other is { Length: >= 4 } && RectGeometry.Intersect(shifted, other)))
                    return false;
                // A held side, when present, must still be held after the shift; with none, any
                // position that passed the other checks is accepted.
                return heldSide is not { } held || held.HeldBy(shifted, fixedOutline);
            });
    }

    // ---------------------------------------------------------------------------- sheet-scale links

    /// <summary>Links the views that should follow the sheet scale, then rebuilds once.</summary>
    public static void NormalizeSheetScaleLinks(
        IModelDoc2 drawingModelDoc,
        List<ViewExecutionPlanner.Step> executedSteps,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        double effectiveSheetScale,
        bool sheetScaleApplied,
        List<string> warnings)
    {
        // Nothing is linked unless the sheet scale was applied and is positive.
        if (!sheetScaleApplied || effectiveSheetScale <= 0)
            return;

        var linked = 0;
        foreach (var step in executedSteps)
        {
            var id = step.Spec.Id;
            if (string.IsNullOrWhiteSpace(id) || !viewsByPlannedId.TryGetValue(id, out var view))
                continue;

            double viewScale;
            // A view whose scale cannot be read is left unlinked without a warning.
            try { viewScale = view.ScaleDecimal; }
            catch { continue; }

            // SheetScaleLinkPolicy decides from the planned scale, the sheet scale and the view's
            // current scale.
            if (!SheetScaleLinkPolicy.ShouldLinkToSheetScale(step.Spec.Scale, effectiveSheetScale, viewScale, sheetScaleApplied))
                continue;

            try
            {
                // UseSheetScale takes an integer flag; 1 ties the view to the sheet scale.
                view.UseSheetScale = 1;
                linked++;
            }
            catch (Exception ex)
            {
                warnings.Add(id + ": could not link to sheet scale: " + ex.Message);
            }
        }

        if (linked > 0)
        {
            // A single rebuild follows all the links, and only when at least one link succeeded.
            DrawingRebuild.After(
                drawingModelDoc,
                $"{linked} view(s) were linked to the sheet scale",
                "those views may keep their old scale until the next rebuild",
                warnings);
        }
    }

    // ---------------------------------------------------------------------------- default arrangement

    internal static ProjectionSide Opposite(ProjectionSide side) => side switch
    {
        ProjectionSide.Left => ProjectionSide.Right,
        ProjectionSide.Right => ProjectionSide.Left,
        ProjectionSide.Above => ProjectionSide.Below,
        ProjectionSide.Below => ProjectionSide.Above,
        ProjectionSide.None => ProjectionSide.None,
        _ => throw new ArgumentOutOfRangeException(nameof(side)),
    };

    /// <summary>
    /// The side of its parent a view belongs on: a stated section direction as given, otherwise the
    /// projection of its kind (first angle puts it on the far side).
    /// </summary>
    internal static ProjectionSide SideOf(string? kind, string? sectionDirection, bool firstAngle)
    {
        // A stated section direction overrides the projection of the view's kind.
        var stated = sectionDirection switch
        {
            "right_of" => ProjectionSide.Right,
            "left_of" => ProjectionSide.Left,
            "above" => ProjectionSide.Above,
            "below" => ProjectionSide.Below,
            _ => ProjectionSide.None,
        };
        if (stated != ProjectionSide.None)
            return stated;

        var projected = DrawingViewKinds.Is(kind, "top") ? ProjectionSide.Above
            : DrawingViewKinds.Is(kind, "bottom") ? ProjectionSide.Below
            : DrawingViewKinds.Is(kind, "right") ? ProjectionSide.Right
            : DrawingViewKinds.Is(kind, "left") ? ProjectionSide.Left
            : ProjectionSide.None;
        // For example, a "top" view goes above its parent in third angle and below it in first
        // angle. A kind with no projected side stays None either way.
        return firstAngle ? Opposite(projected) : projected;
    }

    /// <summary>The side of its parent a view stands on now, by the larger centre offset.</summary>
    internal static ProjectionSide MeasuredSide(double[] box, double[] parentBox)
    {
        // The offset is between the two box centres.
        var dx = RectGeometry.CentreX(box) - RectGeometry.CentreX(parentBox);
        var dy = RectGeometry.CentreY(box) - RectGeometry.CentreY(parentBox);
        // Within LoweringStepMetres on both axes, the view is treated as centred on its parent and
        // no side is measured.
        if (Math.Abs(dx) <= LoweringStepMetres && Math.Abs(dy) <= LoweringStepMetres)
            return ProjectionSide.None;

        // The larger offset decides the side, and a tie goes to the horizontal. For example, dx =
        // 0.05 and dy = 0.02 give Right, and dx = -0.03 with dy = 0.03 gives Left.
        if (Math.Abs(dx) >= Math.Abs(dy))
            return dx >= 0 ? ProjectionSide.Right : ProjectionSide.Left;

        return dy >= 0 ? ProjectionSide.Above : ProjectionSide.Below;
    }

    /// <summary>
    /// The first arrangement that fits, trying the pictorial in its corner before without it, and
    /// each spacing the arrangement offers. Returns offsets per view id, or null.
    /// </summary>
    internal static Dictionary<string, double[]>? Arrange(
        IReadOnlyList<ArrangedView> views,
        bool firstAngle,
        double[]? drawableArea,
        IReadOnlyList<double[]>? keepOuts,
        double gapMetres,
        DefaultViewArrangement? arrangement)
    {
        // Without a drawable area of four values there is no free space to arrange in.
        if (drawableArea is not { Length: >= 4 })
            return null;

        // With no arrangement, the only spacing tried is ViewSpacing.Standard.
        IEnumerable<ViewSpacing> spacings =
            arrangement?.ClosingUp(RectGeometry.Width(drawableArea), RectGeometry.Height(drawableArea))
            ?? new[] { ViewSpacing.Standard };
        // With an arrangement, the pictorial-in-its-corner layout is tried first, then the plain
        // centred layout.
        DefaultViewArrangement?[] corners = arrangement is not null ? [arrangement, null] : [null];

        // SelectMany and FirstOrDefault are lazy, so the search stops at the first
        // corner-and-spacing pair that yields offsets.
        return corners
            .SelectMany(cornersThePictorial => spacings.Select(spacing =>
                SolveArrangement(views, firstAngle, drawableArea, keepOuts, gapMetres, spacing, cornersThePictorial)))
            .FirstOrDefault(offsets => offsets is not null);
    }

    /// <summary>
    /// Builds one candidate arrangement and returns an offset per movable view id, or null when
    /// this layout does not apply or does not fit. The views are seated around an anchor one parent
    /// at a time, the group is seated on the sheet, and the leftover parentless views each go to
    /// their nearest free spot.
    /// </summary>
    internal static Dictionary<string, double[]>? SolveArrangement(
        IReadOnlyList<ArrangedView>? views,
        bool firstAngle,
        double[]? drawableArea,
        IReadOnlyList<double[]>? keepOuts,
        double gapMetres,
        ViewSpacing spacing,
        DefaultViewArrangement? cornersThePictorial = null)
    {
        // No views, or no drawable area, gives no arrangement.
        if (views is not { Count: > 0 } || drawableArea is not { Length: >= 4 })
            return null;

        var measured = views.Where(view => view.Box is { Length: >= 4 }).ToList();

        // Views that do not move are obstacles; an orthographic or parented one among them means the
        // default arrangement does not apply.
        var fixedViews = measured.Where(view => view.Locked || view.Fidelity > 0).ToList();
        // Locked views and views with a non-zero centre fidelity stay where they are as obstacles;
        // reserved slots come in as locked views with neither a parent nor a kind.
        if (fixedViews.Any(view => view.ParentId is not null || DrawingViewKinds.IsOrthographic(view.Kind)))
            return null;

        // Only unlocked views with zero fidelity are arranged, and every one of them must end up
        // with a place or the arrangement is dropped.
        var movable = measured.Where(view => !view.Locked && view.Fidelity == 0).ToList();
        if (movable.Count == 0)
            return null;

        // Keep-outs with fewer than four values are ignored.
        var zones = (keepOuts ?? Array.Empty<double[]>()).Where(zone => zone is { Length: >= 4 }).ToList();
        var held = fixedViews.Select(view => view.Box).ToList();

        // PickAnchor returns null only when every movable view has a movable parent.
        var anchor = PickAnchor(movable);
        if (anchor is null)
            return null;

        // byId supplies each parent's lanes to GapBeside; origins keeps every box as first
        // measured, for the offsets taken from the parent.
        var byId = movable.ToDictionary(view => view.Id, StringComparer.OrdinalIgnoreCase);
        var origins = movable.ToDictionary(view => view.Id, view => view.Box, StringComparer.OrdinalIgnoreCase);
        // The anchor stays at its measured box; the group is translated as a whole later on.
        var placed = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase) { [anchor.Id] = anchor.Box };
        var pending = movable.Where(view => !ReferenceEquals(view, anchor)).ToList();

        // Seat each view beside its parent once the parent is placed.
        var progressed = true;
        // Repeats until a full sweep places nothing, so a child whose parent was placed later in
        // the same sweep is seated on the next one.
        while (progressed)
        {
            progressed = false;
            foreach (var view in pending.ToList())
            {
                // Views without a parent, or whose parent is not placed yet, wait.
                if (view.ParentId is null
                    || !placed.TryGetValue(view.ParentId, out var parentBox)
                    || !origins.TryGetValue(view.ParentId, out var parentOrigin))
                    continue;

                // The side comes from the projection rule first, then from where the view stood
                // before.
                var side = SideOf(view.Kind, view.SectionDirection, firstAngle);
                if (side == ProjectionSide.None)
                    side = MeasuredSide(view.Box, parentOrigin);
                // A view with no side at all stays pending, and the check after the loop then
                // fails the arrangement.
                if (side == ProjectionSide.None)
                    continue;

                // The view is placed on its side of the parent at the spacing, then pushed further
                // out past any placed box it would come nearer than the gap.
                var box = PushClear(
                    BesideParent(view.Box, parentBox, parentOrigin, side, GapBeside(byId[view.ParentId], view, side, gapMetres, spacing)),
                    side,
                    placed.Values,
                    gapMetres);
                // A view that cannot be pushed clear fails the whole arrangement, not only itself.
                if (box is null)
                    return null;

                placed[view.Id] = box;
                pending.Remove(view);
                progressed = true;
            }
        }

        // A view whose parent was never placed, for example because the parent is an obstacle
        // rather than a movable view, means this layout does not hold.
        if (pending.Any(view => view.ParentId is not null))
            return null;

        // With a corner arrangement, the isometric must be among the pending views and is seated
        // in its corner together with the group.
        var settled = cornersThePictorial is null
            ? SeatOnSheet(placed, drawableArea, zones, held, gapMetres)
            : SeatedClearOfTheCorner(placed, pending, cornersThePictorial, drawableArea, zones, held, gapMetres);
        if (settled is null)
            return null;

        // The rest, largest first, each in the nearest free spot.
        pending.RemoveAll(view => settled.ContainsKey(view.Id));
        // Leftover parentless views are placed largest first, with ties broken by id, so the
        // result does not depend on input order.
        foreach (var view in pending
                     .OrderByDescending(view => RectGeometry.Width(view.Box) * RectGeometry.Height(view.Box))
                     .ThenBy(view => view.Id, StringComparer.OrdinalIgnoreCase))
        {
            // Each search prefers the view's current centre and must keep the gap from views
            // already settled.
            var spot = FreeSpot(
                view.Box,
                [RectGeometry.CentreX(view.Box), RectGeometry.CentreY(view.Box)],
                drawableArea,
                settled.Values.ToList(),
                zones,
                held,
                gapMetres);
            if (spot is null)
                return null;

            settled[view.Id] = spot;
        }

        // Offsets are settled minimum corner minus measured minimum corner; since boxes are only
        // translated, this equals the centre shift.
        return movable.ToDictionary(
            view => view.Id,
            view => new[] { settled[view.Id][0] - view.Box[0], settled[view.Id][1] - view.Box[1] },
            StringComparer.OrdinalIgnoreCase);
    }

    // The front view first, then other orthographic views, then the rest; larger before smaller.
    private static ArrangedView? PickAnchor(IReadOnlyList<ArrangedView> movable)
    {
        // A view can be the anchor only when its parent is not itself movable.
        var ids = movable.Select(view => view.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Front first, then any orthographic view, then the rest. Ties go to the larger area, then
        // to the id, ignoring case.
        return movable
            .Where(view => view.ParentId is null || !ids.Contains(view.ParentId))
            .OrderBy(view => DrawingViewKinds.Is(view.Kind, "front") ? 0 : DrawingViewKinds.IsOrthographic(view.Kind) ? 1 : 2)
            .ThenByDescending(view => RectGeometry.Width(view.Box) * RectGeometry.Height(view.Box))
            .ThenBy(view => view.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    // The gap between parent and view: at least the comfort gap, and the spacing less the lanes facing each other.
    private static double GapBeside(ArrangedView parent, ArrangedView view, ProjectionSide side, double gapMetres, ViewSpacing spacing)
    {
        // Sums the two lanes that face each other across the gap, such as the parent's right lane
        // and the view's left lane for Right.
        var lanes = side switch
        {
            ProjectionSide.Right => parent.Lane.Right + view.Lane.Left,
            ProjectionSide.Left => parent.Lane.Left + view.Lane.Right,
            ProjectionSide.Above => parent.Lane.Top + view.Lane.Bottom,
            ProjectionSide.Below => parent.Lane.Bottom + view.Lane.Top,
            _ => 0,
        };
        var horizontal = side is ProjectionSide.Left or ProjectionSide.Right;
        // The boxes already include their lanes, so the facing lanes come off the spacing. The gap
        // is the floor: a 30 mm spacing with 8 + 8 mm of lanes leaves 14 mm, unless the gap is
        // larger.
        return Math.Max(gapMetres, spacing.Beside(horizontal) - lanes);
    }

    // The view beside its placed parent, keeping the offset it had to the parent's origin across the axis.
    private static double[] BesideParent(double[] box, double[] parentBox, double[] parentOrigin, ProjectionSide side, double gapMetres)
    {
        var halfWidth = RectGeometry.Width(box) / 2;
        var halfHeight = RectGeometry.Height(box) / 2;
        // The cross-axis offset from the parent is kept. For example, a parent first centred at y
        // = 0.15 with the view at y = 0.16, and then placed at y = 0.20, puts the view at y = 0.21
        // when it goes to the Right.
        var centreX = RectGeometry.CentreX(parentBox) + RectGeometry.CentreX(box) - RectGeometry.CentreX(parentOrigin);
        var centreY = RectGeometry.CentreY(parentBox) + RectGeometry.CentreY(box) - RectGeometry.CentreY(parentOrigin);
        // Along the side's axis, the near edge of the view is set one gap past the parent's facing
        // edge.
        return side switch
        {
            ProjectionSide.Right => RectGeometry.CentredOn(box, parentBox[2] + gapMetres + halfWidth, centreY),
            ProjectionSide.Left => RectGeometry.CentredOn(box, parentBox[0] - gapMetres - halfWidth, centreY),
            ProjectionSide.Above => RectGeometry.CentredOn(box, centreX, parentBox[3] + gapMetres + halfHeight),
            ProjectionSide.Below => RectGeometry.CentredOn(box, centreX, parentBox[1] - gapMetres - halfHeight),
            _ => throw new ArgumentOutOfRangeException(nameof(side)),
        };
    }

    // Pushes the box further out along its side until it clears every placed box by the gap.
    private static double[]? PushClear(double[] box, ProjectionSide side, IEnumerable<double[]> placed, double gapMetres)
    {
        // The placed boxes are copied once, so each attempt sees the same set.
        var placedBoxes = placed.ToList();
        var current = box;
        // One push per placed box, plus a final check; a box still blocked after that gives null.
        for (var attempt = 0; attempt <= placedBoxes.Count; attempt++)
        {
            // The slack stops floating-point noise from treating a box exactly one gap away as
            // blocked.
            var blocker = placedBoxes.FirstOrDefault(other => RectGeometry.CloserThan(current, other, gapMetres - RoundingSlackMetres));
            if (blocker is null)
                return current;

            // The push moves only along the side's axis, so the view keeps its alignment with its
            // parent.
            current = side switch
            {
                ProjectionSide.Right => RectGeometry.Translate(current, blocker[2] + gapMetres - current[0], 0),
                ProjectionSide.Left => RectGeometry.Translate(current, blocker[0] - gapMetres - current[2], 0),
                ProjectionSide.Above => RectGeometry.Translate(current, 0, blocker[3] + gapMetres - current[1]),
                ProjectionSide.Below => RectGeometry.Translate(current, 0, blocker[1] - gapMetres - current[3]),
                _ => throw new ArgumentOutOfRangeException(nameof(side)),
            };
        }

        return null;
    }

    // The whole group centred in the free area, or at the first free-space candidate where it settles.
    private static Dictionary<string, double[]>? SeatOnSheet(
        Dictionary<string, double[]> placed,
        double[] drawableArea,
        IReadOnlyList<double[]> zones,
        IReadOnlyList<double[]> held,
        double gapMetres)
    {
        // The group is moved as one rectangle, the union of every placed box.
        var union = placed.Values.Aggregate(RectGeometry.Union);
        // The centre of the free band cut from the area by the keep-outs is tried first, then the
        // free-space candidates that AcrossFreeSpace offers for a box the size of the union.
        var free = FreeBand.Carve(drawableArea, zones).Rect;
        var centre = new[] { RectGeometry.CentreX(free), RectGeometry.CentreY(free) };
        var candidates = new List<double[]> { centre };
        candidates.AddRange(DerivedViewCandidates.AcrossFreeSpace(
            drawableArea, RectGeometry.Width(union), RectGeometry.Height(union), centre, ViewPlacementSolver.FreeAxis.Both, null));

        // Every box in the translated group must settle; one failure moves on to the next
        // candidate.
        foreach (var candidate in candidates)
        {
            var dx = candidate[0] - RectGeometry.CentreX(union);
            var dy = candidate[1] - RectGeometry.CentreY(union);
            var translated = Translated(placed, dx, dy);
            if (translated.Values.All(box => Settles(box, drawableArea, zones, held, gapMetres)))
                return translated;
        }

        return null;
    }

    // The group seated beside the isometric, or the isometric in its corner and the group clear of it.
    private static Dictionary<string, double[]>? SeatedClearOfTheCorner(
        Dictionary<string, double[]> placed,
        IReadOnlyList<ArrangedView> pending,
        DefaultViewArrangement arrangement,
        double[] drawableArea,
        IReadOnlyList<double[]> zones,
        IReadOnlyList<double[]> held,
        double gapMetres)
    {
        // Exactly one isometric must be pending, otherwise this corner layout does not apply.
        var pictorials = pending.Where(view => DrawingViewKinds.Is(view.Kind, "isometric")).ToList();
        if (pictorials.Count != 1)
            return null;

        var pictorial = pictorials[0];
        var free = FreeBand.Carve(drawableArea, zones).Rect;
        var width = RectGeometry.Width(pictorial.Box);
        var height = RectGeometry.Height(pictorial.Box);

        // First the arrangement tries to seat the group beside the pictorial, using the minimum
        // gap and the comfort gap.
        var beside = arrangement.SeatBesideThePictorial(
            placed.Values.ToList(), width, height, free, DrawingLayoutConstants.MinViewGapMetres, gapMetres);
        if (beside is not null)
        {
            var group = Translated(placed, beside.Dx, beside.Dy);
            if (group.Values.Append(beside.Pictorial).All(box => Settles(box, drawableArea, zones, held, gapMetres)))
            {
                // The group is drawn toward the middle with the pictorial as an obstacle, then the
                // pictorial's own box is added under its id.
                var centred = TowardTheMiddle(group, beside.Pictorial, drawableArea, zones, held, gapMetres);
                centred[pictorial.Id] = beside.Pictorial;
                return centred;
            }
        }

        // Otherwise the pictorial goes in its corner, and each candidate corner box must settle.
        var corner = arrangement.PictorialInItsCorner(
            free, width, height, DrawingLayoutConstants.MinViewGapMetres,
            candidate => Settles(candidate, drawableArea, zones, held, gapMetres));
        if (corner is null)
            return null;

        // The corner box, grown by the gap through a negative inset, becomes one more keep-out
        // zone, so the seated group stays at least a gap away from the pictorial.
        var seated = SeatOnSheet(placed, drawableArea, zones.Append(RectGeometry.Inset(corner, -gapMetres)).ToList(), held, gapMetres);
        if (seated is null)
            return null;

        seated = TowardTheMiddle(seated, corner, drawableArea, zones, held, gapMetres);
        seated[pictorial.Id] = corner;
        return seated;
    }

    /// <summary>
    /// Shifts the group toward the middle of the sheet in LoweringStepMetres steps, without
    /// crossing the area's edge or coming nearer to any obstacle.
    /// </summary>
    private static Dictionary<string, double[]> TowardTheMiddle(
        Dictionary<string, double[]> group,
        double[] pictorial,
        double[] drawableArea,
        IReadOnlyList<double[]> zones,
        IReadOnlyList<double[]> held,
        double gapMetres)
    {
        // Obstacles are the keep-outs, the fixed views and the pictorial.
        var obstacles = zones.Concat(held).Append(pictorial).ToList();
        // Two tests are supplied: one that a new position sits inside the area at least a gap from
        // every obstacle, and one that a step from stood to lowered stays inside and comes no
        // nearer where that would break the gap.
        var shift = DefaultViewArrangement.TowardTheSheetsMiddle(
            group.Values.ToList(),
            drawableArea,
            zones,
            gapMetres,
            beside => RectGeometry.Contains(drawableArea, beside)
                      && !obstacles.Any(obstacle => RectGeometry.CloserThan(beside, obstacle, gapMetres - RoundingSlackMetres)),
            (stood, lowered) => RectGeometry.Contains(drawableArea, lowered)
                                && obstacles.All(obstacle => ComesNoNearer(stood, lowered, obstacle, gapMetres)),
            LoweringStepMetres);
        // The returned shift is applied to every box in the group.
        return Translated(group, shift[0], shift[1]);
    }

    /// <summary>
    /// A step is allowed when the new separation is at least the lesser of the gap and the old
    /// separation. For example, with a 10 mm gap, a box 4 mm away may not come nearer than 4 mm,
    /// and one 15 mm away may close in only to 10 mm.
    /// </summary>
    private static bool ComesNoNearer(double[] stood, double[] moved, double[] obstacle, double gapMetres) =>
        RectGeometry.Separation(moved, obstacle) >= Math.Min(gapMetres, RectGeometry.Separation(stood, obstacle)) - RoundingSlackMetres;

    /// <summary>
    /// Returns a new dictionary with the same ids, ignoring case; the input is left as it was.
    /// </summary>
    private static Dictionary<string, double[]> Translated(Dictionary<string, double[]> placed, double dx, double dy) =>
        placed.ToDictionary(
            entry => entry.Key,
            entry => RectGeometry.Translate(entry.Value, dx, dy),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A box settles when it lies inside the area, intersects no keep-out, and stays at least the
    /// gap from every fixed view. Keep-outs need no gap, only no overlap.
    /// </summary>
    private static bool Settles(
        double[] box,
        double[] drawableArea,
        IReadOnlyList<double[]> zones,
        IReadOnlyList<double[]> held,
        double gapMetres) =>
        RectGeometry.Contains(drawableArea, box)
        && !zones.Any(zone => RectGeometry.Intersect(box, zone))
        && !held.Any(other => RectGeometry.CloserThan(box, other, gapMetres));

    /// <summary>
    /// Returns the first free-space candidate near the preferred centre that settles and keeps the
    /// gap from the boxes already taken, or null.
    /// </summary>
    private static double[]? FreeSpot(
        double[] box,
        double[] prefer,
        double[] drawableArea,
        IReadOnlyList<double[]> taken,
        IReadOnlyList<double[]> zones,
        IReadOnlyList<double[]> held,
        double gapMetres)
    {
        var width = RectGeometry.Width(box);
        var height = RectGeometry.Height(box);
        foreach (var centre in DerivedViewCandidates.AcrossFreeSpace(drawableArea, width, height, prefer, ViewPlacementSolver.FreeAxis.Both, null))
        {
            var candidate = DerivedViewCandidates.Box(centre[0], centre[1], width, height);
            if (Settles(candidate, drawableArea, zones, held, gapMetres)
                && !taken.Any(other => RectGeometry.CloserThan(candidate, other, gapMetres)))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Every view with a readable outline, grown by its annotation lane, plus the reserved slots as
    /// locked rectangles.
    /// </summary>
    internal static List<ArrangedView> BuildArrangedViews(
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        IReadOnlyList<ViewExecutionPlanner.Step> executedSteps,
        ISet<string>? lockedIds,
        double laneSideMetres,
        IReadOnlyList<ViewPlacementSolver.Item>? reservedSlots)
    {
        // Views whose outline cannot be read through RectGeometry are left out, so they are
        // neither arranged nor avoided.
        var arranged = new List<ArrangedView>();
        foreach (var step in executedSteps)
        {
            var id = step.Spec.Id;
            if (string.IsNullOrWhiteSpace(id)
                || !viewsByPlannedId.TryGetValue(id, out var view)
                || !RectGeometry.TryReadViewOutline(view, out var outline, out _))
                continue;

            // The same lock test that BuildPlacementItems uses.
            var locked = (lockedIds is not null && lockedIds.Contains(id)) || HoldsItsPlannedCentre(step);
            // Only unlocked, dimensioned views are grown by the lane; the rest use the default
            // lane value.
            var lane = !locked && ViewCarriesDimensions(step)
                ? DrawingLayoutConstants.AnnotationLaneFor(laneSideMetres)
                : default;
            // Box is the outline grown by the lane on each side, and Lane is kept so GapBeside can
            // take the facing lanes back out.
            arranged.Add(new ArrangedView
            {
                Id = id,
                Kind = step.Spec.Kind,
                ParentId = ResolveAlignmentParent(step, viewsByPlannedId),
                SectionDirection = step.Spec.SectionDirection,
                Box = [outline[0] - lane.Left, outline[1] - lane.Bottom, outline[2] + lane.Right, outline[3] + lane.Top],
                Lane = lane,
                Fidelity = ViewCenterSources.Fidelity(step.Spec.CenterSource),
                Locked = locked,
            });
        }

        // Slots come in locked, with no kind or parent, so the arrangement treats them as
        // obstacles.
        foreach (var slot in reservedSlots ?? Array.Empty<ViewPlacementSolver.Item>())
        {
            if (slot.Outline is not { Length: >= 4 })
                continue;

            // A slot's box is grown by the lane for its own AnnotationReserveMetres, not by the
            // rung's lane.
            var lane = DrawingLayoutConstants.AnnotationLaneFor(slot.AnnotationReserveMetres);
            arranged.Add(new ArrangedView
            {
                Id = slot.Id,
                Box = [slot.Outline[0] - lane.Left, slot.Outline[1] - lane.Bottom, slot.Outline[2] + lane.Right, slot.Outline[3] + lane.Top],
                Locked = true,
            });
        }

        return arranged;
    }

    // The lane sides to try, widest first, from the requested reserve down to the floor.
    private static IReadOnlyList<double> LaneLadder(double requestedReserveMetres)
    {
        // A zero or negative reserve gives a single rung of no lane.
        if (requestedReserveMetres <= 0)
            return [0.0];

        // The rungs match those of SolveWithAnnotationLane, so both paths shrink the lane the same
        // way.
        var floor = SmallestLaneSide(requestedReserveMetres);
        var shrinkSteps = DrawingLayoutConstants.AnnotationLaneShrinkSteps;
        var ladder = new List<double>(shrinkSteps + 1);
        for (var shrinkStep = 0; shrinkStep <= shrinkSteps; shrinkStep++)
        {
            ladder.Add(requestedReserveMetres - (requestedReserveMetres - floor) * shrinkStep / shrinkSteps);
        }

        return ladder;
    }

    private static bool TryArrangeFromScratch(
        SheetExecutionContext ctx,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<ViewExecutionPlanner.Step> executedSteps,
        ISet<string>? lockedIds,
        double annotationReserveMetres,
        IReadOnlyList<double[]>? keepOuts,
        double[]? drawableArea,
        IReadOnlyList<ViewPlacementSolver.Item>? reservedSlots,
        List<string> warnings)
    {
        // Without a drawable area the default arrangement is not tried, and the solver decides the
        // layout.
        if (drawableArea is not { Length: >= 4 })
        {
            return false;
        }

        // The projection comes from the plan's metadata, and the comfort gap from the sheet size.
        var firstAngle = DrawingProjections.IsFirstAngle(ctx.Plan.Meta.Projection);
        // This comfort gap sets the spacing between neighbours in the default arrangement; the
        // residual overlap pass tests against MinViewGapMetres instead.
        var gapMetres = DrawingLayoutConstants.ComfortViewGapFor(ctx.SheetWidthMetres, ctx.SheetHeightMetres);
        var defaultArrangement = DefaultViewArrangement.Of(ctx.Plan);

        // The views are rebuilt for each lane rung, so each rung measures the live outlines again.
        if (ArrangeWithTheWidestLanes(
                annotationReserveMetres,
                laneSide => BuildArrangedViews(viewsByPlannedId, executedSteps, lockedIds, laneSide, reservedSlots),
                firstAngle,
                drawableArea,
                keepOuts,
                gapMetres,
                defaultArrangement) is not { } arranged)
        {
            return false;
        }

        var arrangedLaneSide = arranged.Lane;
        var offsets = arranged.Offsets;

        // Only a view that needs to move is written.
        var moves = offsets.Where(offset =>
                Math.Abs(offset.Value[0]) > LoweringStepMetres || Math.Abs(offset.Value[1]) > LoweringStepMetres)
            .Select(offset => new ViewPlacementSolver.Move { Id = offset.Key, Offset = offset.Value })
            .ToList();
        // Nothing needs to move, which counts as a finished arrangement.
        if (moves.Count == 0)
        {
            return true;
        }

        // ApplyMoves verifies each write, so a partial success is possible.
        var applied = ApplyMoves(moves, executedSteps, viewsByPlannedId, warnings);
        // When the winning lane is more than LoweringStepMetres below the request, the message
        // says the sheet was packed tighter than the dimensions want.
        var nearMinimum = arrangedLaneSide < annotationReserveMetres - LoweringStepMetres
            ? " — that is less than the " + Mm(annotationReserveMetres) + " a line of dimension text needs, so this sheet is packed tighter than the dimensions want; a larger sheet or a smaller scale would give them room"
            : "";
        warnings.Add(
            $"placement: {applied} of {moves.Count} view(s) were arranged from their measured " +
            $"outlines — {(firstAngle ? "first" : "third")}-angle projection, {Mm(gapMetres)} clear between " +
            $"neighbouring outlines, {Mm(arrangedLaneSide)} held on each dimensioned side{nearMinimum}, and the " +
            (defaultArrangement is not null
                ? "whole arrangement centred in the sheet's free area, the " + ctx.Plan.Meta.Standard + " defaults' isometric in its corner"
                : "whole arrangement centred in the sheet's free area"));
        // Only a full landing ends placement here.
        if (applied == moves.Count)
            return true;

        warnings.Add(
            $"placement: {moves.Count - applied} of those move(s) did not land, so the sheet keeps " +
            "what they left and the constraint solver runs over it");
        // Returning false hands the sheet, moves and all, to the constraint solver in the same
        // attempt.
        return false;
    }

    /// <summary>
    /// Tries one arrangement per lane rung, widest lane first, and keeps the first that fits.
    /// </summary>
    /// <returns>The lane the winning arrangement settled on, plus its offsets; null when nothing fit.</returns>
    internal static (double Lane, Dictionary<string, double[]> Offsets)? ArrangeWithTheWidestLanes(
        double annotationReserveMetres,
        Func<double, IReadOnlyList<ArrangedView>> viewsWithLanes,
        bool firstAngle,
        double[] drawableArea,
        IReadOnlyList<double[]>? keepOuts,
        double gapMetres,
        DefaultViewArrangement? arrangement) =>
        LaneLadder(annotationReserveMetres)
            .Select(laneSide => (Lane: laneSide, Offsets: Arrange(viewsWithLanes(laneSide), firstAngle, drawableArea, keepOuts, gapMetres, arrangement)))
            .Where(rung => rung.Offsets is not null)
            .Select(rung => ((double Lane, Dictionary<string, double[]> Offsets)?)(rung.Lane, rung.Offsets!))
            .FirstOrDefault();

    /// <summary>A view as the default arrangement sees it: its outline grown by its annotation lane.</summary>
    internal sealed class ArrangedView
    {
        /// <summary>
        /// The view kind the projection rule and the anchor choice read.
        /// </summary>
        public string? Kind { get; init; }

        /// <summary>
        /// The alignment parent as ResolveParentId gave it; null for a free view or a reserved
        /// slot.
        /// </summary>
        public string? ParentId { get; init; }

        public string? SectionDirection { get; init; }

        public DrawingLayoutConstants.AnnotationLane Lane { get; init; }

        /// <summary>
        /// A non-zero value makes the view a fixed obstacle in SolveArrangement.
        /// </summary>
        public int Fidelity { get; init; }

        /// <summary>
        /// Locked views are never moved by the arrangement.
        /// </summary>
        public bool Locked { get; init; }

        /// <summary>
        /// The planned view id, or the reserved slot's id.
        /// </summary>
        public string Id { get; init; } = "";

        /// <summary>
        /// The outline in [minX, minY, maxX, maxY] order, already grown by Lane.
        /// </summary>
        public double[] Box { get; init; } = Array.Empty<double>();
    }

    /// <summary>
    /// Where a view stands relative to its parent; Opposite pairs Left with Right and Above with
    /// Below.
    /// </summary>
    internal enum ProjectionSide
    {
        /// <summary>
        /// No side, either stated or measured; a view left with None is not seated beside its
        /// parent.
        /// </summary>
        None = 0,
        Left = 1,
        Right = 2,
        Above = 3,
        Below = 4,
    }
}
