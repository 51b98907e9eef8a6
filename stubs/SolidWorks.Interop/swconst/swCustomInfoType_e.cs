// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swCustomInfoType_e
{
    swCustomInfoDate = 0,
    swCustomInfoDouble = 1,
    swCustomInfoNumber = 2,
    swCustomInfoText = 3,
    swCustomInfoUnknown = 4,
    swCustomInfoYesOrNo = 5,
}
