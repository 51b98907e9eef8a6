// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swUserPreferenceOption_e
{
    swDetailingNoOptionSpecified = 0,
    swDetailingAngleDimension = 1,
    swDetailingArcLengthDimension = 2,
    swDetailingChamferDimension = 3,
    swDetailingDiameterDimension = 4,
    swDetailingHoleDimension = 5,
    swDetailingLinearDimension = 6,
    swDetailingOrdinateDimension = 7,
    swDetailingRadiusDimension = 8,
}
