// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swUserPreferenceToggle_e
{
    swAutoSave = 0,
    swDetailingAutoInsertCenterLines = 1,
    swDetailingAuxView_RemoveSpaceInScale = 2,
    swDetailingAuxViewLabels_AboveView = 3,
    swDetailingDetailView_RemoveSpaceInScale = 4,
    swDetailingDetailViewLabels_AboveView = 5,
    swDetailingDualDimensions = 6,
    swDetailingMiscView_DisplayLabelAboveView = 7,
    swDetailingMiscView_RemoveSpaceInScale = 8,
    swDetailingOrthoView_DisplayLabelAboveView = 9,
    swDetailingOrthoView_RemoveSpaceInScale = 10,
    swDetailingSectionView_RemoveSpaceInScale = 11,
    swDetailingSectionViewLabels_AboveView = 12,
    swDisplayAxes = 13,
    swDisplayCoordSystems = 14,
    swDisplayCurves = 15,
    swDisplayLiveSections = 16,
    swDisplayOrigins = 17,
    swDisplayPlanes = 18,
    swDisplayReferencePoints = 19,
    swDisplayReferencePoints2 = 20,
    swDisplaySketches = 21,
    swDisplaySketchPlanes = 22,
    swDisplayTemporaryAxes = 23,
    swExpressionEvaluationCheck = 24,
    swInputDimValOnCreate = 25,
    swSaveReminder = 26,
    swShowRefGeomName = 27,
    swSketchInference = 28,
    swStopProcessingOnModelDataLoadingErrors = 29,
    swTiffPrintScaleToFit = 30,
    swTiffPrintUseSheetSize = 31,
}
