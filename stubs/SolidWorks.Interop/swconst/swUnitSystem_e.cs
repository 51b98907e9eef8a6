// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swUnitSystem_e
{
    swUnitSystem_CGS = 0,
    swUnitSystem_Custom = 1,
    swUnitSystem_IPS = 2,
    swUnitSystem_MKS = 3,
    swUnitSystem_MMGS = 4,
}
