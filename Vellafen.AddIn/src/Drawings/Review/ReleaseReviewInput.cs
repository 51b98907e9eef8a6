using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Qa.Review;

namespace Vellafen.AddIn.Core.Drawings.Review;

/// <summary>Renders the sheet under review as a PNG at the given resolution; null when no picture could be made.</summary>
internal delegate Task<byte[]?> SheetRender(int dpi, CancellationToken ct);

/// <summary>What one release review reads: the sheet's document, its model, the layout's issues, who made it,
/// the precedent it is judged against and what the user asked.</summary>
internal sealed record ReleaseReviewInput(
    DrawingDocumentModel? Document,
    ModelContextSummary? Model,
    IReadOnlyList<LayoutIssue> LayoutIssues,
    bool MadeByVellafen,
    ChosenReference Reference,
    string? UserRequest);

/// <summary>What one release review came to: the answer, the precedent it was judged against, and its trace line.</summary>
internal sealed record ReleaseReviewResult(
    ReviewAnswer Answer,
    ReferencePrecedent Precedent,
    string Trace)
{
    /// <summary>The model the sheet draws, by file name, when it could not be reached; set by the caller.</summary>
    public string? MissingModel { get; init; }
}

/// <summary>How a sheet is named in the words of a review.</summary>
internal static class Sheets
{
    /// <summary>The sheet's file, with its place among the drawing's sheets when there are several.</summary>
    public static string Number(PackSheet sheet) =>
        sheet.Count > 1 ? $"{sheet.File} (sheet {sheet.Index} of {sheet.Count})" : sheet.File;
}
