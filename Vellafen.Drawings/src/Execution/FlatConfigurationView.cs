using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Draws a view of a part's own flat configuration - the configuration the part's feature tree already carries - as a
/// normal named view, without adding a configuration to the part.
///
/// <para>The views are drawn at the given place, one for each of <see cref="SidesTheBlankCanFace"/> in order, each
/// pinned to the flat configuration. After a rebuild, every view whose configuration (see
/// <see cref="FlatConfigurations.ShownBy"/>) reads as not the flat pattern is removed. Of the views that remain, the
/// one with the largest outline is kept and the others removed.</para>
/// </summary>
internal static class FlatConfigurationView
{
    /// <summary>The named projections to try, in order.</summary>
    private static readonly string[] SidesTheBlankCanFace = ["*Top", "*Front", "*Right"];

    public static FlatPatternAttempt Create(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        string modelPath,
        string flat,
        double x, double y,
        List<string> warnings)
    {
        var drawn = new List<(string Side, IView View)>();
        // A side SolidWorks does not draw is skipped, and the other sides are still tried.
        foreach (var side in SidesTheBlankCanFace)
        {
            var attempt = NamedModelViews.Create(swApp, drawing, modelPath, side, x, y);
            if (attempt.View is not { } view)
                continue;
            // Pinned before the drawing rebuilds, so the rebuild draws the flat configuration.
            view.ReferencedConfiguration = flat;
            drawn.Add((side, view));
        }

        if (drawn.Count == 0)
            return new FlatPatternAttempt(null, flat,
                $"SolidWorks drew no top, front or right view of the part's own flat configuration '{flat}'",
                WorthRetrying: true);

        DrawingRebuild.After(drawingModelDoc,
            $"the part's own flat configuration '{flat}' was drawn",
            "the side the blank faces was chosen from outlines that may not show it", warnings);

        // Only a definite false removes a view; a view whose configuration cannot be read (null)
        // stays a candidate.
        foreach (var candidate in drawn.Where(candidate => FlatConfigurations.ShownBy(candidate.View) is false).ToList())
        {
            DrawingViewRemoval.Remove(drawingModelDoc, candidate.View, warnings);
            drawn.Remove(candidate);
        }

        // Every view drawn kept the folded solid, so nothing is returned and the caller is told
        // the part showed folded.
        if (drawn.Count == 0)
            return new FlatPatternAttempt(null, flat,
                FlatPatternViewCreator.FoldedFlat("every view of the part's own flat configuration '"
                                                  + flat + "' kept the folded configuration"),
                false)
            { ShowedTheFoldedPart = true };

        // Largest outline area wins; a view whose outline cannot be read scores 0, and on equal
        // areas the earlier side in SidesTheBlankCanFace wins, since the ordering keeps ties in
        // place.
        var facing = drawn.OrderByDescending(candidate => Area(candidate.View)).First();
        foreach (var (_, view) in drawn.Where(candidate => !ReferenceEquals(candidate.View, facing.View)))
            DrawingViewRemoval.Remove(drawingModelDoc, view, warnings);

        warnings.Add($"flat pattern: drawn as the {facing.Side} view of the part's own flat configuration '{flat}', not as a "
                     + $"flat-pattern view, because flattening the part would add a configuration to it — confirm its bend lines and bend notes before releasing");
        return new FlatPatternAttempt(facing.View, flat, null, false) { ShownAsConfiguration = true };
    }

    /// <summary>
    /// Width times height of the outline, e.g. 0.2 by 0.1 gives 0.02; Abs keeps the value positive
    /// whatever the corner order.
    /// </summary>
    private static double Area(IView view)
    {
        var outline = ComRead.Attempt("IView.GetOutline", () => view.GetOutline() as double[]).Value;
        return outline is null || outline.Length < 4
            ? 0
            : Math.Abs(RectGeometry.Width(outline) * RectGeometry.Height(outline));
    }
}
