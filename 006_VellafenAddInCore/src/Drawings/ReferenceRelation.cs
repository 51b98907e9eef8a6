namespace Vellafen.AddIn.Core.Drawings;

/// <summary>How a reference drawing relates to the drawing under review.</summary>
public enum ReferenceRelation
{
    Recreated,
    Reconfigured,
    ExactCopy,
    IsAReference,
    None,
    Replicated,
    Related,
    NotRead,
    CompanyStandard,
    UserShownDrawing,
    BrandSeriesDrawing,
    ReviewedSheetDrawnFrom,
    ReviewedSheetAboveModel,
    ReviewedSheetFollows,
    ReviewedSheetOnly,
}
