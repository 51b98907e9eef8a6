// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swUserPreferenceDoubleValue_e
{
    swDetailingWitnessLineGap = 0,
    swSTLAngleTolerance = 1,
    swSTLDeviation = 2,
    swTiffPrintPaperHeight = 3,
    swTiffPrintPaperWidth = 4,
    swViewAnimationSpeed = 5,
}
