using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox.Query;
using Qa = Vellafen.Drawings.Qa.Gates;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static Vellafen.Drawings.Contracts.Supplied;

namespace Vellafen.Drawings.Execution;

internal static class DrawingViewEditOps
{
    public static DrawingEditResult MoveView(ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing,
        DrawingEditRequest request, double sheetW, double sheetH)
    {
        var name = Supplied.Text(request.ViewName);
        var target = Supplied.Point(request.Center);
        if (name is null || target is null)
            return DrawingEditResult.Fail("move_drawing_view needs the view's name and a center");

        var view = DrawingDocumentProbe.FindView(drawing, name);
        if (view is null)
            return DrawingEditResult.Fail($"view '{name}' not found on the drawing");

        var warnings = new List<string>();

        // Where `view.Position` sits before the move. It is read again after the
        // set, so the verb reports what the view did, not what it was asked.
        var before = ViewPosition(view);
        // At least an [x, y] anchor is needed: both the box check and the put-back work from it.
        if (before is not { Length: >= 2 })
            return DrawingEditResult.Fail(
                $"view '{name}' was not moved: its anchor could not be read, " +
                "so where the move puts its box is unknown");

        // The target in sheet metres, the frame `Position` is set in.
        var (targetX, targetY) = SheetGeometry.ToSheetMetres(target, sheetW, sheetH);

        // Bounds-check the move it was asked to make: the view's box is translated
        // by that same distance, so the check needs no re-reading of the sheet.
        var target2 = new[] { targetX, targetY };
        // This check runs before any set, so a refused move never touches the sheet.
        var offPaper = BoxOffThePaper(view, name, before, target2, sheetW, sheetH);
        if (offPaper is not null)
            return DrawingEditResult.Fail(offPaper);

        // A projection must stay on the side of its parent that the projection
        // angle gives it; see ProjectionSideGuard.
        var firstAngle = ProjectionSideGuard.FirstAngle(view);
        var misplaced = ProjectionSideGuard.RefuseMove(
            view, name, before, target2, firstAngle, sheetW, sheetH);
        if (misplaced is not null)
            return DrawingEditResult.Refuse(misplaced);

        // The watch is taken before the set, so after the move it can report only projections that
        // became misplaced through this move, not ones that already were.
        var left = ProjectionSideGuard.Watch(drawing, view, firstAngle);
        // A failure here returns before the put-back check, because the view is taken to have
        // stayed put.
        try { view.Position = target2; }
        catch (Exception exception)
        {
            return DrawingEditResult.Fail(
                $"view '{name}' refused the move (alignment constraint?): {exception.Message}");
        }

        // A move that put a watched projection on the wrong side is put back.
        var newlyMisplaced = ProjectionSideGuard.NewlyMisplaced(left);
        if (newlyMisplaced is not null)
            return PutBack(view, name, before, newlyMisplaced);

        var after = DrawingDocumentProbe.ReadViewState(view, sheetW, sheetH);
        // The center is compared in the request's units with a 0.01 tolerance, and only a warning
        // is raised. A clamped landing still counts as a move.
        if (after.Center is { Length: >= 2 } c &&
            (Math.Abs(c[0] - target[0]) > 0.01 || Math.Abs(c[1] - target[1]) > 0.01))
        {
            warnings.Add("the view did not land exactly at the requested center — " +
                         "SolidWorks clamps aligned projected views to their free axis");
        }

        // "Moved" is read off the view, not off SolidWorks' answer: a move that
        // lands exactly where the view already was reports success and changes
        // nothing.
        var afterPosition = ViewPosition(view);
        // A shift of more than 0.0005 sheet metres (0.5 mm) counts as a move. Anything smaller is
        // treated as the view holding still.
        var moved = SectionRecutPolicy.PositionMoved(before, afterPosition, 0.0005);

        // Sections cut from this view are re-cut once it has moved.
        if (moved)
            SectionArtifactSweep.RecutDependents(swApp, doc, drawing, view,
                sheetW, sheetH, warnings);

        // Arrows are re-aligned even when nothing moved, since that costs only a readback.
        SectionArtifactSweep.ReAlignArrows(drawing, view, warnings);

        if (!moved)
            warnings.Add($"view '{name}' is where it already was — SolidWorks accepted " +
                         "the move and held the view, so nothing on the sheet changed");

        return new DrawingEditResult
        {
            Success = true,
            Changed = moved,
            Message = moved
                ? $"moved view '{name}'"
                : $"view '{name}' did not move",
            View = after,
            Placement = moved && before is not null && afterPosition is not null
                ? SheetPlacement.Between(before, afterPosition) : null,
            Warnings = warnings,
        };
    }

