// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swDimensionType_e
{
    swDimensionTypeUnknown = 0,
    swOrdinateDimension = 1,
    swLinearDimension = 2,
    swAngularDimension = 3,
    swArcLengthDimension = 4,
    swRadialDimension = 5,
    swDiameterDimension = 6,
    swHorOrdinateDimension = 7,
    swVertOrdinateDimension = 8,
    swChamferDimension = 10,
    swHorLinearDimension = 11,
    swVertLinearDimension = 12,
    swScalarDimension = 13,
}
