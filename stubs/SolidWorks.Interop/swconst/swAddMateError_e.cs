// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swAddMateError_e
{
    swAddMateError_ErrorUknown = 0,
    swAddMateError_NoError = 1,
    swAddMateError_IncorrectAlignment = 2,
    swAddMateError_IncorrectGearRatios = 3,
    swAddMateError_IncorrectMateType = 4,
    swAddMateError_IncorrectSelections = 5,
    swAddMateError_OverDefinedAssembly = 6,
}
