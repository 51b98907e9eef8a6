// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swAddMateError_e
{
    swAddMateError_ErrorUknown = 0,
    swAddMateError_IncorrectAlignment = 1,
    swAddMateError_IncorrectGearRatios = 2,
    swAddMateError_IncorrectMateType = 3,
    swAddMateError_IncorrectSelections = 4,
    swAddMateError_NoError = 5,
    swAddMateError_OverDefinedAssembly = 6,
}
