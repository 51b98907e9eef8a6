// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
namespace SolidWorks.Interop.sldworks;

public partial interface SketchManager : ISketchManager
{
}

public partial interface IView
{
    object InsertWeldmentTable(bool useAnchorPoint, double x, double y, int anchorType, string configuration, string tableTemplate);
}
