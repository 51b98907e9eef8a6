using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The notes the customer drew on a sheet of a reference — free text and leadered
/// call-outs — read off the reference's drawing document model.
/// </summary>
public static class ReferenceSheetNotes
{
    /// <summary>
    /// A zero margin counts a centre lying exactly on an area's edge as inside it.
    /// </summary>
    private const double OnTheBoxEdge = 0d;

    /// <summary>
    /// The free notes of a sheet that stand apart from every view and keep-out area, less
    /// those that spell a view's label or a title block's text.
    /// </summary>
    public static IReadOnlyList<ReferenceSheetNote> General(
        DrawingDocumentModel reference,
        DdmSheet sheet,
        double width,
        double height,
        IReadOnlyList<ReferenceLayoutView> views,
        IReadOnlyList<double[]> keepOuts)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(sheet);

        // Notes are filtered in order: the sheet's free text, then those with a position and
        // footprint, then those clear of views and keep-outs, and last those that do not repeat a
        // view label or title-block text.
        return reference.Notes
            .Where(note => string.Equals(note.Sheet, sheet.Id, StringComparison.Ordinal) && IsFreeText(note))
            .Select(note => Read(note, width, height))
            .OfType<(ReferenceSheetNote Note, double[] Box)>()
            .Where(read => StandsApart(read.Box, views.Select(view => view.Box).Concat(keepOuts)))
            .Select(read => read.Note)
            .Where(note => !LabelsAView(note, views) && !IsTitleBlockText(note.Text))
            .ToList();
    }

    /// <summary>
    /// The leadered notes a sheet printed, read as their text and the kind of the view that
    /// owns them.
    /// </summary>
    public static IReadOnlyList<ReferenceLeaderNote> Leadered(
        DrawingDocumentModel reference,
        DdmSheet sheet,
        IReadOnlyList<ReferenceLayoutView> views)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(sheet);

        // A leadered note whose owner view is not among the laid-out views keeps a null PointsAt
        // instead of being dropped; only notes that print no text are discarded.
        return reference.Notes
            .Where(note => string.Equals(note.Sheet, sheet.Id, StringComparison.Ordinal) && IsLeaderText(note))
            .Select(note => new ReferenceLeaderNote(
                Text: Printed(note),
                PointsAt: views.FirstOrDefault(view => string.Equals(view.Name, note.OwnerView, StringComparison.Ordinal))?.Kind))
            .Where(note => note.Text.Length > 0)
            .ToList();
    }

    /// <summary>
    /// The text a note showed: its written text unformatted, its glyphs as printed, and
    /// collapsed — <see cref="PrintedGlyphs"/>.
    /// </summary>
    private static string Printed(DdmNote note) =>
        DdmNotes.Collapse(PrintedGlyphs.Of(PrintedGlyphs.Unformatted(DdmNotes.WrittenText(note))));

    /// <summary>
    /// Whether a note is the customer's <b>free</b> text — shown text of the customer's own
    /// with no leader, printed as written.
    /// </summary>
    private static bool IsFreeText(DdmNote note) =>
        IsTheCustomersShownText(note) && DdmNotes.IsLeaderless(note) && PrintsAsWritten(note);

    /// <summary>
    /// Whether a note is one of the customer's leadered <b>call-outs</b> — shown text of the
    /// customer's own with a leader, neither a balloon nor a sheet-metal bend note.
    /// </summary>
    private static bool IsLeaderText(DdmNote note) =>
        IsTheCustomersShownText(note) && DdmNotes.IsLeadered(note)
            && note.IsBalloon != true
            && !SheetMetalBendNotes.IsBendNote(note.Text, note.LinkedText);

    /// <summary>
    /// Whether a note's text is one of the templates' title-block cells or their boilerplate.
    /// </summary>
    private static bool IsTitleBlockText(string text)
    {
        return NoteClassifier.IsTitleBlockCellContent(text)
            || NoteClassifier.IsTemplateBoilerplateText(text);
    }

    /// <summary>
    /// Whether a note's text spells one of the reference's own view labels.
    /// </summary>
    private static bool LabelsAView(ReferenceSheetNote note, IEnumerable<ReferenceLayoutView> views) =>
        views.Any(view => view.Label is { } label
            && string.Equals(DdmNotes.Canonical(label), DdmNotes.Canonical(note.Text), StringComparison.Ordinal));

    /// <summary>
    /// Whether a note is the customer's own shown text — not owned by the drawing format,
    /// shown, and not a view label.
    /// </summary>
    private static bool IsTheCustomersShownText(DdmNote note) =>
        note.FormatOwned == false && DdmShown.Shows(note) && !DdmNotes.IsViewLabel(note);

    /// <summary>
    /// Whether a note printed exactly what it was written as, so its own text is all that
    /// needs to be reproduced.
    /// </summary>
    private static bool PrintsAsWritten(DdmNote note)
    {
        // Both the written and the linked text must be present, non-blank written text, no
        // property links, and the same canonical text, or the note is not reproduced as free text.
        var written = note?.Text;
        var linked = note?.LinkedText;
        return written is not null && linked is not null
            && !string.IsNullOrWhiteSpace(written)
            && PropertyLinkParser.ExtractLinks(linked).Count == 0
            && string.Equals(
                DdmNotes.Canonical(DdmNotes.Unformatted(linked)), DdmNotes.Canonical(written), StringComparison.Ordinal);
    }

    /// <summary>
    /// The note, with its position normalized to fractions of the sheet, together with its
    /// footprint normalized the same way.
    /// </summary>
    private static (ReferenceSheetNote Note, double[] Box)? Read(DdmNote note, double width, double height)
    {
        // A position needs at least an x and a y; any further entries are ignored, and a note
        // lacking either is dropped rather than placed at an origin.
        if (note.PositionM is not [var x, var y, ..])
        {
            return null;
        }

        // A note whose footprint cannot be normalized is dropped, since without a box it cannot be
        // tested against the views and keep-out areas.
        var box = ReferenceLayout.Normalized(note.ExtentM, width, height);
        if (box is null)
        {
            return null;
        }

        // Lines come from the linked text, not the written text; PrintsAsWritten has already
        // required the two to agree, so either gives the same printed lines.
        var lines = DdmNotes.Lines(DdmNotes.Unformatted(note.LinkedText));

        // A note whose paragraphs do not match its lines cannot be rebuilt line by line.
        if (note.Paragraphs.Count > 0 && note.Paragraphs.Count != lines.Count)
        {
            // A note with no paragraphs at all is still kept; only a count that disagrees with the
            // lines is dropped.
            return null;
        }

        // Position is divided by the sheet's width and height, so a note at (0.21, 0.148) on a
        // 0.42 by 0.297 sheet reads as (0.5, 0.5).
        return (
            new ReferenceSheetNote(
                lines,
                [x / width, y / height],
                new NoteAsWritten
                {
                    TextFormat = note.TextFormat,
                    Paragraphs = note.Paragraphs.ToList(),
                    Justification = note.Justification,
                    WrapWidthM = DdmNotes.IsSoftWrapped(note) ? NoteWrapWidth.Of(note)!.Metres : null,
                },
                note.Color),
            box);
    }

    /// <summary>
    /// Whether a footprint stands apart from every area the grid occupies.
    /// </summary>
    /// <param name="box">
    /// The footprint's corners, normalized: low corner first.
    /// </param>
    /// <param name="occupied">
    /// The areas the grid holds, with the same normalized corner layout as
    /// <paramref name="box"/>.
    /// </param>
    /// <returns>
    /// <see langword="true"/> when the footprint's centre falls inside no occupied area.
    /// </returns>
    private static bool StandsApart(double[] box, IEnumerable<double[]> occupied) =>
        !occupied.Any(area => RectGeometry.CentreIsInside(box, area, OnTheBoxEdge));
}
