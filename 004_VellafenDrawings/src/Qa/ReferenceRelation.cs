namespace Vellafen.Drawings.Qa;

public enum ReferenceRelation
{
    None,
    RecreatesTheReference,
    IsTheReference,
    EditsTheReference,
    ComparedWith,
    FollowsTheReference,
    OfOriginalDrawing,
    AsDelivered,
    ToBeShop,
    OfPriorRevision,
    Recreated,
    Reconfigured,
    ExactCopy,
    IsAReference,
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
