using System.IO;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A view of the model in one of its named orientations ("*Front", "*Isometric", a saved view name),
/// placed at a sheet point in metres.
/// </summary>
internal static class NamedModelViews
{
    /// <summary>
    /// Draws the model's <paramref name="viewName"/> orientation centred at (<paramref name="x"/>,
    /// <paramref name="y"/>). A model that is neither open nor on disk is rejected, since asking
    /// again cannot draw it; a view SolidWorks does not draw is refused, and may be asked for again.
    /// </summary>
    public static DrawingViewStage.ViewAttempt Create(
        ISldWorks swApp, IDrawingDoc drawing, string modelPath, string viewName, double x, double y)
    {
        if (!File.Exists(modelPath) && OpenDocument.At(swApp, modelPath) is null)
        {
            return DrawingViewStage.ViewAttempt.Rejected(
                $"the model '{modelPath}' is neither open nor on disk, so no '{viewName}' view of it can be drawn");
        }
        var view = drawing.CreateDrawViewFromModelView3(modelPath, viewName, x, y, 0);
        return view is null
            ? DrawingViewStage.ViewAttempt.Refused(
                $"CreateDrawViewFromModelView3 drew no '{viewName}' view of '{Path.GetFileName(modelPath)}'")
            : DrawingViewStage.ViewAttempt.Created(view);
    }
}
