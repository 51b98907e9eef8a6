// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

[System.Flags]
public enum swFileLoadWarning_e
{
    swFileLoadWarning_ReadOnly = 1,
    swFileLoadWarning_SharingViolation = 2,
}
