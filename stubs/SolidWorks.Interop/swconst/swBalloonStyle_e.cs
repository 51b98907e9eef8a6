// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swBalloonStyle_e
{
    swBS_Box = 0,
    swBS_Circular = 1,
    swBS_Hexagon = 2,
    swBS_None = 3,
    swBS_Triangle = 4,
}
