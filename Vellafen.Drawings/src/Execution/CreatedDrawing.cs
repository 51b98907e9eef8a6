using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>A newly created drawing document and the template it was made from.</summary>
public sealed record CreatedDrawing(IModelDoc2 Document, string Template);
