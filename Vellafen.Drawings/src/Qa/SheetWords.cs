namespace Vellafen.Drawings.Qa;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;

/// <summary>A note named by what it says.</summary>
/// <param name="Text">
/// What it says — already shortened (see <see cref="SheetWords.Clipped"/>) and normalized. Null when
/// the note carries none: a sheet not re-read says so, and the words say not that a note is blank.
/// A note that says nothing is not one anyone asked to check, and a written one is never this.
/// </param>
/// <param name="IsBalloon">
/// A balloon answers to the number it is numbered with as well as to its text, so the number the
/// report printed must be said with the words rather than instead of them.
/// </param>
public sealed record NoteSubject(string Text, bool IsBalloon);

/// <summary>A dimension named by what it says, when the sheet was read to find out.</summary>
/// <param name="Printed">
/// What the dimension prints, already shortened — the one place a dimension's value is printed,
/// and only from the sheet that was read rather than from whatever the model recorded. Null when
/// there is no sheet, because that is a sheet no one has read, not a printed dimension that reads
/// empty.
/// </param>
/// <param name="View">
/// The view it is in, by the name the sheet chose, or null when there is no sheet or the view
/// names itself.
/// </param>
public sealed record DimensionSubject(string Printed, string View)
{
    /// <summary>
    /// Either half is enough to name the dimension; a subject with neither reads only as "a
    /// dimension".
    /// </summary>
    public bool IsNamed => Printed is not null || View is not null;
}

/// <summary>
/// A result reported in the vocabulary a person uses: a note by what it says,
/// a dimension by what it reads, a region by where to find it, a displacement in millimetres.
/// </summary>
public static class SheetWords
{
    /// <summary>
    /// How many characters of a note's own words a result may quote before shortening. A note can
    /// be a whole sentence, and a finding that quotes it whole reads as a wall rather than a pointer,
    /// while one too short to be recognized names nothing. Forty is enough for the words that name a
    /// note and no more.
    /// </summary>
    private const int QuotedTextLength = 40;

    private const string Ellipsis = "…";
    private const string WholeMillimetreFormat = "0";

    /// <summary>
    /// A displacement smaller than this is not reported. Movements the solver has not settled
    /// finely enough come to about a thousandth of a millimetre, and would otherwise be printed as
    /// "moved 0 mm" — which is not what happened, it is what the number rounds to.
    /// </summary>
    private const double NegligibleMm = 0.05;

    /// <summary>Marks printed text that still holds an unresolved expression instead of a value.</summary>
    private const char UnresolvedToken = '<';

    public static string View(string name) => string.IsNullOrWhiteSpace(name) ? "a view" : name.Trim();

    public static string Sheet(string name) => string.IsNullOrWhiteSpace(name) ? "another sheet" : name.Trim();

    /// <summary>
    /// Around a name taken from a view or a note, not a name the person typed — so it is kept to one
    /// line and put in quotation marks, and a long annotation does not make the result unreadable.
    /// </summary>
    public static string Quoted(string text) => Clipped(text) is { } clipped ? $"“{clipped}”" : "";

    /// <summary>
    /// A note's own words, kept to one line and to <see cref="QuotedTextLength"/>, and shortened
    /// with <see cref="Ellipsis"/> when it runs longer. The cut is what keeps a sentence-long note
    /// from making the result unreadable.
    /// </summary>
    public static string? Clipped(string? text)
    {
        var line = AnnotationWords.OneLine(text);
        // A note that is blank once put on one line is null rather than empty, so callers can word
        // it as "a note" instead of quoting nothing.
        if (line.Length == 0) return null;
        return line.Length <= QuotedTextLength
            ? line
            : line[..(QuotedTextLength - Ellipsis.Length)].TrimEnd() + Ellipsis;
    }

    /// <summary>
    /// What a note says, shortened, in words that read on their own: "the note “Material AISI 304”".
    /// <paramref name="text"/> is what the sheet last said — the report holds no sheet to read and
    /// must stay without one, so the words are taken from the description.
    /// </summary>
    /// <param name="text">
    /// What the note said, in writing. When it says nothing the note is still named: "a note".
    /// </param>
    public static string Note(string? text) => Said(new NoteSubject(Clipped(text), false));

    /// <summary>
    /// What the note asked to be checked says, read from the drawing that was checked rather than
    /// from whatever the report was handed. A balloon found on the sheet is named by its number;
    /// any other note found there by its shortened words. A note not found on the sheet is worded
    /// from <paramref name="textWhenUnread"/>.
    /// </summary>
    /// <param name="textWhenUnread">
    /// What to word the note from when no sheet is at hand or the sheet holds no such note.
    /// </param>
    public static NoteSubject NoteSubjectOf(string noteId, DrawingLayoutSnapshot? sheet, string? textWhenUnread = null)
    {
        var note = NoteIn(noteId, sheet);
        return note is null ? new NoteSubject(Clipped(textWhenUnread), false)
            : note.IsBalloon ? new NoteSubject(Supplied.Text(AnnotationWords.OneLine(note.Text)), true)
            : new NoteSubject(Clipped(note.Text), false);
    }

    /// <summary>
    /// The same question as <see cref="NoteSubjectOf"/>, worded: what the note says, shortened, in
    /// words that read on their own.
    /// </summary>
    public static string NoteOf(string noteId, DrawingLayoutSnapshot? sheet, string? textWhenUnread = null) =>
        Said(NoteSubjectOf(noteId, sheet, textWhenUnread));

