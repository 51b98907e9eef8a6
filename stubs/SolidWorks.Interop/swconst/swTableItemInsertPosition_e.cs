// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swTableItemInsertPosition_e
{
    swTableItemInsertPosition_After = 0,
    swTableItemInsertPosition_Before = 1,
    swTableItemInsertPosition_First = 2,
    swTableItemInsertPosition_Last = 3,
}
