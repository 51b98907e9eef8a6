// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swDimensionTextParts_e
{
    swDimensionTextAll = 0,
    swDimensionTextCalloutAbove = 1,
    swDimensionTextCalloutBelow = 2,
    swDimensionTextPrefix = 3,
    swDimensionTextSuffix = 4,
}
