using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The part of sheet execution that creates, places, scales and presents one drawing
/// view: model views, projected views, sections and their cut lines, details and
/// auxiliaries, the drawn scale and its fit to the sheet, and the exploded state.
/// Sheet execution owns which step comes next and what it keeps; this type owns what
/// a view looks like when it is made.
/// </summary>
internal static class DrawingViewStage
{
    /// <summary>
    /// How many times a refused view is created. The first attempt is followed by one
    /// retry, made after the selection list has been cleared and the sheet
    /// re-activated, and only when the refusal is marked as worth retrying.
    /// </summary>
    private const int ViewCreateAttempts = 2;

    // The order in which the two cut orientations are tried.
    private static readonly bool[] VerticalCutFirst = [true, false];
    private static readonly bool[] HorizontalCutFirst = [false, true];

    /// <summary>
    /// Creates, places, scales and fits one planned view, then folds its outcome into
    /// <paramref name="outcome"/>: a created view is recorded and appended to
    /// <paramref name="executedSteps"/>, and a view that could not be made is reported
    /// as not drawn as planned. Only section views get <paramref name="sectionLabel"/>.
    /// </summary>
    public static void ExecuteViewStep(
        SheetExecutionContext ctx,
        ViewExecutionPlanner.Step step,
        Dictionary<string, IView> viewsByPlannedId,
        double effectiveSheetScale,
        string sectionLabel,
        List<ViewExecutionPlanner.Step> executedSteps,
        SheetOutcome outcome,
        IReadOnlyList<double[]>? keepOuts = null,
        double[]? drawableArea = null,
        double annotationReserveMetres = 0.0)
    {
        var spec = step.Spec;
        var planned = spec.Id ?? spec.Kind;
        var warnings = outcome.Warnings;
        var (sheetW, sheetH) = (ctx.SheetWidthMetres, ctx.SheetHeightMetres);

        if (step.Caveat is { } caveat)
        {
            outcome.Warn(caveat);
        }

        var attempt = CreateViewWithRecovery(
            ctx.SwApp, ctx.DrawingModelDoc, ctx.Drawing, ctx.ModelPath, ctx.Plan.Meta.ModelConfiguration,
            spec, viewsByPlannedId, sheetW, sheetH, sectionLabel, keepOuts, drawableArea,
            annotationReserveMetres, DrawingProjections.IsFirstAngle(ctx.Plan.Meta.Projection),
            planned, warnings);

        var viewCreated = attempt.View;
        if (viewCreated is null)
        {
            // Recorded only on the failure path; a flat pattern that fell back to showing the
            // folded part is a caveat on the sheet even though no view was kept.
            if (attempt.FlatShowedTheFoldedPart)
            {
                outcome.Caveats = outcome.Caveats.FlatShowedTheFoldedPart();
            }

            // A missing reason becomes an empty string, so NotAsPlanned always receives text.
            outcome.NotAsPlanned(spec, step.SkipIsRequired, planned, attempt.Reason ?? "");
            return;
        }

        if (attempt.FlatShownAsConfiguration)
        {
            outcome.Caveats = outcome.Caveats.FlatDrawnAsConfiguration();
        }

        if (!string.IsNullOrWhiteSpace(spec.Id))
        {
            // Only a spec with a real id can be a parent for later steps; a view keyed by kind
            // alone is never found by a child's ParentViewId.
            viewsByPlannedId[spec.Id] = viewCreated;
        }

        // The step is recorded only now: a view that was refused or dropped was never
        // drawn, so the agent is not told it exists and the report never lists a view
        // the sheet does not contain.
        executedSteps.Add(step);
        outcome.Placed(planned, DrawingViewNames.OrPlaceholder(viewCreated));

        var requestedScale = spec.Scale ?? effectiveSheetScale;
        // An explicit scale within 1e-9 of the sheet scale counts as no override; a null or
        // non-positive spec scale never overrides.
        var explicitScaleOverridesParent = spec.Scale is > 0 && Math.Abs(spec.Scale.Value - effectiveSheetScale) > 1e-9;

        // A view gets its own scale when the sheet scale was not applied, or when the
        // plan asks for a scale that differs from the sheet's.
        if (!ctx.SheetScaleApplied || explicitScaleOverridesParent)
        {
            ApplyScale(viewCreated, requestedScale, planned, warnings);
        }

        ApplyDisplayMode(viewCreated, spec.DisplayMode, planned, warnings);

        // An exploded view that cannot be shown exploded is kept on the sheet but reported as not
        // drawn as planned, after it was already counted as placed.
        if (spec.Exploded)
        {
            if (ShownAssembled(viewCreated, planned, warnings) is { } excuse)
            {
                outcome.NotAsPlanned(spec, step.SkipIsRequired, planned, excuse);
            }
        }

        // A section or parent-derived view was placed by the solver when it was made, so its
        // planned centre is applied afterwards only under an exact replay that carries a planned
        // centre, where the plan's point wins.
        var creationSolvedPosition = PositionIsSolvedAtCreation(spec.CreationIntent);
        var exactReferencePinned = ctx.Plan.Program?.Replay is { Exact: true }
                                   && spec.NormalizedCenter is { Length: >= 2 };
        // Without this guard a solved section would be dragged back onto the planned fraction,
        // undoing the anchor that kept it clear of its neighbours.
        if (!creationSolvedPosition || exactReferencePinned)
        {
            ApplyPosition(viewCreated, spec.NormalizedCenter, sheetW, sheetH, planned, warnings);
        }

        var drawn = DrawnScale(viewCreated, planned, warnings);
        // The fit check starts from the scale the view actually has; the requested scale stands in
        // only when that cannot be read back. pinToCurrentPosition is set for solved placements so
        // the check works around where the view sits.
        FitToSheet(
            viewCreated,
            spec,
            drawn ?? requestedScale,
            sheetW,
            sheetH,
            ctx.ScaleLadder,
            planned,
            warnings,
            pinToCurrentPosition: creationSolvedPosition);
    }