    public static DrawingEditResult ScaleView(
        ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request,
        double sheetW, double sheetH, ViewScaleLabelPlan labelling)
    {
        var view = DrawingDocumentProbe.FindView(drawing, request.ViewName);
        if (view is null)
            return DrawingEditResult.Fail($"view '{request.ViewName}' not found on the drawing");

        // The scales and their labels, read BEFORE the set.
        var before = ViewScaleLabels.Read(drawing);
        double? scaleBefore = null;
        // An unreadable scale stays null and is passed to the change check as unknown.
        try { scaleBefore = view.ScaleDecimal; } catch { }

        var warnings = new System.Collections.Generic.List<string>();
        if (!DrawingViewStage.ApplyScale(view, request.Scale.Value, request.ViewName, warnings))
            return DrawingEditResult.Fail(
                $"view '{request.ViewName}' did not take scale {ViewFitRepair.FormatScale(request.Scale.Value)}: {string.Join("; ", warnings)}");

        // Sections cut from this view are re-cut only when the scale really changed.
        if (SectionRecutPolicy.ScaleChanged(scaleBefore, request.Scale, 1e-06))
            SectionArtifactSweep.RecutDependents(swApp, doc, drawing, view, sheetW, sheetH,
                warnings);
        var telling = ViewScaleLabels.AfterTheEdit(
            doc, drawing, sheetW, sheetH, before, labelling, warnings);

        return new DrawingEditResult
        {
            Success = true,
            Message = ViewScaleLabels.Telling(
                $"scaled view '{request.ViewName}' to " +
                ViewFitRepair.FormatScale(request.Scale.Value), telling),
            View = DrawingDocumentProbe.ReadViewState(view, sheetW, sheetH),
            Warnings = warnings,
        };
    }

    public static DrawingEditResult SetSheetScale(ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request,
        double sheetW, double sheetH, ViewScaleLabelPlan labelling)
    {
        // The current sheet and its properties. Sheet.GetProperties() returns
        // [paperSize, templateIn, scale1, scale2, scaleLinkedToModel, dispFactor, dispOffset].
        if (drawing.GetCurrentSheet() is not ISheet sheet)
            return DrawingEditResult.Fail("set_sheet_scale: GetCurrentSheet returned null");

        if (sheet.GetProperties() is not double[] props || props.Length < 7)
            return DrawingEditResult.Fail("set_sheet_scale: sheet GetProperties unavailable — cannot change the scale safely");
        // The ratio before the change comes from the same properties array. The re-cut below
        // compares it with scale1 / scale2. For example, 1:2 before and 1:2 after re-cuts nothing.
        var ratioBefore = SheetGeometry.RatioOf(props);
        var before = ViewScaleLabels.Read(drawing);
        var paper = (int)props[0];                                        // keep the current paper size
        var templateIn = (int)props[1];
        var linked = props[4] != 0;
        var dispFactor = props[5];
        var dispOffset = props[6];

        // The scale value is written as a pair (scale1 : scale2).
        var (scale1, scale2) = SheetGeometry.ToRatio(request.Scale.Value);

        // Every property other than the scale is written back as it was read. The final argument
        // is false, so no other sheet setting is asked to change.
        sheet.SetProperties2(paper, templateIn, scale1, scale2, linked, dispFactor, dispOffset, false);

        // Read back: GetProperties()[2]/[3] are scale1/scale2, so the sheet must now
        // report the requested ratio. This is what distinguishes a real change from
        // a silent no-op.
        var after = sheet.GetProperties() as double[];
        // The change is confirmed from a fresh GetProperties call, not from the setter. A sheet
        // that ignored the call fails here before any section is re-cut.
        if (!SheetGeometry.MatchesRatio(after, scale1, scale2))
            return DrawingEditResult.Fail(
                $"set_sheet_scale: sheet still reports {SheetGeometry.RatioText(after) ?? "no readable scale"} after SetProperties2");

        var warnings = new List<string>();
        if (SectionRecutPolicy.ScaleChanged(ratioBefore, (double)scale1 / scale2, 1e-06))
            SectionArtifactSweep.RecutSheetScaleDependents(
                swApp, doc, drawing, sheetW, sheetH, warnings);
        var telling = ViewScaleLabels.AfterTheEdit(
            doc, drawing, sheetW, sheetH, before, labelling, warnings);
        return new DrawingEditResult
        {
            Success = true,
            Message = ViewScaleLabels.Telling(
                $"sheet scale set to {scale1}:{scale2} — the title-block SCALE field follows it; " +
                "views with an explicit scale keep their own", telling),
            Warnings = warnings,
        };
    }

