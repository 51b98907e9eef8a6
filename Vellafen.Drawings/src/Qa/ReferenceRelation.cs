/*
 * Fourteen distinct relations, with None as zero, plus alias names that share those values:
 * Recreated, Replicated and ReviewedSheetDrawnFrom equal RecreatesTheReference, and
 * ReviewedSheetOnly equals None, so they cannot be told apart at run time.
 */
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
    NotRead,
    CompanyStandard,
    UserShownDrawing,
    BrandSeriesDrawing,
    Recreated = RecreatesTheReference,
    Reconfigured = EditsTheReference,
    ExactCopy = IsTheReference,
    IsAReference = IsTheReference,
    Replicated = RecreatesTheReference,
    Related = EditsTheReference,
    ReviewedSheetDrawnFrom = RecreatesTheReference,
    ReviewedSheetAboveModel = EditsTheReference,
    ReviewedSheetFollows = FollowsTheReference,
    ReviewedSheetOnly = None,
}