    /// <summary>
    /// Whether creating this view already places it at a position the layout solver
    /// verified, so applying its planned normalised centre afterwards would overwrite
    /// that proof with a placement nothing has checked. A section is located by its
    /// cut and a derived view by the solved box reserved for it; an independent view
    /// is still placed from the planned fraction, because nothing else solved one.
    /// </summary>
    internal static bool PositionIsSolvedAtCreation(string? creationIntent) =>
        string.Equals(creationIntent, "section_from_parent", StringComparison.OrdinalIgnoreCase)
        || ViewCreationIntents.IsParentDerived(creationIntent);

    /// <summary>
    /// Creates one planned view. A creation that throws is turned into a rejection; a
    /// refusal marked as worth retrying is retried once after the selection has been
    /// cleared and the sheet re-activated. Any other refusal stands.
    /// </summary>
    private static ViewAttempt CreateViewWithRecovery(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        string modelPath,
        string? drawnConfiguration,
        DrawingViewSpec spec,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        double sheetW,
        double sheetH,
        string sectionLabel,
        IReadOnlyList<double[]>? keepOuts,
        double[]? drawableArea,
        double annotationReserveMetres,
        bool firstAngle,
        string label,
        List<string> warnings)
    {
        var reasons = new List<string>();
        var flatShowedTheFoldedPart = false;

        // At most ViewCreateAttempts passes; the selection is cleared only before the second,
        // never before the first.
        for (var attempt = 1; attempt <= ViewCreateAttempts; attempt++)
        {
            if (attempt > 1)
            {
                ClearSelectionForRetry(drawingModelDoc, drawing, label, warnings);
            }

            ViewAttempt result;
            try
            {
                result = CreateView(
                    swApp, drawingModelDoc, drawing, modelPath, drawnConfiguration, spec, viewsByPlannedId,
                    sheetW, sheetH, sectionLabel, keepOuts, drawableArea, annotationReserveMetres, firstAngle, warnings);
            }
            catch (Exception e)
            {
                // A thrown creation becomes a Rejected result, which is not worth retrying, so an
                // exception ends the loop after one pass.
                result = ViewAttempt.Rejected(
                    "SolidWorks faulted creating the view " +
                    $"({e.GetType().Name}: {e.Message}); the rest of the sheet was still built");
            }

            if (result.View is not null)
            {
                if (reasons.Count > 0)
                {
                    warnings.Add($"{label}: SolidWorks refused the first attempt ({reasons[0]}) — " +
                                 "the view was created on a retry from a cleared selection");
                }

                return result;
            }

            reasons.Add(result.Reason ?? "the SolidWorks call returned no view and stated no reason");
            // The folded-part flag accumulates across attempts, so a first attempt that showed the
            // folded part is still reported when the retry fails differently.
            flatShowedTheFoldedPart |= result.FlatShowedTheFoldedPart;

            // A refusal that asking again cannot change is final, so no retry is made.
            if (!result.WorthRetrying)
            {
                break;
            }
        }

        // With one reason the loop stopped after the first pass. With two, identical reasons
        // collapse into one message and differing reasons put the last first and quote the first.
        var reason = reasons.Count switch
        {
            1 => reasons[0],
            _ when reasons[0] == reasons[^1] => $"{reasons[^1]}, also on a retry from a cleared selection",
            _ => $"{reasons[^1]} (retried once from a cleared selection; the first attempt said: {reasons[0]})"
        };
        // The record's with-expression keeps the merged flag on the final rejection; Rejected
        // alone would reset it to false.
        return ViewAttempt.Rejected(reason) with { FlatShowedTheFoldedPart = flatShowedTheFoldedPart };
    }

    /// <summary>
    /// Empties the selection list and re-activates the current sheet before a retried
    /// view creation. A clear that itself fails is warned, because what the retry then
    /// runs against is unknown.
    /// </summary>
    private static void ClearSelectionForRetry(
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        string label,
        List<string> warnings)
    {
        try
        {
            drawingModelDoc.ClearSelection2(true);
            // The sheet is re-activated by name, which also leaves any view activated by a failed
            // attempt; with no current sheet only the selection is cleared.
            if (drawing.GetCurrentSheet() is ISheet currentSheet)
            {
                drawing.ActivateSheet(currentSheet.GetName());
            }
        }
        catch (Exception e)
        {
            warnings.Add($"{label}: the selection could not be cleared before retrying the view " +
                         $"({e.GetType().Name}: {e.Message}) — the retry ran against whatever was selected");
        }
    }

