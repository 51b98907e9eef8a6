/*
 * Records one QA pass: the judged and measured outcomes, the layout snapshot, the conventions
 * still held and the visual review. Work lists are derived from these on each access. ToRepair
 * builds a filtered copy of Judged with `with`, so Judged itself keeps the reviewer markers.
 * ConventionsBrokenSince compares this pass against an earlier one to find regressions.
 */
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One pass of the QA. <see cref="Looked"/> is whether the rendered image was shown to the model;
/// when it was not, the reviewer's markers are left out of <see cref="ToRepair"/>.
/// </summary>
public sealed record DrawingQaPass(
    DrawingOutcome Judged,
    DrawingOutcome Measured,
    DrawingLayoutSnapshot Snapshot,
    IReadOnlySet<string> ConventionsHeld,
    DrawingVisualReview Visual,
    bool Looked)
{
    /// <summary>
    /// What the sheet is made of, as read for this pass. Null where the document could not be read.
    /// </summary>
    public DrawingDocumentModel? Document { get; init; }

    /// <summary>What the drawing now needs doing, from the judged outcome.</summary>
    public ReadabilityWorkList WorkList => ReadabilityWorkList.Of(Judged);

    /// <summary>What the drawing now needs doing, from the measured outcome.</summary>
    public ReadabilityWorkList MeasuredWorkList => ReadabilityWorkList.Of(Measured);

    /// <summary>
    /// What a fix pass needs — the judged work list, without the reviewer's markers when the image
    /// was not shown.
    /// </summary>
    public ReadabilityWorkList ToRepair => ReadabilityWorkList.Of(
        (Looked ? Judged : Judged with { Markers = Judged.Markers.Where(m => m.Source != "reviewer").ToList() }));

    /// <summary>
    /// The revisions whose markers report a convention that <paramref name="before"/> held and this
    /// pass no longer holds.
    /// </summary>
    public IReadOnlyList<DrawingRevision> ConventionsBrokenSince(DrawingQaPass before)
    {
        // A null earlier pass throws at once instead of failing partway through the set
        // operations.
        ArgumentNullException.ThrowIfNull(before);

        // These are the check ids held before but not now, prefixed to match marker codes. For
        // example, before {a, b} and now {b} gives {"qa.a"}. Comparison is ordinal, so case
        // matters.
        var broken = before.ConventionsHeld
            .Except(ConventionsHeld)
            .Select(checkId => "qa." + checkId)
            .ToHashSet(StringComparer.Ordinal);
        // When nothing was lost, the revision sheets are never built. Otherwise a revision
        // qualifies when any one of its markers carries a broken code.
        return broken.Count is 0
            ? []
            : [.. DrawingRevisionSheets.Of(Judged)
                .Revisions.Where(revision => revision.Markers.Any(marker => broken.Contains(marker.Code)))];
    }
}
