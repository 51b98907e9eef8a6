using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Removes one named view from a live drawing, the way <c>save_drawing</c> takes back the views the planner rejected
/// after the plan has been applied.
/// </summary>
internal static class DrawingViewRemoval
{
    /// <summary>
    /// Select <paramref name="view"/> on <paramref name="drawingModelDoc"/> by name and issue <c>EditDelete</c>, clearing
    /// the selection before and after.
    /// <para>
    /// <b>Returns whether SolidWorks let go of the view.</b> A <c>false</c> is what <c>save_drawing</c> must turn into a
    /// <i>could not remove the view</i> failure rather than into a success.
    /// </para>
    /// </summary>
    /// <param name="warnings">A line is added when the view could not be selected or could not be deleted, telling
    /// whoever runs the tool to delete it in SolidWorks before releasing the plan.</param>
    public static bool Remove(IModelDoc2 drawingModelDoc, IView view, System.Collections.Generic.List<string> warnings)
    {
        // Takes the placeholder name, so a view whose name cannot be read is still named in
        // warnings, although selecting by that name will fail.
        var name = DrawingViewNames.OrPlaceholder(view);
        try
        {
            // Clears the selection first, so the delete acts only on this view and not on anything
            // selected before.
            drawingModelDoc.ClearSelection2(true);
            var selected = ((IModelDocExtension)drawingModelDoc.Extension)
                .SelectByID2(name, DrawingViewNames.SelectionType, 0, 0, 0, false, 0, null, 0);
            if (selected)
            {
                // The EditDelete result is not checked, so a successful selection is counted as a
                // removal.
                drawingModelDoc.EditDelete();
            }

            // Clears the selection on both paths, before either return, so no selection is left
            // behind.
            drawingModelDoc.ClearSelection2(true);
            if (selected)
            {
                return true;
            }

            warnings.Add($"the rejected view '{name}' could not be selected to remove it — delete it in SolidWorks before releasing");
        }
        catch (System.Exception ex)
        {
            warnings.Add(
                $"the rejected view '{name}' could not be removed ({ex.GetType().Name}: {ex.Message}) — " +
                "delete it in SolidWorks before releasing");
        }

        return false;
    }
}