    private static ViewAttempt CreateView(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        string modelPath,
        string? drawnConfiguration,
        DrawingViewSpec spec,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        double sheetW,
        double sheetH,
        string sectionLabel,
        IReadOnlyList<double[]>? keepOuts,
        double[]? drawableArea,
        double annotationReserveMetres,
        bool firstAngle,
        List<string> warnings)
    {
        var created = CreateViewOfItsIntent(
            swApp, drawingModelDoc, drawing, modelPath, drawnConfiguration, spec, viewsByPlannedId, sheetW, sheetH,
            sectionLabel, keepOuts, drawableArea, annotationReserveMetres, firstAngle, warnings);
        var view = created.View;
        // A flat pattern skips the configuration hold: its configuration is chosen by the
        // flat-pattern source, not the drawn configuration.
        if (view is null || ViewCreationIntents.IsFlatPattern(spec.CreationIntent))
        {
            return created;
        }

        // The view is held to the drawn configuration, following its parent where it has one.
        var stateFault = ModelViewConfiguration.Hold(
            swApp, drawingModelDoc, modelPath, view, ParentOf(spec, viewsByPlannedId), warnings, drawnConfiguration);
        // A view that exists but cannot be held to the configuration is rejected, so it is neither
        // recorded nor retried.
        return stateFault is null ? created : ViewAttempt.Rejected(stateFault);
    }

    private static IView? ParentOf(DrawingViewSpec spec, IReadOnlyDictionary<string, IView> viewsByPlannedId)
    {
        // A named model view never has a parent here, whatever ParentViewId says; a child whose
        // parent is missing from the map is held without a parent.
        return ViewCreationIntents.IsNamedModelView(spec.CreationIntent)
               || string.IsNullOrEmpty(spec.ParentViewId)
               || !viewsByPlannedId.TryGetValue(spec.ParentViewId, out var parent)
            ? null
            : parent;
    }

