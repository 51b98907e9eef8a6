// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swGTolTextParts_e
{
    swGTolTextCalloutAbove = 0,
    swGTolTextCalloutBelow = 1,
    swGTolTextPrefix = 2,
    swGTolTextSuffix = 3,
}
