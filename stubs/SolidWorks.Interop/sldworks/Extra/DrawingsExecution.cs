// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): the class-named interfaces the drawing
// execution code names directly. SolidWorks is the host CAD system and is not rebuilt; worked out from the call sites.
namespace SolidWorks.Interop.sldworks;

public partial interface Vertex : IVertex
{
}

public partial interface Dimension : IDimension
{
}

public partial interface IAnnotation
{
    /// <summary>The annotation's kind, a swAnnotationType_e value.</summary>
    new int GetType();
}

public partial interface ISketchBlockInstance
{
    /// <summary>Selects the instance, appending to the selection or replacing it.</summary>
    bool Select(bool append, object data);
}
