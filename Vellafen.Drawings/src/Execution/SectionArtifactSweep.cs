using System.Linq;

using Vellafen.Drawings.Contracts;

using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>The deterministic follow-up a document-level operation owes the sections placed on a
/// sheet.</summary>
/// <remarks>
/// A section is cut through its <em>parent view's</em> geometry, and the cut is fixed when the
/// view is made. So any operation that changes where a view stands, how big it is drawn, or which
/// sheet scale it uses leaves its sections showing a cut the part no longer has.
///
/// These steps restore that contract: each dependent section is re-cut and, where it carried
/// dimensions, those dimensions are added back.
/// </remarks>
internal static class SectionArtifactSweep
{
    /// <summary>
    /// Re-cuts every section placed on <paramref name="mutatedView"/>, in place, and redoes the
    /// dimensions a re-cut took off the sheet.
    /// </summary>
    public static void RecutDependents(
        ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing, IView mutatedView,
        double sheetW, double sheetH, List<string> warnings)
    {
        // Labels of the cut lines drawn on the mutated view; each names a section cut through it.
        List<string> sections;
        try
        {
            // An unreadable parent means no known dependents, so the sweep quietly does nothing
            // rather than guessing.
            sections = SectionLineReadback.ReadLines(mutatedView)
                .Select(l => l.Label)
                .ToList();
        }
        catch
        {
            return;
        }

        if (sections.Count == 0)
        {
            return;
        }

        IReadOnlyList<string> views = DrawingDocumentProbe.ListViewNames(drawing);
        // Only labels that match a view actually on the sheet are re-cut; a cut line whose section
        // view is gone is ignored.
        IReadOnlyList<string> dependents = SectionRecutPolicy.DependentSectionNames(sections, views);

        string parent = DrawingViewNames.OrEmpty(mutatedView);
        foreach (string sectionName in dependents)
        {
            // Counted before the re-cut, because the re-cut deletes the old view and with it every
            // dimension it carried.
            bool hadDimensions = CountDisplayDimensions(drawing, sectionName) > 0;

            SectionRecut recut = DrawingEditExecutor.RecreateSectionView(
                swApp, doc, drawing, sectionName, parent, sheetW, sheetH, warnings, null);
            if (!recut.Success)
            {
                warnings.Add(
                    $"section '{sectionName}' needs a re-cut after '{parent}' moved/rescaled " +
                    $"(a cut line does not follow its parent) but the re-cut failed: {recut.Message}");
                // A failed re-cut leaves the old section in place, so there is nothing to
                // re-dimension; the warning is the only trace.
                continue;
            }

            // The re-cut may return the view under a new name; dimensions must go onto that one,
            // falling back to the old name when none is reported.
            string recreated = recut.RecreatedView ?? sectionName;
            warnings.Add(
                $"section '{sectionName}' re-cut on '{parent}' — a cut line does not follow its " +
                $"parent's move/rescale");

            // A section that had no dimensions gets none added, so a re-cut never introduces
            // annotations the operator did not have.
            if (!hadDimensions)
            {
                continue;
            }

            ReimportSectionDimensions(doc, drawing, recreated, sheetW, sheetH, warnings);
        }
    }

    /// <summary>
    /// Re-cuts every section placed on a view that <em>follows the sheet scale</em> — what a sheet
    /// rescale owes the sections cut through such views.
    /// </summary>
    /// <remarks>
    /// A view pinned to its own scale is untouched by a sheet rescale and is left out here.
    /// </remarks>
    public static void RecutSheetScaleDependents(
        ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing,
        double sheetW, double sheetH, List<string> warnings)
    {
        // Copied to a list first, since each re-cut deletes and recreates views while the loop
        // walks the names.
        foreach (string name in DrawingDocumentProbe.ListViewNames(drawing).ToList())
        {
            IView? view = DrawingDocumentProbe.FindView(drawing, name);
            if (view is null)
            {
                continue;
            }

            int followsSheet;
            try
            {
                // The API returns 1 for a view that follows the sheet scale; a read that throws
                // skips the view rather than aborting the sweep.
                followsSheet = view.UseSheetScale;
            }
            catch
            {
                continue;
            }

            if (followsSheet != 1)
            {
                continue;
            }

            RecutDependents(swApp, doc, drawing, view, sheetW, sheetH, warnings);
        }
    }

    /// <summary>
    /// Puts a section's observer arrows back in line with the cut line on the view it cuts
    /// through.
    /// </summary>
    public static void ReAlignArrows(IDrawingDoc drawing, IView sectionView, List<string> warnings)
    {
        string name = DrawingViewNames.OrEmpty(sectionView);
        // Only a lettered name like "A-A" can be matched to its cut line; an unlettered view is
        // left as it is.
        string? label = SectionLabelSequence.ParseLetter(name);
        if (label is null)
        {
            return;
        }

        IView? parent = DrawingDocumentProbe.FindSectionLineOwner(drawing, label, name);
        if (parent is null)
        {
            return;
        }

        double[]? outline = null;
        // A null outline is passed on; alignment then works from the line orientation alone.
        try { outline = parent.GetOutline() as double[]; } catch { /* unreadable — keep the arrows */ }

        bool vertical = SectionRecutPolicy.VerticalFromLine(SectionLineReadback.FindLine(parent, label));
        SectionPresentation.AlignCutDirection(sectionView, outline, vertical, label, warnings);
    }

    /// <summary>
    /// Failures here become warnings, never exceptions, so one section's restore cannot stop the
    /// sweep over the others.
    /// </summary>
    private static void ReimportSectionDimensions(
        IModelDoc2 doc, IDrawingDoc drawing, string sectionName,
        double sheetW, double sheetH, List<string> warnings)
    {
        try
        {
            DrawingEditResult result = DrawingAnnotationEditOps.AddDimensions(
                doc,
                drawing,
                new DrawingEditRequest
                {
                    Tool = "add_drawing_dimension",
                    Mode = "user_requested",
                    ViewName = sectionName,
                    Reason = "deterministic follow-up: restore the dimensions the section re-cut deleted",
                },
                sheetW,
                sheetH,
                null);
            if (!result.Success)
            {
                warnings.Add(
                    $"section '{sectionName}': dimensions were not restored after the re-cut ({result.Message})");
            }
        }
        catch (Exception ex)
        {
            warnings.Add(
                $"section '{sectionName}': dimension restore after the re-cut threw ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>
    /// Zero on any read failure, which means "nothing to restore" rather than an error.
    /// </summary>
    private static int CountDisplayDimensions(IDrawingDoc drawing, string viewName)
    {
        try
        {
            IView? view = DrawingDocumentProbe.FindView(drawing, viewName);
            if (view?.GetDisplayDimensions() is object[] dims)
            {
                return dims.OfType<IDisplayDimension>().Count();
            }
        }
        catch
        {
            // unreadable — treat that as no dimensions to restore
        }

        return 0;
    }
}
