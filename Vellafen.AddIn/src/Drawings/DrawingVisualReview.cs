using Vellafen.Drawings.Qa;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What the image-reviewer step needs, already in host terms: the brief, the rendered sheet, the facts
/// the sheet was checked against, and what the user asked for.
/// </summary>
public sealed record DrawingVisualReviewRequest(
    DrawingVisualReviewBrief Brief,
    byte[] SheetPng,
    string FactsJson,
    string UserRequest)
{
    /// <summary>
    /// The sheet as it stood before an edit, so the reviewer can compare it with <see cref="SheetPng"/>.
    /// Null when there is no such pair, in which case the single sheet is reviewed on its own.
    /// </summary>
    public byte[]? ReferenceSheetPng { get; init; }
}

/// <summary>
/// One review pass. <see cref="ImageSent"/> records whether the model actually looked at the rendered
/// sheet; <see cref="SkipReason"/> says why a pass did not run.
/// </summary>
public sealed record DrawingVisualReviewResult(
    DrawingVisualReview Review,
    bool ImageSent,
    string? SkipReason)
{
    /// <summary>A pass that did not run: the empty review, with <see cref="SkipReason"/> saying why.</summary>
    public static DrawingVisualReviewResult Skipped(string reason) =>
        new(DrawingVisualReview.None, ImageSent: false, SkipReason: reason);

    /// <summary>Whether the reference sheet was sent to the reviewer alongside the current one.</summary>
    public bool ReferenceSent { get; init; }
}
