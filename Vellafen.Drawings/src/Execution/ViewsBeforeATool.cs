using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Execution.Toolbox;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Tells which views a tool <i>created</i>: the sheet's view names are recorded before the tool
/// runs, and any view not among them afterwards was added by it.
/// </summary>
internal sealed class ViewsBeforeATool
{
    private readonly HashSet<string>? _names;

    /// <summary>
    /// Names compare case-insensitively, so a view renamed only in case after the tool runs still
    /// counts as existing.
    /// </summary>
    private ViewsBeforeATool(IEnumerable<string>? names) =>
        _names = names is null ? null : new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

    /// <summary>The sheet's views now, and only when the tool may add views.</summary>
    public static ViewsBeforeATool Read(ToolSpec tool, IDrawingDoc drawing)
        => new(tool.MayAddViews ? DrawingDocumentProbe.ListViewNames(drawing) : null);

    /// <summary>Hides the bend lines of any view the tool added, and warns of each it could not.</summary>
    public ToolReceipt WithFoldedBendLinesHidden(IModelDoc2 doc, IDrawingDoc drawing, ToolReceipt receipt)
    {
        // Null, not an empty set: an empty set of the sheet's existing views would class every one of
        // them as added by the tool that ran.
        var before = _names;
        // A tool that cannot add views, or left the drawing unchanged, gets its receipt back
        // untouched.
        if (before is null || !receipt.ChangedTheDrawing) return receipt;

        var hide = new FoldedBendLines(doc, drawing);
        // Only views on the current sheet are walked; every view that was hidden without a fault
        // contributes no warning.
        return receipt.WithWarnings(DrawingViewWalk.ModelViewsOnCurrentSheet(drawing)
            .Where(view => !before.Contains(DrawingViewNames.OrEmpty(view)))
            .Select(hide.HideIn)
            .Select(inView => inView.Fault is { } fault ? inView.In(fault) : null)
            .OfType<string>()
            .ToList());
    }
}