    // Refuses a move whose translated view box would leave the paper. A view
    // whose outline cannot be read is refused as well: where the move would put
    // it is unknown.
    static string? BoxOffThePaper(
        SolidWorks.Interop.sldworks.IView view, string name, double[] anchor, double[] target,
        double sheetW, double sheetH)
    {
        if (!RectGeometry.TryReadViewOutline(view, out var box, out var reason))
            return $"view '{name}' was not moved: its box could not be read ({reason}), so where the move puts it is unknown";

        // Where the box ends up is where it was plus the distance the anchor
        // travels.
        var moved = RectGeometry.Translate(box, target[0] - anchor[0], target[1] - anchor[1]);
        if (RectGeometry.Contains(RectGeometry.Paper(sheetW, sheetH), moved)) return null;
        // The gap between the box centre and the anchor explains why a centred target can still
        // overhang: the anchor need not be the box centre.
        var offset = new[] { RectGeometry.CentreX(box) - anchor[0], RectGeometry.CentreY(box) - anchor[1] };
        return $"view '{name}' was not moved: with its anchor at {QueryText.Point(target)} its box would be {QueryText.Box(Qa::SheetBox.Of(moved))}, off the {QueryText.Size(sheetW, sheetH)} paper; the box centre sits {QueryText.Point(offset)} " +
               "from the anchor";
    }

    // The move left a projection on the wrong side of its parent, so the view is
    // moved back to where it was. A failed restore is stated rather than hidden.
    static DrawingEditResult PutBack(IView view, string name, double[] before, ProjectionMisplacement broken)
    {
        // A new two-element array is set, so an anchor read with extra elements is restored only
        // as [x, y].
        try { view.Position = new double[] { before[0], before[1] }; }
        catch (System.Exception refused)
        {
            return DrawingEditResult.Fail(
                $"view '{name}' moved, and then {broken.Describe()}; putting it back failed " +
                $"({refused.GetType().Name}: {refused.Message}), so the sheet now shows that projection on the wrong side");
        }
        return DrawingEditResult.Refuse(
            $"view '{name}' was put back where it was: the move left {broken.Describe()}");
    }

    // The view's outline in sheet metres, or null when it cannot be read.
    static double[]? ViewOutline(SolidWorks.Interop.sldworks.IView view) =>
        RectGeometry.TryReadViewOutline(view, out var box, out _) ? box : null;

    static double[]? ViewPosition(SolidWorks.Interop.sldworks.IView view)
    {
        try { return view.Position as double[]; } catch { return null; }
    }

    static double ViewScale(SolidWorks.Interop.sldworks.IView view)
    {
        try { return ViewSketchSpace.SafeScale(view.ScaleDecimal); }
        catch { return 1.0; }
    }

