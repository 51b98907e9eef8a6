// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swStandardViews_e
{
    swBackView = 0,
    swBottomView = 1,
    swDimetricView = 2,
    swFrontView = 3,
    swIsometricView = 4,
    swLeftView = 5,
    swRightView = 6,
    swTopView = 7,
    swTrimetricView = 8,
}
