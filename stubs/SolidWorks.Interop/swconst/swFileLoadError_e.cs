// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

[System.Flags]
public enum swFileLoadError_e
{
    swFileNotFoundError = 2,
    swInvalidFileTypeError = 0x400,
    swFutureVersion = 0x2000,
}
