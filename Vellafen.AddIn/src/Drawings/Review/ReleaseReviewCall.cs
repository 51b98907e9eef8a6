using Vellafen.Drawings.Qa.Review;

namespace Vellafen.AddIn.Core.Drawings.Review;


/// <summary>
/// One release review's input: the request, the relation, the drawing and reference packs, the measured 
/// findings, the rules and the images.
/// </summary>
internal sealed record ReleaseReviewCall ( string UserRequest, ReviewRelation Relation, ReviewPack Drawing,
    MeasuredFindings Measured, ReviewPack Reference, ReviewRules Rules, IReadOnlyList<ReviewImage> Images );
