// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swTolType_e
{
    swTolNONE = 0,
    swTolBASIC = 1,
    swTolBILAT = 2,
    swTolLIMIT = 3,
    swTolSYMMETRIC = 4,
    swTolMIN = 5,
    swTolMAX = 6,
}
