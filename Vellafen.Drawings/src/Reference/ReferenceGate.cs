using System;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// What one read of a drawing says about whether it can serve as a reference.
/// </summary>
public sealed record ReferenceReadFacts(int SheetCount, int ModelViewCount, bool Unsaved, bool MadeByVellafen)
{
    public static ReferenceReadFacts Of(DrawingStructure read, bool unsaved)
        => new(read.Sheets.Count, read.Views.Count, unsaved, GeneratedDrawingMarker.IsStamped(read.TitleBlock));
}

/// <summary>
/// The two per-request judgements of a reference read: the typed refusal a feature gets
/// instead of a standard, and the read's band.
/// </summary>
public static class ReferenceGate
{
    /// <summary>
    /// A drawing with one sheet and no model views is refused; with more sheets a zero view count
    /// does not refuse it.
    /// </summary>
    private const int SheetsAViewCountCovers = 1;

    /// <summary>
    /// A read needs at least this many views to be graded rich.
    /// </summary>
    private const int ModelViewsOfARichRead = 2;

    /// <summary>
    /// What no company standard is applied with.
    /// </summary>
    public const ReferenceBand DocumentBand = ReferenceBand.Grey;

    /// <summary>
    /// The typed refusal a request for this drawing is owed, or null when it applies.
    /// </summary>
    /// <remarks>
    /// A drawing this tool generated is refused first, then an empty read, then an unsaved
    /// drawing, then a single sheet without model views.
    /// </remarks>
    public static string? RefusalOf(ReferenceReadFacts facts)
        => facts.MadeByVellafen
            ? "made_by_vellafen"
            : facts.SheetCount == 0
                ? "nothing_read"
                : facts.Unsaved
                    ? "drawing_unsaved"
                    : facts.SheetCount == SheetsAViewCountCovers && facts.ModelViewCount == 0
                        ? "drawing_has_no_views"
                        : null;

    /// <summary>
    /// The band a drawing is given, decided from what the one read returned.
    /// </summary>
    /// <remarks>
    /// Rich needs a single sheet, at least two views, a dimension or a company note, and
    /// graphics of the sheet's own; anything else applies as Grey.
    /// </remarks>
    public static ReferenceBand BandOf(DrawingStructure read, int sheetImages)
        => read.Sheets.Count == 1
           && read.Views.Count >= ModelViewsOfARichRead
           && (read.Views.Any(view => view.DimensionCount > 0) || read.NotePlacements.Any(IsTheCompanysNote))
           && sheetImages > 0
            ? ReferenceBand.Rich
            : ReferenceBand.Grey;

    /// <summary>
    /// A note whose ownership is unknown counts as the company's, as long as it has visible text.
    /// </summary>
    private static bool IsTheCompanysNote(AnnotationPlacement note)
        => note.FormatOwned != true && !string.IsNullOrWhiteSpace(note.Text);
}