    /// <summary>
    /// Creates the view its creation intent names, at its planned normalised centre.
    /// </summary>
    private static ViewAttempt CreateViewOfItsIntent(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        string modelPath,
        string? drawnConfiguration,
        DrawingViewSpec spec,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        double sheetW,
        double sheetH,
        string sectionLabel,
        IReadOnlyList<double[]>? keepOuts,
        double[]? drawableArea,
        double annotationReserveMetres,
        bool firstAngle,
        List<string> warnings)
    {
        var (x, y) = PlannedCentre(spec, sheetW, sheetH);

        if (ViewCreationIntents.IsNamedModelView(spec.CreationIntent))
        {
            return NamedModelViews.Create(swApp, drawing, modelPath, spec.ModelViewName!, x, y);
        }

        if (string.Equals(spec.CreationIntent, "projected_from_parent", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(spec.ParentViewId) || !viewsByPlannedId.TryGetValue(spec.ParentViewId, out var parentView))
            {
                // A missing parent is Rejected, not Refused: a retry cannot create the parent, so
                // none is attempted.
                return ViewAttempt.Rejected($"parent view '{spec.ParentViewId}' was not created");
            }

            // The parent is selected by its placed name before CreateUnfoldedViewAt3,
            // so the projection unfolds from it.
            var parentName = DrawingViewNames.OrPlaceholder(parentView);
            // The earlier selection is cleared and Append is false so exactly one view is selected
            // when the unfold runs; with more selected the unfold could start from the wrong view.
            drawingModelDoc.ClearSelection2(true);
            if (!drawingModelDoc.Extension.SelectByID2(parentName, "DRAWINGVIEW", 0, 0, 0, Append: false, Mark: 0, Callout: null, SelectOption: 0))
            {
                // Refused rather than Rejected, so a selection failure gets the one retry from a
                // cleared selection.
                return ViewAttempt.Refused($"could not select parent view '{parentName}' for projection");
            }

            // Drop the unfolded view past the parent on its assigned projection side.
            var (dropX, dropY) = UnfoldDropPoint(parentView, spec, firstAngle, annotationReserveMetres, x, y, warnings);
            var unfolded = drawing.CreateUnfoldedViewAt3(dropX, dropY, 0.0, false);
            return unfolded is null
                ? ViewAttempt.Refused($"CreateUnfoldedViewAt3 created no view projected from '{parentName}'")
                : ViewAttempt.Created(unfolded);
        }

        if (string.Equals(spec.CreationIntent, "section_from_parent", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(spec.ParentViewId) || !viewsByPlannedId.TryGetValue(spec.ParentViewId, out var parentView))
            {
                return ViewAttempt.Rejected($"parent view '{spec.ParentViewId}' was not created");
            }

            // Outlines of every view placed so far, plus the caller's keep-outs, are what the
            // anchor must clear; unreadable outlines are left out with a warning.
            var occupied = PlacedOutlines(viewsByPlannedId, warnings);
            if (keepOuts is { Count: > 0 })
            {
                occupied.AddRange(keepOuts);
            }

            return CreateSectionView(
                swApp, drawingModelDoc, drawing, parentView, spec, x, y, sectionLabel, occupied,
                drawableArea, annotationReserveMetres, modelPath, warnings);
        }

        if (string.Equals(spec.CreationIntent, "detail_from_parent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(spec.CreationIntent, "auxiliary_from_parent", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(spec.ParentViewId) || !viewsByPlannedId.TryGetValue(spec.ParentViewId, out var parentView))
            {
                return ViewAttempt.Rejected($"parent view '{spec.ParentViewId}' was not created");
            }

            var occupied = PlacedOutlines(viewsByPlannedId, warnings);
            if (keepOuts is { Count: > 0 })
            {
                occupied.AddRange(keepOuts);
            }

            double[]? parentOutline;
            try
            {
                // An unreadable parent outline is passed on as null; the re-anchor step below then
                // does nothing, since it needs at least four outline values.
                parentOutline = parentView.GetOutline() as double[];
            }
            catch
            {
                parentOutline = null;
            }

            var gap = SectionAnchorSolver.GapForReserve(annotationReserveMetres);
            // Derived views take the orientation the plan's section direction prefers, with no
            // fallback to the other.
            var coParallel = CutOrientationsFor(spec)[0];
            var freeAxis = ViewAlignmentPolicy.FreeAxisFor(spec.CreationIntent, coParallel);

            // The planned centre is handed to the solver only when the plan placed the view.
            var plannedAnchor = spec.NormalizedCenter is { Length: >= 2 }
                ? new[] { x, y }
                : null;

            var anchor = SectionAnchorSolver.Solve(
                parentOutline, coParallel, occupied, drawableArea, new double[] { x, y }, gap,
                plannedAnchor, null, freeAxis);

            var derived = string.Equals(spec.CreationIntent, "detail_from_parent", StringComparison.OrdinalIgnoreCase)
                ? DerivedViewStage.CreateDetailView(swApp, drawingModelDoc, drawing, parentView, spec, anchor[0], anchor[1], sectionLabel, warnings)
                : DerivedViewStage.CreateAuxiliaryView(swApp, drawingModelDoc, drawing, parentView, spec, anchor[0], anchor[1], sectionLabel, warnings);
            if (derived.View is { } derivedView)
            {
                ReanchorOnMeasuredFootprint(
                    derivedView, parentOutline, coParallel, occupied, drawableArea, anchor, gap, plannedAnchor, freeAxis, spec.Id ?? spec.Kind ?? "derived view", warnings);
            }

            return derived;
        }

        if (ViewCreationIntents.IsFlatPattern(spec.CreationIntent))
        {
            return CreateFlatPatternView(
                swApp, drawingModelDoc, drawing, modelPath, drawnConfiguration, spec, x, y, warnings);
        }

        return ViewAttempt.Rejected($"creation intent '{spec.CreationIntent}' is not implemented");
    }

    /// <summary>
    /// Places a sheet-metal flat pattern of the drawn configuration.
    /// </summary>
    private static ViewAttempt CreateFlatPatternView(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        string modelPath,
        string? drawnConfiguration,
        DrawingViewSpec spec,
        double x,
        double y,
        List<string> warnings)
    {
        var source = FlatPatternSource.For(swApp, modelPath, drawnConfiguration);
        var outcome = FlatPatternViewCreator.Create(
            swApp, drawingModelDoc, drawing, modelPath, source, source.Flat ?? spec.ConfigName!,
            spec.HideBendLines ?? false, spec.ShowBendNotes, flipped: false, x, y, warnings);
        if (outcome.View is { } view)
        {
            return ViewAttempt.Created(view) with { FlatShownAsConfiguration = outcome.ShownAsConfiguration };
        }

        if (outcome.Refusal is { } refusal)
        {
            // Only a non-retryable refusal carries the folded-part flag; a retryable one drops it
            // and relies on the retry reporting it again.
            return outcome.WorthRetrying ? ViewAttempt.Refused(refusal) : ViewAttempt.Rejected(refusal) with { FlatShowedTheFoldedPart = outcome.ShowedTheFoldedPart };
        }

        // FlatPatternViewCreator is expected to return either a view or a refusal; a result with
        // neither is raised as a fault, which the caller's catch turns into a rejection.
        throw new InvalidOperationException("a flat-pattern attempt that drew no view states why");
    }

    /// <summary>
    /// Removes a sketch segment a failed step left in the view, by selecting it and
    /// deleting the selection. A removal that fails is reported rather than thrown.
    /// </summary>
    internal static void RemoveOrphanSketch(
        IModelDoc2 drawingModelDoc,
        ISketchSegment? sketched,
        string subject,
        List<string> warnings)
    {
        if (sketched is null)
        {
            return;
        }

        try
        {
            drawingModelDoc.ClearSelection2(true);
            // The segment is selected on its own so the delete removes only it; the selection is
            // cleared again afterwards so no later step inherits it.
            sketched.Select4(false, null);
            drawingModelDoc.EditDelete();
            drawingModelDoc.ClearSelection2(true);
        }
        catch (Exception e)
        {
            warnings.Add($"{subject} failed and the sketch it left in the view could not be removed " +
                         $"({e.GetType().Name}: {e.Message})");
        }
    }

    private static ViewAttempt CreateSectionView(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        IView parent,
        DrawingViewSpec spec,
        double x,
        double y,
        string sectionLabel,
        IReadOnlyList<double[]> occupied,
        double[]? drawableArea,
        double annotationReserveMetres,
        string referencedModelPath,
        List<string> warnings)
    {
        // The parent's placed name is the reference.
        var parentName = DrawingViewNames.OrPlaceholder(parent);

        try
        {
            // The section line is sketched in the parent view, so that view is activated first.
            if (!drawing.ActivateView(parentName))
            {
                return ViewAttempt.Refused($"could not activate parent view '{parentName}' to sketch the section line");
            }

            // A parent whose position cannot be read as an array falls back to the planned centre
            // as the cut's reference point.
            var viewCentre = parent.Position as double[] ?? new[] { x, y };

            // A parent whose outline cannot be read is not treated as a parent of size
            // zero: the cut is placed from the view position alone and the warning says so.
            double[]? parentOutline;
            try
            {
                parentOutline = parent.GetOutline() as double[];
            }
            catch (Exception e)
            {
                parentOutline = null;
                warnings.Add($"section '{sectionLabel}': the outline of parent view '{parentName}' is unreadable " +
                             $"({e.GetType().Name}: {e.Message}) — the cut was placed from the view position instead, " +
                             "so check where the section line landed");
            }

            double parentScale;
            try
            {
                parentScale = ViewSketchSpace.SafeScale(parent.ScaleDecimal);
            }
            catch (Exception e)
            {
                // A scale of 1.0 keeps the sketch going; the warning says the cut lands wrong when
                // the parent is scaled.
                parentScale = 1.0;
                warnings.Add($"section '{sectionLabel}': the scale of parent view '{parentName}' is unreadable " +
                             $"({e.GetType().Name}: {e.Message}) — the cut line was sketched at 1:1, so a scaled parent " +
                             "will show it in the wrong place");
            }

            double extraMetres = 0.0;
            if (spec.SectionOffset is { } offset && offset != 0)
            {
                // The offset is multiplied by the parent scale before the cut is solved, e.g. an
                // offset of 0.01 on a 1:2 parent moves the line 0.005.
                extraMetres = offset * parentScale;
            }

            SectionPresentation.EnsureSectionLabelStyle(drawingModelDoc, warnings);

            var plannedCentre = spec.NormalizedCenter is { Length: >= 2 }
                ? new[] { x, y }
                : null;

            // Try the plan's cut orientation first and fall back to the other when it
            // cannot be cut through the profile centre.
            var attempts = new List<string>();
            // At most two passes, the planned orientation first; each failure reason is collected
            // so a total failure lists both.
            foreach (var verticalCut in CutOrientationsFor(spec))
            {
                var label = verticalCut ? "vertical" : "horizontal";

                var segment = SectionCutLine.Solve(parentOutline, viewCentre, verticalCut, extraMetres);

                var anchorGap = SectionAnchorSolver.GapForReserve(annotationReserveMetres);

                var freeAxis = ViewAlignmentPolicy.FreeAxisFor(spec.CreationIntent, verticalCut);

                var anchor = SectionAnchorSolver.Solve(
                    parentOutline, verticalCut, occupied, drawableArea, new[] { x, y }, anchorGap,
                    preferredCentre: plannedCentre, measuredFootprint: null, freeAxis: freeAxis);

                int createOptions = SectionCreateOptions.For(referencedModelPath);

                var result = SectionViewCutter.Cut(
                    swApp, drawingModelDoc, drawing, segment.InViewSketch(viewCentre, parentScale), anchor, sectionLabel, createOptions,
                    $"section '{sectionLabel}' {label} cut", warnings);

                if (result.Section is { } section)
                {
                    if (attempts.Count > 0)
                    {
                        // Only the first failure is quoted, because success on the second pass
                        // means exactly one orientation failed.
                        warnings.Add($"section '{sectionLabel}': {attempts[0]} — " +
                                     $"cut {label} through the profile centre instead");
                    }

                    if (SectionCreateOptions.Note(referencedModelPath) is { } caveat)
                    {
                        warnings.Add($"section '{sectionLabel}': {caveat}");
                    }

                    SectionPresentation.ApplySectionConventions(section, parentOutline, verticalCut, sectionLabel, warnings);

                    // The section's real extent is known only once it exists.
                    ReanchorOnMeasuredFootprint(
                        section, parentOutline, verticalCut, occupied, drawableArea, anchor, anchorGap, plannedCentre, freeAxis, sectionLabel, warnings);

                    return ViewAttempt.Created(section);
                }

                attempts.Add($"the {label} cut: {result.Failure}");
            }

            // Both orientations failed, which is final, so this is Rejected and not retried.
            return ViewAttempt.Rejected(
                $"no section could be cut through the profile centre of '{parentName}': " + string.Join("; ", attempts));
        }
        catch (Exception e)
        {
            return ViewAttempt.Rejected($"section view creation failed ({e.GetType().Name}: {e.Message})");
        }
        finally
        {
            // Runs on every exit, including early refusals, so the parent view activated for
            // sketching never stays active for the next view's creation.
            try
            {
                if (drawing.GetCurrentSheet() is ISheet currentSheet)
                {
                    drawing.ActivateSheet(currentSheet.GetName());
                }
            }
            catch (Exception e)
            {
                warnings.Add($"could not re-activate the sheet after section '{sectionLabel}' " +
                             $"({e.GetType().Name}: {e.Message}) — later views may misplace");
            }
        }
    }

    /// <summary>
    /// The two orientations a section can be cut in, the plan's first and the other as
    /// the fallback.
    /// </summary>
    private static bool[] CutOrientationsFor(DrawingViewSpec spec) =>
        ViewProjectionDirections.CutsVertically(spec.SectionVertical, spec.SectionDirection)
            ? VerticalCutFirst
            : HorizontalCutFirst;

    /// <summary>
    /// Re-anchors a created view on its measured outline. A view whose measured
    /// footprint lies inside the drawable area and clear of every occupied box is kept
    /// where it is; otherwise its anchor is solved once more with the measured extent,
    /// and the view is moved when that anchor differs.
    /// </summary>
    private static void ReanchorOnMeasuredFootprint(
        IView section,
        double[]? parentOutline,
        bool verticalCut,
        IReadOnlyList<double[]> occupied,
        double[]? drawableArea,
        double[] currentAnchor,
        double gapMetres,
        double[]? plannedAnchor,
        ViewPlacementSolver.FreeAxis freeAxis,
        string sectionLabel,
        List<string> warnings)
    {
        // Re-anchoring needs the parent outline to solve against; without it the view stays where
        // creation put it.
        if (parentOutline is not { Length: >= 4 })
        {
            return;
        }

        double[]? measured;
        try
        {
            measured = section.GetOutline() as double[];
        }
        catch
        {
            return;
        }

        if (measured is not { Length: >= 4 })
        {
            return;
        }

        var extent = new[]
        {
            Math.Abs(measured[2] - measured[0]),
            Math.Abs(measured[3] - measured[1])
        };
        // A zero or negative extent means the outline cannot be trusted, so the view is not moved
        // on it.
        if (extent[0] <= 0 || extent[1] <= 0)
        {
            return;
        }

        // A measured footprint that already fits stays where it is.
        if ((drawableArea is not { Length: >= 4 } || RectGeometry.Contains(drawableArea, measured))
            && (occupied ?? Array.Empty<double[]>()).Where(box => box is { Length: >= 4 }).All(box => !RectGeometry.Intersect(box, measured)))
        {
            return;
        }

        var anchor = SectionAnchorSolver.Solve(
            parentOutline, verticalCut, occupied, drawableArea, currentAnchor, gapMetres, plannedAnchor, extent, freeAxis);
        // Moves are skipped when the new anchor is within 1e-9 of the old one on both axes, so no
        // warning is raised for a move that does nothing.
        if (Math.Abs(anchor[0] - currentAnchor[0]) < 1e-9 && Math.Abs(anchor[1] - currentAnchor[1]) < 1e-9)
        {
            return;
        }

        try
        {
            section.Position = new[] { anchor[0], anchor[1] };
            warnings.Add($"section '{sectionLabel}': re-anchored on its measured " +
                         $"{extent[0] * 1000.0:0.#} × {extent[1] * 1000.0:0.#} mm extent " +
                         "(the pre-cut estimate from the parent view did not clear its neighbours)");
        }
        catch (Exception e)
        {
            warnings.Add($"section '{sectionLabel}': could not re-anchor on its measured extent ({e.Message})");
        }
    }

    private static List<double[]> PlacedOutlines(
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<string> warnings)
    {
        var outlines = new List<double[]>();
        var unreadable = new List<string>();
        foreach (var (planned, view) in viewsByPlannedId)
        {
            if (RectGeometry.TryReadViewOutline(view, out var outline, out var reason))
            {
                outlines.Add(outline);
            }
            else
            {
                unreadable.Add($"{planned} ({reason})");
            }
        }

        if (unreadable.Count > 0)
        {
            warnings.Add("the outline of " + string.Join(", ", unreadable) +
                         " could not be read, so the section anchor was solved without keeping clear of those views — " +
                         "check the section for overlap");
        }

        return outlines;
    }

    private static (double x, double y) PlannedCentre(DrawingViewSpec spec, double sheetW, double sheetH)
    {
        if (spec.NormalizedCenter is { Length: >= 2 })
        {
            var (sx, sy) = SheetGeometry.ToSheetMetres(spec.NormalizedCenter, sheetW, sheetH);
            return (sx, sy);
        }

        // A spec without a planned centre is placed at the sheet centre.
        return (0.5 * sheetW, 0.5 * sheetH);
    }

    /// <summary>
    /// The point a projected view is dropped at: past the parent on the projection
    /// side the plan assigned, one annotation gap and half the parent's size away.
    /// </summary>
    /// <remarks>
    /// An intent without an assigned side is dropped at the planned point; a parent
    /// whose outline cannot be read is dropped there too, with a warning.
    /// </remarks>
    private static (double x, double y) UnfoldDropPoint(
        IView parent,
        DrawingViewSpec spec,
        bool firstAngle,
        double annotationReserveMetres,
        double plannedX,
        double plannedY,
        List<string> warnings)
    {
        // The side comes from kind, section direction and projection angle, so first- and
        // third-angle drop the same kind on opposite sides.
        var side = DrawingPlacementStage.SideOf(spec.Kind, spec.SectionDirection, firstAngle);
        if (side == DrawingPlacementStage.ProjectionSide.None)
        {
            return (plannedX, plannedY);
        }

        if (!RectGeometry.TryReadViewOutline(parent, out var parentOutline, out var reason))
        {
            warnings.Add((spec.Id ?? spec.Kind) +
                         ": the parent view's outline could not be read (" + reason + "), so this projection was " +
                         "dropped at its planned sheet fraction instead of beside the parent it unfolds from — " +
                         "the layout solver has to move it afterwards");
            return (plannedX, plannedY);
        }

        var gap = SectionAnchorSolver.GapForReserve(annotationReserveMetres);
        return side switch
        {
            DrawingPlacementStage.ProjectionSide.Right => (parentOutline[2] + gap + RectGeometry.Width(parentOutline) / 2.0, RectGeometry.CentreY(parentOutline)),
            DrawingPlacementStage.ProjectionSide.Left => (parentOutline[0] - gap - RectGeometry.Width(parentOutline) / 2.0, RectGeometry.CentreY(parentOutline)),
            DrawingPlacementStage.ProjectionSide.Above => (RectGeometry.CentreX(parentOutline), parentOutline[3] + gap + RectGeometry.Height(parentOutline) / 2.0),
            DrawingPlacementStage.ProjectionSide.Below => (RectGeometry.CentreX(parentOutline), parentOutline[1] - gap - RectGeometry.Height(parentOutline) / 2.0),
            _ => throw new ArgumentOutOfRangeException(nameof(side), side, null)
        };
    }

    /// <summary>
    /// The drawn scale of a created view, or null when SolidWorks will not give one back.
    /// </summary>
    public static double? DrawnScale(IView view, string label, List<string> warnings)
    {
        try
        {
            var scale = view.ScaleDecimal;
            // A zero or negative scale is read as none, so the caller falls back to the requested
            // scale.
            return scale > 0 ? scale : null;
        }
        catch (Exception e)
        {
            warnings.Add($"{label}: its scale is unreadable ({e.GetType().Name}: {e.Message})");
            return null;
        }
    }

    /// <summary>
    /// Applies <paramref name="scale"/> to <paramref name="view"/> and returns whether one
    /// is in place afterwards — false when there was none to apply, when SolidWorks threw,
    /// or when what it read back is not the scale that was asked for.
    /// </summary>
    public static bool ApplyScale(
        IView view,
        double? scale,
        string label,
        List<string> warnings)
    {
        // Null, zero, negative and NaN scales are all refused here.
        if (scale is not > 0)
        {
            return false;
        }

        // The view is released from its parent's scale so the scale written below holds.
        var releasedFromParentScale = true;
        try
        {
            // A failure to release is only remembered; the write below is still tried and the
            // read-back decides the result.
            view.UseParentScale = false;
        }
        catch
        {
            releasedFromParentScale = false;
        }

        try
        {
            // The sheet-scale link is cleared as well, or the written decimal scale could be
            // overridden by the sheet.
            view.UseSheetScale = 0;
            view.ScaleDecimal = scale.Value;
        }
        catch (Exception e)
        {
            warnings.Add($"{label}: scale {scale} could not be applied: {e.Message}");
            return false;
        }

        double drawn;
        try
        {
            drawn = view.ScaleDecimal;
        }
        catch (Exception e)
        {
            warnings.Add($"{label}: scale {ViewFitRepair.FormatScale(scale.Value)} was written but could not be " +
                         $"read back ({e.GetType().Name}: {e.Message}) — treat the view as unscaled");
            return false;
        }

        // A read-back is accepted on a match, not exact equality, so rounding in what SolidWorks
        // returns does not count as a refused scale.
        if (ViewFitRepair.ScaleMatches(drawn, scale.Value))
        {
            return true;
        }

        warnings.Add($"{label}: SolidWorks kept the view at {ViewFitRepair.FormatScale(drawn)} after " +
                     $"{ViewFitRepair.FormatScale(scale.Value)} was requested" +
                     (releasedFromParentScale ? "" : " and the parent-scale link could not be cleared") +
                     " — the view still follows its parent or the sheet");
        return false;
    }

    private static string? ShownAssembled(IView view, string label, List<string> warnings)
    {
        var exploded = ExplodedViews.Show(view);
        switch (exploded.Showing)
        {
            // A refusal with a fault and one without produce different excuses; both make the step
            // not as planned, while a state that merely reads assembled or cannot be read is only
            // warned.
            case ExplodedShowing.Refused when exploded.Fault is { } thrown:
                return $"showing it exploded threw ({thrown}), so it is drawn assembled";
            case ExplodedShowing.Refused:
                return "SolidWorks refused to show it exploded, so it is drawn assembled and the balloons " +
                       "point at parts that hide one another";
            case ExplodedShowing.ReadsAssembled:
                warnings.Add($"{label}: the view reports itself assembled after the exploded state was written — " +
                             "check the assembly's exploded view before release");
                return null;
            case ExplodedShowing.Unread:
                warnings.Add($"{label}: the exploded state could not be read back, so it is unverified");
                return null;
            default:
                return null;
        }
    }

    private static void ApplyDisplayMode(IView view, string? displayMode, string label, List<string> warnings)
    {
        // A blank display mode leaves the view as created.
        if (string.IsNullOrWhiteSpace(displayMode))
        {
            return;
        }

        if (DrawingViewPresentationOps.SetDisplayMode(view, displayMode) is { } error)
        {
            warnings.Add($"{label}: display mode '{displayMode}' was not applied: {error}");
        }
    }

    /// <summary>
    /// Moves a freshly created view to its planned normalised centre, converted to
    /// sheet metres.
    /// </summary>
    private static void ApplyPosition(
        IView view,
        double[]? normalizedCenter,
        double sheetW,
        double sheetH,
        string label,
        List<string> warnings)
    {
        // A spec without a planned centre is left where creation put it.
        if (normalizedCenter is not { Length: >= 2 })
        {
            return;
        }

        var (x, y) = SheetGeometry.ToSheetMetres(normalizedCenter, sheetW, sheetH);
        ViewPositionWriter.Place(view, x, y, label, "the planned placement", warnings);
    }

    /// <summary>
    /// Keeps a created view on the sheet. The view's outline is checked against the
    /// sheet; a view that does not fit is moved back inside, and when moving is not
    /// enough its scale is reduced one suggested step at a time — unless it is aligned
    /// to its parent or pinned to its current position, in which case it is only
    /// reported.
    /// </summary>
    private static void FitToSheet(
        IView view,
        DrawingViewSpec spec,
        double startScale,
        double sheetW,
        double sheetH,
        IReadOnlyList<double> scaleLadder,
        string label,
        List<string> warnings,
        bool pinToCurrentPosition = false)
    {
        double centreX, centreY;
        if (pinToCurrentPosition)
        {
            // The position the view already sits at is the one the caller trusted,
            // so the fit check works around that point instead of the planned centre.
            try
            {
                // A position with only one coordinate keeps that x and takes the sheet centre for
                // y; no position at all falls back to the sheet centre on both axes.
                var current = view.Position as double[];
                centreX = current is { Length: >= 1 } ? current[0] : 0.5 * sheetW;
                centreY = current is { Length: >= 2 } ? current[1] : 0.5 * sheetH;
            }
            catch (Exception e)
            {
                centreX = 0.5 * sheetW;
                centreY = 0.5 * sheetH;
                warnings.Add($"{label}: the placed position is unreadable ({e.Message}) — the fit check ran from the sheet centre");
            }
        }
        else
        {
            (centreX, centreY) = PlannedCentre(spec, sheetW, sheetH);
        }

        var currentScale = startScale;
        var scaleRepairs = 0;
        var moves = 0;

        // A view aligned to its parent must keep its parent's scale, so it is never
        // shrunk on its own.
        var alignedToParent = ViewAlignmentPolicy.IsAlignedToParent(spec.CreationIntent);
        // Three scale steps for a free view; zero when the position is pinned or the view is
        // aligned to its parent, which turns the loop into a check that can only move, never
        // shrink.
        var travelMoves = pinToCurrentPosition || alignedToParent ? 0 : 3;

        while (true)
        {
            double[]? outline;
            try
            {
                outline = view.GetOutline() as double[];
            }
            catch (Exception e)
            {
                warnings.Add($"{label}: the view outline is unreadable ({e.GetType().Name}: {e.Message}) — " +
                             "it was placed but never checked against the sheet border");
                return;
            }

            var decision = ViewFitRepair.Evaluate(
                outline ?? Array.Empty<double>(),
                centreX,
                centreY,
                sheetW,
                sheetH,
                currentScale,
                scaleLadder,
                allowTranslation: moves < 2);

            if (decision.Fits)
            {
                if (scaleRepairs > 0 || moves > 0)
                {
                    var repair = scaleRepairs > 0
                        ? $"reduced to {ViewFitRepair.FormatScale(currentScale)}" + (moves > 0 ? " after translation" : "")
                        : $"translated back inside the sheet at {ViewFitRepair.FormatScale(currentScale)} (scale preserved)";
                    // Reports the scale the view started at beside what was done, e.g. "exceeded
                    // the sheet at 1:2 — reduced to 1:5 after translation", so the drop is visible
                    // in the report.
                    warnings.Add($"auto-repaired: {label} exceeded the sheet at {ViewFitRepair.FormatScale(startScale)} — {repair}");
                }

                return;
            }

            if (decision.SuggestedCenter is { Length: >= 2 } suggestedCenter)
            {
                MoveTo(view, suggestedCenter[0], suggestedCenter[1], label, warnings);
                // The working centre follows the move, so a later scale repair re-centres on where
                // the view now is, not on the planned point it was moved away from.
                centreX = suggestedCenter[0];
                centreY = suggestedCenter[1];
                moves++;
                continue;
            }

            if (decision.Unrecoverable || decision.SuggestedScale is not { } suggestedScale)
            {
                break;
            }

            // Scale repairs are capped by travelMoves, which is zero for a pinned or
            // parent-aligned view, so such a view never gets a scale written here and falls
            // through to the report below. Any other view may drop at most three ladder steps.
            if (scaleRepairs >= travelMoves
                || !ApplyScale(view, suggestedScale, label, warnings))
            {
                break;
            }

            // After a scale change the view is put back on the working centre, so the next outline
            // read measures the new scale at the same point rather than wherever the rescale left
            // it.
            MoveTo(view, centreX, centreY, label, warnings);
            currentScale = suggestedScale;
            scaleRepairs++;
        }

        // Reached when the ladder is exhausted, a step was refused, the cap was hit or the
        // evaluation said nothing more can help; an aligned view gets a message that points at the
        // sheet scale instead of at this view.
        warnings.Add(alignedToParent
            ? $"{label}: the view exceeds the sheet ({sheetW:0.###} × {sheetH:0.###} m) at " +
              $"{ViewFitRepair.FormatScale(currentScale)}, and it is projected from a parent it must stay in " +
              "scale with — it was not shrunk on its own; the whole sheet has to drop a scale step"
            : $"{label}: view outline still exceeds the sheet ({sheetW:0.###} × {sheetH:0.###} m) even at " +
              $"{ViewFitRepair.FormatScale(currentScale)} — user review required");
    }

    /// <summary>Translates a view to a sheet-metre position for the out-of-bounds repair.</summary>
    private static void MoveTo(IView view, double x, double y, string label, List<string> warnings)
    {
        ViewPositionWriter.Place(view, x, y, label, "the move back inside the sheet", warnings);
    }

    /// <summary>
    /// The result of one attempt to create a view: the view, or the reason there is
    /// none and whether asking again could change that.
    /// </summary>
    internal readonly record struct ViewAttempt(IView? View, string? Reason, bool WorthRetrying)
    {
        public bool FlatShownAsConfiguration { get; init; }

        public bool FlatShowedTheFoldedPart { get; init; }

        /// <summary>
        /// Created views are never worth retrying; only Refused sets that flag.
        /// </summary>
        public static ViewAttempt Created(IView view) => new(view, null, false);

        public static ViewAttempt Rejected(string reason) => new(null, reason, false);

        public static ViewAttempt Refused(string reason) => new(null, reason, true);
    }
}
