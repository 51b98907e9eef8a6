using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Section-view repair passes run after the build. Every pass is best-effort: a failure becomes a
/// warning and never aborts the build.
/// </summary>
internal static class DrawingSectionRepair
{
    /// <summary>
    /// Untranslated parent outline of each planned section step whose cut VIEW and parent
    /// VIEW both resolve — the pre-cut pass's cut-line anchor inputs. Steps whose views do
    /// not resolve contribute nothing.
    /// </summary>
    public static IReadOnlyList<SectionParentDrift.Anchor> ReadAnchors(
        IEnumerable<ViewExecutionPlanner.Step> sectionSteps,
        IReadOnlyDictionary<string, IView> viewsByPlannedId)
    {
        List<SectionParentDrift.Anchor> anchors = new();
        foreach (ViewExecutionPlanner.Step step in sectionSteps)
        {
            string sectionPlannedId = step.Spec.Id;
            string parentPlannedId = step.Spec.ParentViewId;
            // A step missing either planned id, or whose section or parent view did not resolve,
            // yields no anchor, so it can never be measured as drifted.
            if (string.IsNullOrWhiteSpace(sectionPlannedId) || string.IsNullOrWhiteSpace(parentPlannedId)
                || !viewsByPlannedId.TryGetValue(sectionPlannedId, out IView? sectionView)
                || !viewsByPlannedId.TryGetValue(parentPlannedId, out IView? parentView))
            {
                continue;
            }

            anchors.Add(new SectionParentDrift.Anchor(
                DrawingViewNames.OrPlaceholder(sectionView),
                DrawingViewNames.OrPlaceholder(parentView),
                Outline(parentView)));
        }

        return anchors;
    }

