// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swUserPreferenceTextFormat_e
{
    swDetailingAuxView_ScaleTextFormat = 0,
    swDetailingDetailView_ScaleTextFormat = 2,
    swDetailingMiscView_ScaleTextFormat = 3,
    swDetailingOrthoView_ScaleTextFormat = 4,
    swDetailingSectionLabelScaleTextFormat = 5,
}
