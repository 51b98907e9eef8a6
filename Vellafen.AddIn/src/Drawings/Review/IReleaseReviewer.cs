namespace Vellafen.AddIn.Core.Drawings.Review;

/// <summary>The model that reviews a drawing for release.</summary>
internal interface IReleaseReviewer
{
    Task<ReviewerAnswer> ReviewAsync(ReleaseReviewCall call, CancellationToken ct);
}