    // Deletes the parent's section lines whose label IS this letter (or the only
    // line, when no label can be read), then the sketch segments left behind at
    // their coordinates. The same letter of an unrelated cut elsewhere survives.
    public static int DeleteParentSectionLines(IModelDoc2 doc, IDrawingDoc drawing, IView parent,
        string label, List<string> warnings)
    {
        var deleted = 0;
        try
        {
            var sections = (parent.GetSectionLines() as object[])?.OfType<IDrSection>().ToList();
            if (sections is null || sections.Count <= 0) return 0;

            // The parent is made the active view before its lines are selected.
            try { drawing.ActivateView(DrawingViewNames.OrEmpty(parent)); } catch { }

            var wanted = LayoutIssueDetector.NormalizeSectionLabel(label);
            // Labels are read once up front to decide whether letter matching is possible at all.
            // One blank label does not switch the whole parent to the unlabelled rule.
            var labelled = SectionLineReadback.ReadLines(parent)
                .Any(cut => !string.IsNullOrWhiteSpace(cut.Label));
            // The raw coordinates are kept before any callout is deleted, because after the delete
            // the readback no longer sees those lines. The same filter as the loop below is used,
            // so only segments of lines that could be deleted are swept.
            var rawLines = SectionLineReadback.ReadLines(parent)
                .Where(cut => cut.RawLine is { Length: >= 4 }
                              && (Unlabelled(labelled, sections.Count)
                                  || LayoutIssueDetector.NormalizeSectionLabel(cut.Label) == wanted))
                .Select(cut => cut.RawLine!)
                .ToList();

            foreach (var sec in sections)
            {
                string? sectionLabel = null, secName = null;
                try { sectionLabel = sec.GetLabel(); } catch { }
                try { secName = sec.GetName(); } catch { }
                // A section whose label cannot be read is skipped once labels are in use, since
                // its normalized label will not equal the wanted letter.
                if (!Unlabelled(labelled, sections.Count)
                    && LayoutIssueDetector.NormalizeSectionLabel(sectionLabel) != wanted) continue;
                if (string.IsNullOrWhiteSpace(secName)) continue;
                doc.ClearSelection2(true);
                // A line that cannot be selected is skipped and not counted. If every line is
                // skipped, the stale-segment sweep does not run.
                if (!doc.Extension.SelectByID2(secName, "SECTIONLINE", 0, 0, 0, false, 0, null, 0))
                    continue;
                doc.EditDelete();
                deleted++;
            }
            doc.ClearSelection2(true);
            // Leftover segments are swept only when a callout was really removed. Without that, a
            // failed selection could still take away segments of a live cut.
            if (deleted > 0)
                DeleteLeftoverCutLineSegments(doc, parent, rawLines);
        }
        catch (Exception e)
        {
            // Any exception aborts the whole cleanup, but the count deleted so far is still
            // returned, so callers may see a partial result.
            warnings.Add($"stale cut-line cleanup failed ({e.GetType().Name}: {e.Message}) — " +
                         "falling back to view deletion only");
        }
        return deleted;
    }

    // After the SECTIONLINE callout is removed, remaining segments of the parent's
    // sketch still matching a deleted line's coordinates are stale — select and
    // delete them.
    static void DeleteLeftoverCutLineSegments(IModelDoc2 doc, IView parent,
        IReadOnlyList<double[]> rawLines)
    {
        if (rawLines.Count == 0) return;
        var sk = parent.GetSketch() as SolidWorks.Interop.sldworks.ISketch;
        if (sk is null) return;
        // Only sketch lines whose endpoints match a deleted cut are removed. Arcs and other
        // segment types are never touched.
        if (sk.GetSketchSegments() is not object[] segs) return;
        foreach (var seg in segs.OfType<SolidWorks.Interop.sldworks.ISketchSegment>())
        {
            var line = seg as SolidWorks.Interop.sldworks.ISketchLine;
            if (line is null) continue;
            var sp = line.GetStartPoint2() as SolidWorks.Interop.sldworks.ISketchPoint;
            var ep = line.GetEndPoint2() as SolidWorks.Interop.sldworks.ISketchPoint;
            if (sp is null || ep is null) continue;
            var sx = sp.X; var sy = sp.Y; var ex = ep.X; var ey = ep.Y;
            if (!MatchesDeletedCutLine(sx, sy, ex, ey, rawLines)) continue;
            doc.ClearSelection2(true);
            // Each segment is selected alone, with no append, so one delete never takes a
            // previously selected item.
            try { seg.Select4(false, null); doc.EditDelete(); } catch { }
        }
        doc.ClearSelection2(true);
    }

    internal static bool MatchesDeletedCutLine(
        double startX, double startY, double endX, double endY,
        IReadOnlyList<double[]> rawLines)
    {
        // Endpoints match within 1e-6 in either direction, so a segment sketched end to start
        // still counts as the deleted line. Each raw line is read as [x1, y1, x2, y2].
        bool Eq(double a, double b) => Math.Abs(a - b) <= 1e-6;
        return rawLines.Any(raw =>
            (Eq(startX, raw[0]) && Eq(startY, raw[1]) && Eq(endX, raw[2]) && Eq(endY, raw[3]))
            || (Eq(startX, raw[2]) && Eq(startY, raw[3]) && Eq(endX, raw[0]) && Eq(endY, raw[1])));
    }

