using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings.Toolbox;

/// <summary>
/// Asks an open drawing which sheet it is on and how large that sheet is.
/// </summary>
public static class SheetMeasure
{
    /// <summary>
    /// The current sheet's name, width and height, or <c>null</c> when the drawing is
    /// not open, has no current sheet, or reports no size.
    /// </summary>
    public static StatementSheet? Of(ISldWorks swApp, string drawingPath)
    {
        if (OpenDocument.At(swApp, drawingPath) is not IDrawingDoc drawing ||
            drawing.GetCurrentSheet() is not ISheet sheet)
        {
            return null;
        }

        // Sizes come back in metres; a zero or negative result means no usable size, so null is
        // returned rather than a zero-sized sheet.
        double width = 0d;
        double height = 0d;
        sheet.GetSize(ref width, ref height);
        return width > 0 && height > 0
            ? new StatementSheet(sheet.GetName(), width, height)
            : null;
    }
}
