/*
 * Adapts the drawing review subsystem to IDrawingQaPass. Every InspectAsync call reruns the review
 * in readability focus, carrying the earlier visual review. The outcome's parts are then mapped
 * into a DrawingQaPass.
 */
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings;
using Vellafen.Drawings.Qa;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One QA pass by way of the drawing review: the review is run with a readability focus and its
/// result is turned into a <see cref="DrawingQaPass"/>.
///
/// <para>
/// The review subsystem is created on first use, not when the pass is built.
/// </para>
///
/// <para>
/// <paramref name="onStep"/> receives the review's progress steps.
/// </para>
/// </summary>
internal sealed class ReviewedQaPass(
    Func<DrawingReviewSubsystem> review,
    DrawingReviewRequest request,
    Action<LocalizedText>? onStep) : IDrawingQaPass
{
    /// <summary>
    /// Lazy runs the factory once, on the first Value access. A null factory throws here, at
    /// construction, rather than on first use.
    /// </summary>
    private readonly Lazy<DrawingReviewSubsystem> _review = new(
        review ?? throw new ArgumentNullException(nameof(review)));

    /// <summary>
    /// The focus is forced to ReadabilityPass whatever the caller set, and this one request is
    /// reused for every inspection.
    /// </summary>
    private readonly DrawingReviewRequest _request = request
        with { Focus = DrawingReviewFocus.ReadabilityPass };

    /// <summary>
    /// Reviews the drawing, carrying <paramref name="judgedEarlier"/> into the request.
    /// </summary>
    public async Task<DrawingQaPass> InspectAsync(DrawingVisualReview judgedEarlier, CancellationToken cancellationToken)
    {
        // Carried is set on a per-call copy, so _request never keeps a review from an earlier
        // call.
        var outcome = await _review.Value
            .ReviewAsync(_request with { Carried = judgedEarlier }, cancellationToken, onStep)
            .ConfigureAwait(false);
        // Looked comes from ImageSent, so reviewer markers drop out of ToRepair whenever the image
        // was not sent. Document is set through its init accessor.
        return new DrawingQaPass(
            outcome.Outcome, outcome.Measured, outcome.Snapshot, outcome.Assessment.PlanReport.ConventionsHeld,
            outcome.Visual.Review, outcome.Visual.ImageSent)
        { Document = outcome.Document };
    }
}
