// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swUserPreferenceStringValue_e
{
    swDefaultTemplateAssembly = 0,
    swDefaultTemplateDrawing = 1,
    swDetailingAuxViewLabels_CustomScale = 2,
    swDetailingDetailViewLabels_CustomScale = 3,
    swDetailingDimensionStandardName = 4,
    swDetailingMiscView_CustomScale = 5,
    swDetailingOrthoView_CustomScale = 7,
    swDefaultTemplatePart = 8,
    swDetailingSectionViewLabels_CustomScale = 9,
    swFileLocationsBendTableTemplate = 10,
    swFileLocationsHoleTableTemplates = 11,
    swFileLocationsRevisionTableTemplates = 12,
    swFileLocationsWeldmentCutListTemplates = 13,
}
