// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swComponentSuppressionState_e
{
    swComponentSuppressed = 0,
    swComponentLightweight = 1,
    swComponentResolved = 2,
    swComponentFullyResolved = 3,
    swComponentFullyLightweight = 4,
}
