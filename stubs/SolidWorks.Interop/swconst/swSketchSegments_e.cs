// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swSketchSegments_e
{
    swSketchLINE = 0,
    swSketchARC = 1,
    swSketchELLIPSE = 2,
    swSketchSPLINE = 3,
    swSketchTEXT = 4,
    swSketchPARABOLA = 5,
}
