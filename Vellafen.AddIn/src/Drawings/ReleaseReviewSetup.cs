using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Drawings.Review;
using Vellafen.Drawings.Replica;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The two external collaborators of a release review — both optional, both the
/// host's to inject (and so the same shape in a test as against the live surfaces).  A second
/// Bedrock workspace is not a third client: it follows the model that produced the drawing,
/// one turn client and one model, with the lane separating the questions asked of it.
///
/// Together with the engineering standard these are the (model, standards, reference) triple
/// the seventeen-fold contract names — assembled once here rather than carried, unchanged,
/// through every query of the review.</summary>
internal sealed record ReleaseReviewSetup(IReleaseReviewer? Reviewer, ReviewReference References,
    ReviewStandard Standard)
{
    /// <summary>Assembles them from the host's two working surfaces.  There is no reference
    /// client of its own to produce — the reference draft is composed from what the review
    /// has already read, the cache memoised per model on this machine, so the setup takes no
    /// client of that kind at all.</summary>
    public static async Task<ReleaseReviewSetup> ForAsync(IModelTurnClient? model, string modelId,
        DrawingStandardClient standards, Vellafen.Drawings.Contracts.CompanyDrawingStandard standard,
        CancellationToken ct)
    {
        // With no model turn client there is no AI reviewer; the setup still returns the
        // references and the settled standard, so a review runs without the optional reviewer.
        IReleaseReviewer? reviewer = model == null ? null
            : new BedrockReleaseReviewer(model, modelId);
        // Each setup gets a fresh ReplicaStore, while the reference cache is the shared
        // per-machine instance.
        var references = new ReviewReference(standards, replicas: new ReplicaStore(),
            cache: ReferenceRecordCache.OnThisMachine);
        // The standard is settled before the record is built, so every query in the review reads
        // the same resolved standard; cancellation stops setup here.
        var settled = await ReviewStandard.OfAsync(standard, standards, ct).ConfigureAwait(false);
        return new ReleaseReviewSetup(reviewer, references, settled);
    }
}
