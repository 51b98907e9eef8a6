// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swConstrainedStatus_e
{
    swUnknownConstraint = 1,
    swFullyConstrained = 3,
    swOverConstrained = 4,
    swNoSolution = 5,
    swInvalidSolution = 6,
}
