// Stand-in for SolidWorks' interop (SolidWorks.Interop.swconst, the host CAD system, not rebuilt):
// the members the project names; values worked out from the project's code, not the maker's.
namespace SolidWorks.Interop.swconst;

public enum swUserPreferenceIntegerValue_e
{
    swDetailingAngularDimPrecision = 0,
    swDetailingArrowStyleForDimensions = 1,
    swDetailingAuxViewLabels_Delimiter = 2,
    swDetailingAuxViewLabels_Scale = 3,
    swDetailingDetailViewLabels_Delimiter = 4,
    swDetailingDetailViewLabels_Scale = 5,
    swDetailingDimensionArrowPosition = 6,
    swDetailingDimensionStandard = 7,
    swDetailingDimTrailingZero = 8,
    swDetailingLeadingZero = 9,
    swDetailingLinearDimPrecision = 10,
    swDetailingMiscView_Delimiter = 11,
    swDetailingMiscView_Scale = 12,
    swDetailingOrthoViewLabels_Delimiter = 13,
    swDetailingOrthoViewLabels_Scale = 14,
    swDetailingSectionViewLabels_Delimiter = 15,
    swDetailingSectionViewLabels_Scale = 16,
    swEdgesTangentEdgeDisplay = 17,
    swSTLQuality = 18,
    swTiffPrintDPI = 20,
    swTiffPrintPaperSize = 21,
    swTiffScreenOrPrintCapture = 22,
    swUnitsAngular = 23,
    swUnitsAngularDecimalPlaces = 24,
    swUnitsLinear = 25,
    swUnitsLinearDecimalDisplay = 26,
    swUnitsLinearDecimalPlaces = 27,
    swUnitsLinearFractionDenominator = 28,
    swUnitSystem = 29,
}
