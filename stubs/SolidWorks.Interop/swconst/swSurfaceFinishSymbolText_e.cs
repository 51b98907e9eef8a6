// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swSurfaceFinishSymbolText_e
{
    swSFSymbolMaterialRemovalAllowance = 0,
    swSFSymbolMaximumRoughness = 1,
    swSFSymbolMinimumRoughness = 2,
    swSFSymbolOtherRoughnessValue = 3,
    swSFSymbolProductionMethod = 4,
    swSFSymbolRoughnessSpacing = 5,
    swSFSymbolSamplingLength = 6,
}
