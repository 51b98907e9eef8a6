// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swConstraintType_e
{
    swConstraintType_HORIZONTAL = 4,
    swConstraintType_VERTICAL = 5,
    swConstraintType_TANGENT = 6,
    swConstraintType_PARALLEL = 7,
    swConstraintType_PERPENDICULAR = 8,
    swConstraintType_COINCIDENT = 9,
    swConstraintType_CONCENTRIC = 10,
    swConstraintType_SYMMETRIC = 11,
    swConstraintType_ATMIDDLE = 12,
    swConstraintType_SAMELENGTH = 14,
    swConstraintType_FIXED = 17,
    swConstraintType_HORIZPOINTS = 25,
    swConstraintType_VERTPOINTS = 26,
    swConstraintType_COLINEAR = 27,
    swConstraintType_CORADIAL = 28,
    swConstraintType_MERGEPOINTS = 42,
}
