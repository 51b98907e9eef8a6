// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swWeldSymbolTextTypes_e
{
    swWeldLeftTextAbove = 0,
    swWeldLeftTextBelow = 1,
    swWeldProcessText = 2,
    swWeldRightTextAbove = 3,
    swWeldRightTextBelow = 4,
    swWeldStaggerTextAbove = 5,
    swWeldStaggerTextBelow = 6,
    swWeldSymbolTextAbove = 7,
    swWeldSymbolTextBelow = 8,
}