    public static DrawingEditResult RecreateSection(
        ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request,
        double sheetW, double sheetH, double? offsetMetres = null)
    {
        var resolution = WrapperResolver.LoadEmbedded().ResolveByName("CreateSectionView");
        if (!resolution.Supported)
            return DrawingEditResult.Fail(
                $"recreate_section_view: {resolution.SkipReason ?? "section creation wrapper is not probe-confirmed on this host"}");

        var oldView = DrawingDocumentProbe.FindView(drawing, request.ViewName);
        if (oldView is null)
            return DrawingEditResult.Fail($"section view '{request.ViewName}' not found on the drawing");
        var parent = DrawingDocumentProbe.FindView(drawing, request.ParentViewName);
        if (parent is null)
            return DrawingEditResult.Fail($"parent view '{request.ParentViewName}' not found on the drawing");

        // The letter is taken from the old view's name, and "A" is used when the name does not
        // parse as a section name.
        var label = SectionLabelSequence.ParseLetter(DrawingViewNames.OrEmpty(oldView)) ?? "A";
        // Geometry read BEFORE deletion: position, scale setting and label of the
        // old section are restored on the new one.
        double[] newPos;
        // A position that cannot be read falls back to [0, 0], the sheet origin, so the new
        // section is still placed rather than refused.
        try { newPos = (oldView.Position as double[]) ?? new double[2]; }
        catch { newPos = new double[2]; }
        var oldScale = ViewScaleSetting.Of(oldView);
        var oldLabel = ViewLabelIdentity.Of(oldView);

        var warnings = new List<string>();
        // The view that carries this letter's cut line, or the named parent.
        var owner = DrawingDocumentProbe.FindSectionLineOwner(drawing, label, request.ViewName) ?? parent;
        // The cut's DIRECTION is read off the line before it is deleted: a
        // refresh must re-cut exactly what it replaces.
        var wasVertical = SectionRecutPolicy.VerticalFromLine(
            SectionLineReadback.FindLine(owner, label));
        // Deleted BEFORE the section view (and before re-cutting), so the new
        // lines land on a clean span.
        var parentLinesCleaned = DeleteParentSectionLines(
            doc, drawing, owner, label, warnings);
        // The cut-line cleanup can take the section view with it, so the view is looked up again
        // before it is deleted by name. Otherwise a second delete would be run on a view that is
        // already gone.
        if (DrawingDocumentProbe.FindView(drawing, request.ViewName) is not null)
        {
            doc.ClearSelection2(true);
            if (!doc.Extension.SelectByID2(DrawingViewNames.OrEmpty(oldView), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                return DrawingEditResult.Fail($"section view '{request.ViewName}' could not be selected for deletion");
            doc.EditDelete();

            if (DrawingDocumentProbe.FindView(drawing, request.ViewName) is not null)
                return DrawingEditResult.Fail($"EditDelete ran but section view '{request.ViewName}' is still present");

            // When nothing was cleaned before the delete, the line may only now be findable under
            // its owner, so the owner is resolved a second time after the view is gone.
            if (parentLinesCleaned == 0)
            {
                // Fallback: nothing was cleaned before the delete, so the owner is
                // looked up again and its lines are cleaned now.
                var ownerFallback = DrawingDocumentProbe.FindSectionLineOwner(
                    drawing, label, request.ViewName) ?? parent;
                DeleteParentSectionLines(doc, drawing, ownerFallback, label, warnings);
            }
        }

        var parentName = DrawingViewNames.OrEmpty(parent);
        try
        {
            // The section build sketches its line on the active view, so the
            // parent must be the active view here.
            if (!drawing.ActivateView(parentName))
                return DrawingEditResult.Fail(
                    $"recreate_section_view: could not activate parent view '{parentName}' (the section view was deleted and not recreated — " +
                    "add_drawing_view places a section again)");

            var parentOutline = ViewOutline(parent);
            var parentPosition = ViewPosition(parent);
            var parentScale = ViewScale(parent);
            // The offset defaults to 0 here, so a recreated section is cut through the parent's
            // anchor line, not at the old line's offset.
            var cut = SectionCutLine.Solve(
                    parentOutline, parentPosition, wasVertical, offsetMetres ?? 0)
                .InViewSketch(parentPosition, parentScale);
            var created = SectionViewCutter.Cut(swApp, doc, drawing, cut,
                newPos, label,
                SectionCreateOptions.For(DrawingViewWalk.ReferencedModelPath(drawing)),
                $"section '{label}'", warnings);
            if (created.Section is not { } newView)
                return DrawingEditResult.Fail(
                    $"recreate_section_view: {created.Failure} (the section view was deleted and not recreated — " +
                    "add_drawing_view places a section again)");
            SectionPresentation.ApplySectionConventions(
                newView, parentOutline, wasVertical, label, warnings);
            // The message names the section in the "X-X" form. With label "B" this reads "section
            // 'B-B'".
            var recreated = $"section '{label}-{label}'";
            // Scale and label are restored after the section conventions are applied, so the old
            // view's settings override whatever those conventions set.
            oldScale.RestoreOn(newView, recreated, warnings);
            oldLabel.RestoreOn(newView, recreated, warnings);
            return new DrawingEditResult
            {
                Success = true,
                Message = $"recreated section '{label}-{label}' on parent '{parentName}' at its current geometry (new view '{DrawingViewNames.OrEmpty(newView)}') — " +
                          "cut line, label and arrows now track the views",
                View = DrawingDocumentProbe.ReadViewState(newView, sheetW, sheetH),
                Warnings = warnings,
            };
        }
        finally
        {
            // Re-activate the current sheet so no view stays active for editing.
            try
            {
                if (drawing.GetCurrentSheet() is ISheet sheet) drawing.ActivateSheet(sheet.GetName());
            }
            catch { }
        }
    }

    public static DrawingEditResult DeleteView(IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request)
    {
        var view = DrawingDocumentProbe.FindView(drawing, request.ViewName);
        if (view is null)
            return DrawingEditResult.Fail($"view '{request.ViewName}' not found on the drawing");
        // The names are listed before and after the delete, so the views removed with this one can
        // be reported as cascaded.
        var before = DrawingDocumentProbe.ListViewNames(drawing);
        var target = DrawingViewNames.OrEmpty(view);
        var warnings = new List<string>();
        // A section view owns a cut line ON ITS PARENT; delete it with the view
        // so an orphan "A-A" line does not linger.
        var letter = SectionLabelSequence.ParseLetter(target);
        // Only views whose name parses as a section letter have their parent's line removed.
        if (letter is not null)
        {
            var lineOwner = DrawingDocumentProbe.FindSectionLineOwner(drawing, letter, target);
            if (lineOwner is not null)
                DeleteParentSectionLines(doc, drawing, lineOwner, letter, warnings);
        }
        // Line cleanup may already have removed the view, so it is deleted only if it is still
        // present. The check below still confirms it is gone.
        if (DrawingDocumentProbe.FindView(drawing, target) is not null)
        {
            doc.ClearSelection2(true);
            if (!doc.Extension.SelectByID2(target, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                return DrawingEditResult.Fail($"view '{target}' could not be selected for deletion");
            doc.EditDelete();
        }

        var after = DrawingDocumentProbe.ListViewNames(drawing);
        if (after.Contains(target, StringComparer.OrdinalIgnoreCase))
            return DrawingEditResult.Fail($"EditDelete ran but view '{target}' is still present");
        var cascaded = before
            .Where(n => !string.Equals(n, target, StringComparison.OrdinalIgnoreCase) && !after.Contains(n, StringComparer.OrdinalIgnoreCase))
            .ToList();
        return new DrawingEditResult
        {
            Success = true,
            Message = $"deleted view '{target}'" +
                      (cascaded.Count > 0
                          ? " — its dependent view(s) cascaded with it: " + string.Join(", ", cascaded) +
                            " (undo_drawing_edit restores the delete)"
                          : " (undo_drawing_edit restores it)"),
            Warnings = warnings,
        };
    }

    public static DrawingEditResult AddView(ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request,
        double sheetW, double sheetH, ViewScaleLabelPlan labelling)
    {
        var kind = request.ViewKind.Trim();
        // The scales and their labels, read before the placement.
        var before = ViewScaleLabels.Read(drawing);

        // Metres, not the request's sheet fractions: the view is placed in the
        // sheet's coordinate system.
        var (x, y) = SheetGeometry.ToSheetMetres(request.Center, sheetW, sheetH);
        var warnings = new List<string>();
        SectionCutCheck sectionCheck = new(null, null);

        // The request's model path wins. Otherwise the model referenced by the drawing's existing
        // views is used, which is null on an empty sheet.
        var mv = Supplied.Text(request.ModelPath) ?? DrawingViewWalk.ReferencedModelPath(drawing);
        var mvConfig = mv is null ? null : DrawingModelConfiguration.Of(drawing, mv);
        IView? view; IView? center = null;
        if (DrawingAddViewKinds.NamedOrientation(kind) is { } named)
        {
            if (mv is null)
                return DrawingEditResult.Fail(
                    "add_drawing_view: this drawing carries no model view to read the referenced model from, " +
                    "and the request names no modelPath — on an empty sheet the first view has to say which part or assembly it shows");
            var made = NamedModelViews.Create(swApp, drawing, mv, named, x, y);
            if (made.View is not { } namedView) return DrawingEditResult.Fail($"add_drawing_view: {made.Reason}");
            view = namedView;
        }
        else if (string.Equals(kind, "projected", StringComparison.OrdinalIgnoreCase))
        {
            center = DrawingDocumentProbe.FindView(drawing, request.ParentViewName);
            if (center is null)
                return DrawingEditResult.Fail($"parent view '{request.ParentViewName}' not found on the drawing");
            doc.ClearSelection2(true);
            if (!doc.Extension.SelectByID2(DrawingViewNames.OrEmpty(center), "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                return DrawingEditResult.Fail($"could not select parent view '{request.ParentViewName}' for projection");
            // The parent must be the only selected item when this call runs. The selection above
            // clears and then selects just that view.
            view = drawing.CreateUnfoldedViewAt3(x, y, 0.0, false);
            if (view is null)
                return DrawingEditResult.Fail("add_drawing_view: CreateUnfoldedViewAt3 returned null — the target center may not project from the parent (try a center clearly above/below/beside it)");
        }
        else if (DrawingAddViewKinds.Is(kind, "auxiliary"))
        {
            center = DrawingDocumentProbe.FindView(drawing, request.ParentViewName);
            if (center is null)
                return DrawingEditResult.Fail($"parent view '{request.ParentViewName}' not found on the drawing");
            // The new view's own name, reserved before the call.
            var viewName = SectionLabelSequence.NextFreeLetter(DrawingDocumentProbe.ListViewNames(drawing));
            var spec = new DrawingViewSpec
            {
                Kind = "auxiliary",
                AuxiliaryFoldAngleDegrees = request.FoldAngleDegrees
            };
            var made = DerivedViewStage.CreateAuxiliaryView(
                swApp, doc, drawing, center, spec, x, y, viewName, warnings);
            if (made.View is not { } foldedView)
                return DrawingEditResult.Fail($"add_drawing_view: {made.Reason ?? "SolidWorks created no view"}");
            view = foldedView;
        }
        else
        {
            var resolution = WrapperResolver.LoadEmbedded().ResolveByName("CreateSectionView");
            if (!resolution.Supported)
                return DrawingEditResult.Fail($"add_drawing_view: {resolution.SkipReason ?? "section creation wrapper is not probe-confirmed on this host"}");
            center = DrawingDocumentProbe.FindView(drawing, request.ParentViewName);
            if (center is null)
                return DrawingEditResult.Fail($"parent view '{request.ParentViewName}' not found on the drawing");
            var label = Supplied.Text(request.Label)
                ?? SectionLabelSequence.NextFreeLetter(DrawingDocumentProbe.ListViewNames(drawing));
            // The direction and offset are named on the REQUEST, so the cut the caller
            // described is the line that is sketched.
            var requested = SectionCut.Requested(request);
            // The check below reads the parent's line back, so it must run after creation, with
            // the parent's current outline and scale.
            view = CutSectionOnParent(swApp, doc, drawing, center, label, requested, x, y, warnings, out var failure);
            if (view is null) return DrawingEditResult.Fail($"add_drawing_view: {failure}");
            sectionCheck = SectionCut.Confirm(
                center, label, requested, ViewOutline(center), ViewScale(center));
            if (sectionCheck.Landed is not true && sectionCheck.Note is not null)
                warnings.Add(sectionCheck.Note);
        }

        // Held before anything (scale, selection) is done to the new view.
        var hold = ModelViewConfiguration.Hold(swApp, doc, mv, view, center, warnings, mvConfig);
        if (hold is not null) return DrawingEditResult.Fail($"add_drawing_view: {hold}");

        // A scale of zero or less is ignored, and the view keeps the scale it was created at. A
        // failed scale adds only warnings.
        if (request.Scale is { } vs and > 0) DrawingViewStage.ApplyScale(view, vs, DrawingViewNames.OrEmpty(view), warnings);
        var telling = ViewScaleLabels.AfterTheEdit(
            doc, drawing, sheetW, sheetH, before, labelling, warnings);
        var message = ViewScaleLabels.Telling(
            $"added {kind} view '{DrawingViewNames.OrEmpty(view)}'", telling);

        // A section whose cut was read back as wrong fails the edit; an
        // unconfirmed one only says so.
        return new DrawingEditResult
        {
            Success = sectionCheck.Landed is not false,
            Changed = true,
            Message = sectionCheck.Landed is { } section
                ? (section ? $"{message} — read back: {sectionCheck.Note}" : $"{message} — {sectionCheck.Note}")
                : message,
            View = DrawingDocumentProbe.ReadViewState(view, sheetW, sheetH),
            Warnings = warnings,
        };
    }

    // Sketches the requested cut on the parent and creates the section view.
    // Returns the new view, or null with the reason in `failReason`.
    static IView? CutSectionOnParent(
        ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing, IView parent, string label,
        SectionCut requested,
        double x, double y, List<string> warnings, out string failReason)
    {
        // It is set to empty first because the out parameter must be assigned on every path,
        // including a successful one.
        failReason = "";
        var parentName = DrawingViewNames.OrEmpty(parent);
        try
        {
            if (!drawing.ActivateView(parentName))
            {
                failReason = $"could not activate parent view '{parentName}' to sketch the section line";
                return null;
            }
            var parentOutline = ViewOutline(parent);
            var parentPosition = ViewPosition(parent);
            var parentScale = ViewScale(parent);
            // The requested offset is turned into sheet metres using the parent's scale before the
            // line is solved.
            var cut = SectionCutLine.Solve(
                parentOutline, parentPosition, requested.Vertical, requested.SheetOffsetMetres(parentScale));
            var created = SectionViewCutter.Cut(swApp, doc, drawing, cut.InViewSketch(parentPosition, parentScale),
                new[] { x, y }, label,
                SectionCreateOptions.For(DrawingViewWalk.ReferencedModelPath(drawing)),
                $"section '{label}'", warnings);
            if (created.Section is not { } section)
            {
                failReason = created.Failure;
                return null;
            }
            SectionPresentation.ApplySectionConventions(
                section, parentOutline, requested.Vertical, label, warnings);
            return section;
        }
        catch (Exception e)
        {
            failReason = $"section creation failed: {e.GetType().Name}: {e.Message}";
            return null;
        }
        finally
        {
            try
            {
                if (drawing.GetCurrentSheet() is ISheet sheet) drawing.ActivateSheet(sheet.GetName());
            }
            catch { }
        }
    }

    public static DrawingEditResult RenameView(IDrawingDoc drawing, DrawingEditRequest request,
        double sheetW, double sheetH)
    {
        var view = DrawingDocumentProbe.FindView(drawing, request.ViewName);
        if (view is null)
            return DrawingEditResult.Fail($"view '{request.ViewName}' not found on the drawing");
        var newName = request.NewName.Trim();
        if (DrawingDocumentProbe.FindView(drawing, newName) is not null)
            return DrawingEditResult.Fail($"a view named '{newName}' already exists — pick a different name");

        var warnings = new List<string>();
        // Only the view is renamed. When a section loses its letter pattern, the line on the
        // parent keeps the old letter.
        if (SectionLabelSequence.ParseLetter(DrawingViewNames.OrEmpty(view)) is not null
            && SectionLabelSequence.ParseLetter(newName) is null)
            warnings.Add("renaming a section view away from its 'X-X' pattern does not rename the cut-line label on the parent");

        try { view.SetName2(newName); }
        catch (Exception e)
        {
            return DrawingEditResult.Fail($"view '{request.ViewName}' refused SetName2: {e.Message}");
        }

        // The new name is searched for afterwards, so a SetName2 that changed nothing fails
        // instead of reporting a rename.
        var renamed = DrawingDocumentProbe.FindView(drawing, newName);
        if (renamed is null)
            return DrawingEditResult.Fail($"SetName2 ran but no view named '{newName}' is present afterwards");
        return new DrawingEditResult
        {
            Success = true,
            Message = $"renamed view '{request.ViewName}' to '{newName}'",
            View = DrawingDocumentProbe.ReadViewState(renamed, sheetW, sheetH),
            Warnings = warnings,
        };
    }

    /// <summary>
    /// With no readable label anywhere, the letter cannot be matched, so only a lone section line
    /// is taken to be the one wanted. Two or more unlabelled lines delete nothing rather than
    /// guess.
    /// </summary>
    static bool Unlabelled(bool anyLabelReadable, int sectionCount) =>
        !anyLabelReadable && sectionCount == 1;
}
