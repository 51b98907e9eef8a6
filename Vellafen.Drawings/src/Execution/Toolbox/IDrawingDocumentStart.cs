using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// A tool that can start the drawing document its request names when none is open on the path:
/// the document is made as the writer's scratch build copy, and the receipt says what was made.
/// </summary>
public interface IDrawingDocumentStart
{
    ToolReceipt Start(ISldWorks swApp, DrawingWriter writer, DrawingWriteTarget.Scratch drawing, DrawingEditRequest request);
}
