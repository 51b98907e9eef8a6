using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Activates <paramref name="viewName"/> for the duration of the scope and restores the previously
/// active SHEET afterwards.
///
/// A drawing has two spaces: sheet space and VIEW space. Work done while a view is active is written against
/// that view, so the sheet is re-activated when the scope ends.
///
/// When the view could not be activated the sheet is NOT restored, because nothing was changed. A sheet that
/// fails to come back is REPORTED in the warnings, so later annotations do not land in view space without a trace.
/// </summary>
internal sealed class ActiveViewScope : IDisposable
{
    private readonly IDrawingDoc _drawing;
    private readonly List<string>? _warnings;
    private readonly string? _sheetName;
    private readonly string _viewName;

    private ActiveViewScope(IDrawingDoc drawing, string viewName, string? sheetName, List<string>? warnings)
    {
        _drawing = drawing;
        _viewName = viewName;
        _sheetName = sheetName;
        _warnings = warnings;
    }

    /// <summary>True when the named view opened and is active for annotation.</summary>
    public bool Activated { get; private init; }

    public static ActiveViewScope Activate(IDrawingDoc drawing, string viewName, List<string>? warnings = null)
    {
        string? sheetName = null;
        try
        {
            // The sheet name is read before the view is activated, because afterwards the current
            // sheet can no longer be trusted to be the one to return to.
            if (drawing.GetCurrentSheet() is ISheet sheet)
            {
                sheetName = sheet.GetName();
            }
        }
        catch
        {
            // No sheet reading means there is nothing safe to restore — activate without the guarantee.
        }

        var activated = false;
        try
        {
            activated = drawing.ActivateView(viewName);
        }
        catch
        {
            // A throw is treated as a refusal, so Dispose leaves the sheet alone.
            activated = false;
        }

        return new ActiveViewScope(drawing, viewName, sheetName, warnings) { Activated = activated };
    }

    public void Dispose()
    {
        // Nothing to undo when the view never opened, and nothing to go back to when no sheet name
        // was read.
        if (!Activated || string.IsNullOrEmpty(_sheetName))
        {
            return;
        }

        try
        {
            _drawing.ActivateSheet(_sheetName);
        }
        catch (Exception ex)
        {
            // With no warnings list the failure is dropped; Dispose never throws.
            _warnings?.Add(
                $"could not re-activate the sheet after working in '{_viewName}' " +
                $"({ex.GetType().Name}: {ex.Message}) — later annotations may land in view space");
        }
    }
}
