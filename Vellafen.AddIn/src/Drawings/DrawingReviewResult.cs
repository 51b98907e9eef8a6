using System.Text.Json;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Drawings.Review;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Replica;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One drawing's whole release story.  It ties together what the draft and the reviewer produced,
/// what the rules measured from the drawing, and the verdict the host took at the boundary, so the sheet
/// the engineer reads and the gate that decides it both speak from the same record.
/// </summary>
public sealed record DrawingReviewResult(
    Vellafen.Drawings.Contracts.DrawingOutcome Outcome,
    Vellafen.Drawings.Contracts.DrawingRevisionSheet Sheet,
    Vellafen.Drawings.Contracts.DrawingLayoutSnapshot Snapshot,
    DrawingReleaseAssessmentResult? Assessment,
    Vellafen.Drawings.Contracts.DrawingStructure? Structure,
    Vellafen.Drawings.Contracts.ModelContextSummary ModelContext,
    DrawingReviewFacts Facts,
    DrawingVisualReviewResult Visual,
    ReferencePrecedent Precedent,
    /// <summary>
    /// The standing fact — "no part model carries the dimensions this drawing shows" — stated once here so the
    /// review, the report, and the gate can never disagree about which side of the doubt the drawing is on.
    /// Empty when the model is present; otherwise it is the exact sentence every later reader relies on.
    /// </summary>
    string MissingModel)
{
    /// <summary>The outcome as the review found it, before the release gate read it.  The shipped
    /// view of the drawing — its alternates and its chosen view — is still the draft's, exactly as
    /// the gate left it; this record carries the gate's strings so the report and the Markings
    /// surface speak the gate's words.</summary>
    public Vellafen.Drawings.Contracts.DrawingOutcome Measured { get; init; } = Outcome;

    /// <summary>The drawing this review read, and the writeback plan's starting place.</summary>
    public Vellafen.Drawings.Contracts.Ddm.DrawingDocumentModel? Document { get; init; }
}