    /// <summary>
    /// Re-cuts, on their parents' final geometry, the section views whose parent moved after
    /// the cut: a cut line does not follow its parent, so the stranded section view is
    /// deleted and re-cut on the final parent. Narrowed to the section views measured
    /// drifting (<see cref="SectionParentDrift"/> with a 0.5 mm tolerance).
    /// </summary>
    public static void RecutDriftedSections(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        IReadOnlyList<SectionParentDrift.Anchor> anchorsAtCut,
        Dictionary<string, IView> viewsByPlannedId,
        IEnumerable<ViewExecutionPlanner.Step> sectionSteps,
        double sheetW,
        double sheetH,
        List<string> warnings)
    {
        // No anchors taken before the cut means nothing to compare against, so the pass does
        // nothing.
        if (anchorsAtCut.Count == 0)
        {
            return;
        }

        try
        {
            // Materialised once because the steps are enumerated several times below: for the
            // fresh anchors, the name index and each offset lookup.
            List<ViewExecutionPlanner.Step> cutSteps = sectionSteps.ToList();
            // Compares the anchors from cut time with the parents' outlines as they read now. The
            // tolerance is 0.0005 m, which is 0.5 mm in drawing metres.
            HashSet<string> drifted = SectionParentDrift.Drifted(
                anchorsAtCut,
                ReadAnchors(cutSteps, viewsByPlannedId),
                0.0005)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (drifted.Count == 0)
            {
                return;
            }

            // Built before any re-cut, so it maps the names the sections had when the cut was
            // made. These are the same names the anchors carry.
            Dictionary<string, string> plannedIdBySectionName = PlannedIdsBySectionName(cutSteps, viewsByPlannedId);

            // Only anchors from cut time are visited, so a section is matched by the name it had
            // when it was cut.
            foreach (SectionParentDrift.Anchor anchor in anchorsAtCut.Where(
                anchor => drifted.Contains(anchor.SectionName)))
            {
                // The re-cut restores the planned step's scale-adjusted offset; a section
                // without a recoverable step keeps the default measure.
                double? offsetMetres = plannedIdBySectionName.TryGetValue(anchor.SectionName, out string? plannedId)
                    ? OffsetMetresFor(cutSteps, plannedId, viewsByPlannedId)
                    : null;

                SectionRecut recut = DrawingEditExecutor.RecreateSectionView(
                    swApp,
                    drawingModelDoc,
                    drawing,
                    sectionViewName: anchor.SectionName,
                    parentViewName: anchor.ParentName,
                    sheetW,
                    sheetH,
                    warnings,
                    offsetMetres: offsetMetres);
                // A failed re-cut leaves the old section and its planned-id mapping untouched.
                if (!recut.Success)
                {
                    warnings.Add($"section '{anchor.SectionName}': its parent '{anchor.ParentName}' moved after the cut "
                        + $"and the re-cut failed ({recut.Message}) — the cut line is left off its parent for the refine pass");
                    continue;
                }

                // The dependency index must follow the cut to its replacement, or later
                // passes address the deleted view by its name.
                if (plannedIdBySectionName.TryGetValue(anchor.SectionName, out string? replacedPlannedId))
                {
                    // The index is updated only when the replacement's name can be read and found
                    // on the drawing. Otherwise the planned id keeps pointing at the old view.
                    string? replacementName = Supplied.Text(recut.RecreatedView);
                    if (replacementName is not null)
                    {
                        IView? replacement = DrawingDocumentProbe.FindView(drawing, replacementName);
                        if (replacement is not null)
                        {
                            viewsByPlannedId[replacedPlannedId] = replacement;
                        }
                    }
                }

                warnings.Add($"section '{anchor.SectionName}': its parent '{anchor.ParentName}' moved after the cut, so "
                    + "the cut line was re-cut on the parent's final geometry (a cut line does not follow its parent)");
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the whole pass, so sections after the failing one are not re-cut
            // in this pass.
            warnings.Add($"section re-cut pass skipped ({ex.GetType().Name}: {ex.Message}) — QA/refine will handle any stranded cut lines");
        }
    }

    /// <summary>
    /// The section cut's metric offset scaled by its parent view's scale, or null when the
    /// step has none (the measure's default applies). A parent view whose scale cannot be
    /// read, or reads as non-positive, contributes the identity scale.
    /// </summary>
    private static double? OffsetMetresFor(
        IReadOnlyList<ViewExecutionPlanner.Step> sectionSteps,
        string plannedId,
        IReadOnlyDictionary<string, IView> viewsByPlannedId)
    {
        // The planned id is matched case-insensitively, and the first matching step wins.
        ViewExecutionPlanner.Step? step = sectionSteps.FirstOrDefault(s => string.Equals(s.Spec.Id, plannedId, StringComparison.OrdinalIgnoreCase));
        // A missing or zero offset returns null, so the measure's default applies rather than a
        // zero-depth cut.
        if (step?.Spec.SectionOffset is not { } offset || offset == 0)
        {
            return null;
        }

        // Example: an offset of 0.02 on a parent at scale 0.5 gives 0.01.
        double scale = 1.0;
        string parentPlannedId = step.Spec.ParentViewId;
        if (!string.IsNullOrWhiteSpace(parentPlannedId) && viewsByPlannedId.TryGetValue(parentPlannedId, out IView? parentForScale))
        {
            try
            {
                scale = parentForScale.ScaleDecimal;
            }
            catch
            {
                // A scale that throws, or that reads zero or negative, falls back to 1.0, which
                // leaves the offset unscaled.
                scale = 1.0;
            }

            if (scale <= 0)
            {
                scale = 1.0;
            }
        }

        return offset * scale;
    }

    /// <summary>
    /// Maps the resolved section view's name, case-insensitively, to its planned id. If two steps
    /// resolve to the same name, the later step wins.
    /// </summary>
    private static Dictionary<string, string> PlannedIdsBySectionName(
        IEnumerable<ViewExecutionPlanner.Step> sectionSteps,
        IReadOnlyDictionary<string, IView> viewsByPlannedId)
    {
        Dictionary<string, string> index = new(StringComparer.OrdinalIgnoreCase);
        foreach (ViewExecutionPlanner.Step step in sectionSteps)
        {
            string plannedId = step.Spec.Id;
            if (!string.IsNullOrWhiteSpace(plannedId) && viewsByPlannedId.TryGetValue(plannedId, out IView? view))
            {
                index[DrawingViewNames.OrPlaceholder(view)] = plannedId;
            }
        }

        return index;
    }

    /// <summary>Realigns the cut arrows of each planned section view that resolves.
    /// Best-effort: a failing realignment is ignored.</summary>
    public static void ReAlignArrows(
        IDrawingDoc drawing,
        IEnumerable<ViewExecutionPlanner.Step> sectionSteps,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<string> warnings)
    {
        foreach (ViewExecutionPlanner.Step step in sectionSteps)
        {
            string plannedId = step.Spec.Id;
            if (string.IsNullOrWhiteSpace(plannedId) || !viewsByPlannedId.TryGetValue(plannedId, out IView? sectionView))
            {
                continue;
            }

            try
            {
                // The call runs once per section view. An exception stops only that view's
                // realignment.
                SectionArtifactSweep.ReAlignArrows(drawing, sectionView, warnings);
            }
            catch
            {
                // Cosmetic repair only — never a build failure.
            }
        }
    }

    /// <summary>
    /// Keeps only the first four values of the outline. Returns null when there are fewer than four
    /// or when reading the outline throws.
    /// </summary>
    private static double[]? Outline(IView view)
    {
        try
        {
            if (view.GetOutline() is double[] raw && raw.Length >= 4)
            {
                return new[] { raw[0], raw[1], raw[2], raw[3] };
            }
        }
        catch
        {
            // Unreadable outline — no anchor.
        }

        return null;
    }

    /// <summary>
    /// Re-runs the layout read and issue detection over the finished build and recreates
    /// each section whose cut line came out NOT attached to its parent view. Best-effort:
    /// no detections or an unreadable document is skipped with a warning.
    /// </summary>
    public static void RepairDetachedSections(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        DrawingPlan plan,
        List<ViewExecutionPlanner.Step> sectionSteps,
        Dictionary<string, IView> viewsByPlannedId,
        IReadOnlyList<string> createdViews,
        double sheetW,
        double sheetH,
        List<string> warnings)
    {
        // Without planned section steps there is nothing to map back to a parent, so the layout is
        // not read at all.
        if (sectionSteps.Count == 0)
        {
            return;
        }

        try
        {
            // section view name -> parent view name.
            Dictionary<string, string> parentByName = new(StringComparer.OrdinalIgnoreCase);
            foreach (ViewExecutionPlanner.Step step in sectionSteps)
            {
                string plannedId = step.Spec.Id;
                if (string.IsNullOrWhiteSpace(plannedId) || !viewsByPlannedId.TryGetValue(plannedId, out IView? sectionView))
                {
                    continue;
                }

                string parentPlannedId = step.Spec.ParentViewId;
                if (string.IsNullOrWhiteSpace(parentPlannedId) || !viewsByPlannedId.TryGetValue(parentPlannedId, out IView? parentView))
                {
                    continue;
                }

                // A duplicate section name overwrites the earlier entry, so the last step's parent
                // wins.
                parentByName[DrawingViewNames.OrPlaceholder(sectionView)] = DrawingViewNames.OrPlaceholder(parentView);
            }

            // If no section resolves to a parent, the pass returns before the layout read and
            // issue detection run.
            if (parentByName.Count == 0)
            {
                return;
            }

            DrawingLayoutSnapshot snapshot = new DrawingLayoutReader().ReadOpenDocument(drawingModelDoc, plan, createdViews);
            List<LayoutIssue> issues = LayoutIssueDetector.Detect(snapshot, plan);
            // Only issues with the code "section_artifacts_detached" are taken, and only those
            // that name a view. Names are deduplicated so each section is recreated at most once.
            List<string> detachedNames = issues
                .Where(i => i.Code == "section_artifacts_detached" && !string.IsNullOrWhiteSpace(i.ViewName))
                .Select(i => i.ViewName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (detachedNames.Count == 0)
            {
                return;
            }

            Dictionary<string, string> plannedIdBySectionName = PlannedIdsBySectionName(sectionSteps, viewsByPlannedId);

            foreach (string detachedName in detachedNames)
            {
                // A detached section that is not among the planned steps, or whose parent did not
                // resolve, is reported and left for the refine loop.
                if (!parentByName.TryGetValue(detachedName, out string? parentName))
                {
                    warnings.Add($"section '{detachedName}' cut line detached but its parent could not be resolved for auto-repair — the QA/refine loop will recreate it");
                    continue;
                }

                // The recreated section keeps the planned step's scale-adjusted offset; a
                // section without a recoverable step keeps the default measure.
                double? offsetMetresScaled = plannedIdBySectionName.TryGetValue(detachedName, out string? plannedId)
                    ? OffsetMetresFor(sectionSteps, plannedId, viewsByPlannedId)
                    : null;

                SectionRecut repair = DrawingEditExecutor.RecreateSectionView(
                    swApp,
                    drawingModelDoc,
                    drawing,
                    sectionViewName: detachedName,
                    parentViewName: parentName,
                    sheetW,
                    sheetH,
                    warnings,
                    offsetMetres: offsetMetresScaled);

                // Keep the dependency index aligned with the drawing: the replaced section's
                // planned id must follow the recreation, or later passes address the deleted
                // view by its old, stale name.
                if (repair.Success
                    && plannedIdBySectionName.TryGetValue(detachedName, out string? replacedPlannedId)
                    && Supplied.Text(repair.RecreatedView) is { } replacementName
                    && DrawingDocumentProbe.FindView(drawing, replacementName) is { } replacement)
                {
                    // The dependency index follows the recreation only when every link in this
                    // chain succeeds.
                    viewsByPlannedId[replacedPlannedId] = replacement;
                }

                warnings.Add(repair.Success
                    ? $"auto-repaired detached section '{detachedName}' on parent '{parentName}': {repair.Message}"
                    : $"auto-repair of detached section '{detachedName}' failed ({repair.Message}) — QA/refine will retry");
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"section auto-repair pass skipped ({ex.GetType().Name}: {ex.Message}) — QA/refine will handle any detached sections");
        }
    }
}
