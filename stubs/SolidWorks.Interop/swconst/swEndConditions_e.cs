// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swEndConditions_e
{
    swEndCondBlind = 0,
    swEndCondThroughAll = 1,
    swEndCondThroughNext = 2,
    swEndCondUpToVertex = 3,
    swEndCondUpToSurface = 4,
    swEndCondOffsetFromSurface = 5,
    swEndCondMidPlane = 6,
    swEndCondUpToBody = 7,
    swEndCondThroughAllBoth = 9,
    swEndCondUpToNext = 11,
}
