// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swCustomInfoAddResult_e
{
    swCustomInfoAddResult_AddedOrChanged = 0,
    swCustomInfoAddResult_GenericFail = 1,
    swCustomInfoAddResult_MismatchAgainstExistingType = 2,
    swCustomInfoAddResult_MismatchAgainstSpecifiedType = 3,
}
