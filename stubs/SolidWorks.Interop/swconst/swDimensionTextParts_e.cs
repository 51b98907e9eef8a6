// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swDimensionTextParts_e
{
    swDimensionTextAll = 0,
    swDimensionTextPrefix = 1,
    swDimensionTextCalloutAbove = 2,
    swDimensionTextCalloutBelow = 3,
    swDimensionTextSuffix = 4,
}
