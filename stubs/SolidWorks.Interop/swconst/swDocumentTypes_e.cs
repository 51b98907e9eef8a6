// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swDocumentTypes_e
{
    swDocNONE = 0,
    swDocPART = 1,
    swDocASSEMBLY = 2,
    swDocDRAWING = 3,
}
