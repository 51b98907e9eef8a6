// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swMateWidthOptions_e
{
    swMateWidthCentered = 0,
    swMateWidth_Centered = swMateWidthCentered,
    swMateWidthDimension = 1,
    swMateWidth_Dimension = swMateWidthDimension,
    swMateWidthFree = 2,
    swMateWidthPercent = 3,
    swMateWidth_Percent = swMateWidthPercent,
}