    /// <summary>What a note says, worded; a note with nothing to say is still named.</summary>
    public static string Said(NoteSubject? note) => note switch
    {
        { IsBalloon: true, Text: { } balloon } => $"balloon {balloon}",
        { IsBalloon: true }                    => "a balloon",
        { Text: { } text }                     => $"the note “{text}”",
        _                                      => "a note",
    };

    /// <summary>
    /// Names what a dimension prints and the view it is in, read from
    /// the sheet. When no sheet was supplied or the sheet holds no such dimension, neither is named.
    /// </summary>
    public static DimensionSubject DimensionSubjectOf(string dimensionId, DrawingLayoutSnapshot? sheet)
    {
        var dimension = DimensionIn(dimensionId, sheet);
        return dimension is null
            ? new DimensionSubject(null, null)
            : new DimensionSubject(PrintedText(dimension, sheet), Supplied.Text(dimension.OwnerView));
    }

    /// <summary>What a dimension prints, shortened, or null when there is nothing printed to name.</summary>
    /// <remarks>
    /// The value printed is the dimension's own text. When that text is empty or still holds an
    /// unresolved expression, the dimension's recorded value is worded at its precision instead.
    /// </remarks>
    private static string? PrintedText(DimensionLayoutInfo dimension, DrawingLayoutSnapshot? sheet)
    {
        // Unformatted is applied first, then the glyph mapping, and the result is clipped. A
        // printed value may therefore already end in an ellipsis before the unresolved-token test
        // runs.
        var printed = Clipped(PrintedGlyphs.Of(PrintedGlyphs.Unformatted(dimension.Text ?? "")));
        // An empty value, or one that still holds an unresolved expression, is not what the sheet
        // shows to a reader. The recorded value, worded at the dimension's precision, names it
        // instead; with no recorded value the dimension goes unnamed.
        if (printed is null || printed.Contains(UnresolvedToken))
        {
            return dimension.Value is { } value
                ? PrintedLength.OfADimensionOn(dimension.Precision, sheet).Text(value)
                : null;
        }

        return printed;
    }

    /// <summary>What a dimension reads. See <see cref="DimensionSubjectOf"/> for where the number comes from.</summary>
    public static string Dimension(string dimensionId, DrawingLayoutSnapshot? sheet) =>
        Said(DimensionSubjectOf(dimensionId, sheet));

    /// <summary>What a dimension is, worded.</summary>
    public static string Said(DimensionSubject dimension)
    {
        var named = dimension.Printed is { } printed ? $"the {printed} dimension" : "a dimension";
        return dimension.View is { } view ? $"{named} in {view}" : named;
    }

    /// <summary>A length, in millimetres, as a reader means it: 12.5 and 12 but not their fourteen decimal places.</summary>
    public static string Millimetres(double mm) => mm.ToString("0.#", CultureInfo.InvariantCulture) + " mm";

    /// <summary>
    /// A placement adjustment, as said of what happened: "4.2 mm left and 1 mm down". Each direction
    /// is named only when it actually moved; null when neither did.
    /// </summary>
    public static string? Displacement(double[] movedMm)
    {
        // Fewer than two components cannot say both directions, so nothing is reported rather than
        // half a movement.
        if (movedMm is null || movedMm.Length < 2) return null;

        var parts = new List<string>();

        // The bar is checked against the unrounded value, and 0.05 itself is reported as "0.1 mm".
        // Anything smaller drops out so it is never printed as "0 mm".
        if (Math.Abs(movedMm[0]) >= NegligibleMm)
            parts.Add($"{Millimetres(Math.Abs(movedMm[0]))} {(movedMm[0] > 0 ? "right" : "left")}");
        if (Math.Abs(movedMm[1]) >= NegligibleMm)
            parts.Add($"{Millimetres(Math.Abs(movedMm[1]))} {(movedMm[1] > 0 ? "up" : "down")}");

        return parts.Count is 0 ? null : string.Join(" and ", parts);
    }

    /// <summary>
    /// Where a sheet position is, in millimetres from the left and bottom edges — the sheet's own
    /// origin, the way the checks quote positions. Without it a result
    /// reports coordinates no one is able to look up.
    /// </summary>
    public static string Location(double[] atMm) =>
        $"{Whole(atMm[0])} mm from the left and {Whole(atMm[1])} mm from the bottom of the sheet";

    /// <summary>
    /// Whole millimetres only, rounded under the invariant culture: 12.6 gives "13".
    /// </summary>
    private static string Whole(double mm) => mm.ToString(WholeMillimetreFormat, CultureInfo.InvariantCulture);

    /// <summary>What the sheet says a note says — the note as the check read it.</summary>
    internal static NoteLayoutInfo? NoteIn(string noteId, DrawingLayoutSnapshot? sheet) =>
        string.IsNullOrWhiteSpace(noteId) || sheet is null
            ? null
            : sheet.Notes.FirstOrDefault(note =>
                string.Equals(note.NoteId, noteId, StringComparison.Ordinal));

    /// <summary>The dimension on the sheet with the given identifier or full name.</summary>
    internal static DimensionLayoutInfo? DimensionIn(string dimensionId, DrawingLayoutSnapshot? sheet) =>
        string.IsNullOrWhiteSpace(dimensionId) || sheet is null
            ? null
            : sheet.Dimensions.FirstOrDefault(dimension =>
                string.Equals(dimension.DimensionId, dimensionId, StringComparison.Ordinal)
                || string.Equals(dimension.FullName, dimensionId, StringComparison.Ordinal));
}
