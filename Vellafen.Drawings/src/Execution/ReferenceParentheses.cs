/*
 * Prints each model view's dimensions in or out of parentheses, as the dimension plan asks
 * separately for flat-pattern views and for part views. Hold picks the dimensions that are not
 * hole callouts and do not already read as asked, writes each one, and reads it back. It returns
 * one report line per view that was changed or could not be listed. The drawing is redrawn only
 * when some line was reported.
 */
using Vellafen.Drawings.Contracts;
using SW = SolidWorks.Interop.sldworks;
namespace Vellafen.Drawings.Execution;

/// <summary>
/// Prints the drawing's dimensions in parentheses or without them, as the references print theirs.
/// </summary>
internal static class ReferenceParentheses
{
    public static void Apply(SW.IModelDoc2 drawingModelDoc, DrawingPlan plan, List<string> warnings)
    {
        // With no annotation policy or no dimension plan there is nothing to apply.
        if (plan.AnnotationPolicy?.DimensionPlan is not { } dimensionPlan) return;
        // The argument chooses the setting for views that show the flat blank (true) or the part
        // (false); null means leave those views alone.
        bool? flat = dimensionPlan.ParenthesesOn(true);
        bool? part = dimensionPlan.ParenthesesOn(false);
        if (flat is null && part is null) return;
        if (drawingModelDoc is not SW.IDrawingDoc drawing) return;
        // A view whose kind has a null setting is skipped, and Hold returns null when nothing
        // needed changing; OfType drops both.
        var reports = DrawingViewWalk.ModelViewsOnCurrentSheet(drawing, null)
            .Select(view => (view, showsBlank: FlatConfigurations.ShowsTheBlank(view)))
            .Select(each => (each.showsBlank ? flat : part) is { } inParentheses
                ? Hold(each.view, inParentheses, each.showsBlank) : null)
            .OfType<string>()
            .ToList();
        warnings.AddRange(reports);
        if (reports.Count > 0)
            drawingModelDoc.GraphicsRedraw2();
    }

    /// <summary>Sets the view's dimensions that print otherwise, and says how many read back as asked.</summary>
    private static string? Hold(SW.IView view, bool inParentheses, bool flat)
    {
        var name = DrawingViewNames.OrPlaceholder(view);
        var how = inParentheses ? "in parentheses" : "without parentheses";
        var listed = ComRead.Attempt("IView.GetDisplayDimensions", () => view.GetDisplayDimensions() as object[]);
        // A view whose dimensions cannot be listed still yields a report, so the caller learns
        // nothing was set there.
        if (!listed.IsMeasured || listed.Value is not { } dimensions)
            return $"{name}: its dimensions could not be listed ({listed.Describe()}), so none were printed {how} " +
                "as the references print theirs";
        var otherwise = dimensions.OfType<SW.IDisplayDimension>().Where(IsNotAHoleCallout)
            .Where(display =>
            {
                var read = DimensionParentheses.Read(display);
                // A dimension whose current setting cannot be read is written anyway.
                return !read.IsMeasured || read.Value != inParentheses;
            })
            .ToList();
        if (otherwise.Count == 0) return null;
        var written = otherwise.Select(display => Written(display, inParentheses)).ToList();
        var held = written.Count(read => read.IsMeasured && read.Value == inParentheses);
        var reverted = written.Count(read => read.IsMeasured && read.Value != inParentheses);
        var unread = written.Where(read => !read.IsMeasured).ToList();
        // For example, 5 written with 3 held, 1 reverted and 1 unread gives "3 of 5 … read back",
        // followed by the reverted and unread clauses.
        var report = $"{name}: {held} of {written.Count} {(flat ? "flat-pattern " : "")}dimension(s) read back {how}, " +
            "as the references print theirs";
        if (reverted > 0)
            report += $"; {reverted} still read back {(inParentheses ? "without them" : "in them")} after ShowParenthesis was set";
        if (unread.Count > 0)
            report += $"; {unread.Count} could not be read back ({string.Join("; ", unread.Select(read => read.Describe()).Distinct())})";
        return report;
    }

    /// <summary>Writes the setting, then reads it back.</summary>
    private static ComRead<bool> Written(SW.IDisplayDimension display, bool inParentheses)
    {
        var write = DimensionParentheses.Write(display, inParentheses);
        // A failed write is returned as it is, without a read-back.
        if (!write.IsMeasured) return write;
        return DimensionParentheses.Read(display);
    }

    /// <summary>
    /// A hole-callout check that cannot be read counts as not a callout, so that dimension is still
    /// set.
    /// </summary>
    private static bool IsNotAHoleCallout(SW.IDisplayDimension display) =>
        !ComRead.Attempt("IDisplayDimension.IsHoleCallout", () => display.IsHoleCallout()).ValueOr(false);
}
