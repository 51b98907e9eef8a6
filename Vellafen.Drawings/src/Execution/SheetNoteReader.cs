using System.Runtime.InteropServices;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>Notes <i>on the drawing</i>: every sheet's, each read while that sheet is in front. What they print is read.</summary>
public static class SheetNoteReader
{
    /// <summary>Everything the sheet in front says. Exposed on its own, not inline, so a test can read a sheet it built without reading the document's.</summary>
    public static List<SheetNoteTexts> CollectSheetNoteTexts(IModelDoc2? drawingModelDoc)
        => TextsOf(() => SheetNotes(drawingModelDoc));

    /// <summary>Every sheet's notes, bringing each sheet to the front in turn rather than reading only the one in front.
    /// A sheet's linked `$PRPSHEET:` and `$PRPSHEETMODEL:` cells resolve against its own view, so each sheet is read
    /// while it is in front. Where a sheet cannot be brought to the front, the walk says so.</summary>
    public static List<SheetNoteTexts> EverySheetsNoteTexts(IModelDoc2? drawingModelDoc)
    {
        if (drawingModelDoc is not IDrawingDoc drawingDoc) { return new List<SheetNoteTexts>(); }

        var found = new List<SheetNoteTexts>();
        // The callback ignores which sheet is in front and reads SheetNotes, which always takes
        // the sheet currently in front, so the walk must have brought the sheet forward before the
        // callback runs.
        var walk = EverySheetInFront.Each(drawingDoc, _ => found.AddRange(CollectSheetNoteTexts(drawingModelDoc)));
        // Each gap in the walk is only warned about, never thrown, so the caller still gets
        // whatever notes were read, possibly from the front sheet alone.
        if (walk.OnlyTheFrontBecause is { } why) { DrawingTrace.Warn($"only the notes on the sheet in front were read: {why}"); }
        foreach (var stuck in walk.Unreached) { DrawingTrace.Warn($"the notes on sheet '{stuck.Sheet}' were not read: it could not be brought to the front ({stuck.Why})"); }
        if (walk.NotBackInFront is { } notBack) { DrawingTrace.Warn($"sheet '{notBack.Sheet}' could not be brought back to the front after its notes were read ({notBack.Why})"); }
        return found;
    }

    /// <summary>Every note's resolved and raw text: the one walk the two wordings of the same notes both run.</summary>
    private static List<SheetNoteTexts> TextsOf(Func<IEnumerable<INote>> notes)
    {
        var found = new List<SheetNoteTexts>();
        try
        {
            foreach (var n in notes())
            {
                // A note that cannot give either of its wordings has said nothing; the other still counts.
                string? resolved = null, raw = null;
                // Each wording is read in its own try so a failure on one still lets the other be
                // kept.
                try { resolved = n.GetText(); } catch { /* no resolved wording to give */ }
                try { raw = n.PropertyLinkedText; } catch { /* no linked wording to give */ }

                // A note is kept when either wording has visible text; a note that is blank in
                // both is dropped, so the result may hold fewer entries than the sheet has notes.
                if (!string.IsNullOrWhiteSpace(resolved) || !string.IsNullOrWhiteSpace(raw))
                {
                    found.Add(new SheetNoteTexts { Resolved = resolved, Raw = raw });
                }
            }
        }
        catch
        {
        }

        return found;
    }

    /// <summary>Resolved text of every note the sheet in front owns.</summary>
    public static List<string> CollectSheetFormatNoteTexts(IModelDoc2? drawingModelDoc)
    {
        var found = new List<string>();
        try
        {
            foreach (var n in SheetNotes(drawingModelDoc))
            {
                try
                {
                    var text = n.GetText();
                    // Whitespace-only text counts as nothing printed and is left out.
                    if (text is not null && !string.IsNullOrWhiteSpace(text)) { found.Add(text); }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return found;
    }

    /// <summary>
    /// Boxes of every note the sheet in front owns, `[minX, minY, maxX, maxY]`, divided by the sheet's width and
    /// height; empty when the sheet has no positive size.
    /// </summary>
    public static List<double[]> CollectSheetNoteBoxesNormalized(IModelDoc2? drawingModelDoc, double sheetWidthM, double sheetHeightM)
    {
        // A zero or negative size would divide by zero or flip the boxes, so no boxes are returned
        // at all. With a 0.42 m by 0.297 m sheet, a note whose minX is 0.21 m gets a normalized
        // minX of 0.5.
        if (sheetWidthM <= 0 || sheetHeightM <= 0) { return new(); }
        var boxes = CollectSheetNoteBoxesMetres(drawingModelDoc);
        return boxes.Select(b => new[] { b[0] / sheetWidthM, b[1] / sheetHeightM, b[2] / sheetWidthM, b[3] / sheetHeightM }).ToList();
    }

    /// <summary>
    /// Boxes of every note the sheet in front owns, in metres; a note whose extent cannot be read is left out.
    /// </summary>
    public static List<double[]> CollectSheetNoteBoxesMetres(IModelDoc2? drawingModelDoc)
    {
        var boxes = new List<double[]>();
        try
        {
            foreach (var n in SheetNotes(drawingModelDoc))
            {
                var b = NoteExtent(n);
                // A note whose extent cannot be read is skipped rather than stopping the other
                // boxes.
                if (b is not null) { boxes.Add(b); }
            }
        }
        catch
        {
        }

        return boxes;
    }

    /// <summary><c>[minX, minY, maxX, maxY]</c> in metres, or <c>null</c>: `GetExtent` hands its two corners over as an
    /// array of six values, in either order.</summary>
    public static double[]? NoteExtent(INote note)
    {
        try
        {
            if (note.GetExtent() is double[] e && e.Length >= 6)
            {
                // GetExtent's two corners need not come lower-left first, so each axis takes the
                // min and max of the pair; corners (0.3, 0.1, 0) and (0.1, 0.2, 0) give [0.1, 0.1,
                // 0.3, 0.2]. Values 2 and 5 (the z of each corner) are ignored.
                return [Math.Min(e[0], e[3]), Math.Min(e[1], e[4]), Math.Max(e[0], e[3]), Math.Max(e[1], e[4])];
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// The slots a sheet's notes name through drawing-scoped `$PRPSHEET:` links, each with the property names that
    /// reach it.
    /// </summary>
    public static Dictionary<TitleBlockSlot, List<string>> DiscoverLinkedPropertyNames(
        IReadOnlyList<SheetNoteTexts> existingNotes)
    {
        var result = new Dictionary<TitleBlockSlot, List<string>>();

        foreach (var note in existingNotes ?? Array.Empty<SheetNoteTexts>())
        {
            foreach (var link in PropertyLinkParser.ExtractLinks(note.Raw))
            {
                // Only drawing-scoped links count here; model-scoped ones are gathered by
                // DiscoverModelScopedSlots.
                if (!link.IsDrawingScoped) { continue; }

                var slot = TitleBlockFieldMapper.Map(link.PropertyName);
                if (slot == TitleBlockSlot.Unknown) { continue; }

                // Sheet-owned slots and host-resolved fields are left to the sheet.
                if (TitleBlockFieldMapper.IsSheetOwnedSlot(slot)
                    || PropertyLinkParser.IsHostResolved(link.PropertyName))
                {
                    continue;
                }

                // Names are compared without regard to case so one property spelled two ways is
                // listed once, and the first spelling seen is kept.
                if (!result.TryGetValue(slot, out var fields)) { result[slot] = fields = new(); }
                if (!fields.Contains(link.PropertyName, StringComparer.OrdinalIgnoreCase)) { fields.Add(link.PropertyName); }
            }
        }

        return result;
    }

    /// <summary>
    /// The <see cref="TitleBlockSlot"/>s some note's model-scoped link reaches.
    /// </summary>
    public static HashSet<TitleBlockSlot> DiscoverModelScopedSlots(
        IReadOnlyList<SheetNoteTexts> existingNotes)
    {
        var slots = new HashSet<TitleBlockSlot>();
        foreach (var note in existingNotes ?? Array.Empty<SheetNoteTexts>())
        {
            foreach (var link in PropertyLinkParser.ExtractLinks(note.Raw))
            {
                if (link.IsModelScoped) { slots.Add(TitleBlockFieldMapper.Map(link.PropertyName)); }
            }
        }

        // Unknown is added freely in the loop and taken out once here, so the result never holds
        // Unknown.
        slots.Remove(TitleBlockSlot.Unknown);
        return slots;
    }

    /// <summary>
    /// Whether <paramref name="note"/> prints the weight: it carries the model's own mass link and resolves to a
    /// supplied value, or one of its printed cells maps to the weight slot.
    /// </summary>
    public static bool PrintsTheWeight(SheetNoteTexts note) =>
        (PropertyLinkParser.IsSystemMassLink(note.Raw)
         && Supplied.Text(note.Resolved) is not null)  // A line the link cannot fill prints nothing.
        || PrintedCells(note).Any(cell => TitleBlockFieldMapper.Map(cell.PropertyName) == TitleBlockSlot.Weight);

    /// <summary>
    /// Whether <paramref name="note"/> has the stated process printed on one of its cells, identified from the
    /// cell's link, not its position: a note's cells need not be a row.
    /// </summary>
    public static bool PrintsTheProcess(SheetNoteTexts note, StatedProcess stated) =>
        PrintedCells(note).Any(cell =>
            DrawingDecisionEngine.NamesAProcessField(cell.PropertyName) && PropertyLinkParser.SameWords(cell.Value, stated.Value));

    /// <summary>Every non-blank cell of <paramref name="note"/>: its linked columns, or, for a note that says none,
    /// the whole resolved wording as one cell (so a cell-less note's printed value is recognised as printed).</summary>
    private static IEnumerable<PropertyLinkParser.LinkedCell> PrintedCells(SheetNoteTexts note) =>
        PropertyLinkParser.LinkedCells(Vellafen.Drawings.Reference.Ddm.DdmNotes.Unformatted(note.Raw), note.Resolved)
            .Where(cell => !cell.IsBlank);

    /// <summary>Whether any note names <paramref name="slot"/> through one of its property links.</summary>
    public static bool LinksTheField(IReadOnlyList<SheetNoteTexts> notes, TitleBlockSlot slot) =>
        (notes ?? Array.Empty<SheetNoteTexts>())
            .Any(note => PropertyLinkParser.ExtractLinks(note.Raw)
                .Any(link => TitleBlockFieldMapper.Map(link.PropertyName) == slot));

    /// <summary>
    /// The notes of the sheet in front, read from its sheet view; empty when the document is not a drawing or has
    /// no sheet view.
    /// </summary>
    internal static IEnumerable<INote> SheetNotes(IModelDoc2? drawingModelDoc)
    {
        if (drawingModelDoc is not IDrawingDoc drawingDoc
            || DrawingViewWalk.SheetView(drawingDoc, null) is not { } sheetView)
        {
            return Enumerable.Empty<INote>();
        }

        return NotesOf(sheetView);
    }

    /// <summary>
    /// A note's name or <c>null</c>, read through its annotation. A failing read gives <c>null</c> rather than
    /// stopping the caller.
    /// </summary>
    internal static string? NameOf(INote note) =>
        ComRead.Attempt("IAnnotation.GetName", () => (note.GetAnnotation() as IAnnotation)?.GetName()).Value
        is { Length: > 0 } name
            ? name
            : null;

    private static IEnumerable<INote> NotesOf(IView sheetView)
    {
        // GetNotes returns a plain object; never cast — copy into an array and OfType<INote>().
        if (sheetView.GetNotes() is not object[] arr)
        {
            return Enumerable.Empty<INote>();
        }

        // OfType drops null entries and anything that is not an INote.
        return arr.OfType<INote>();
    }

    /// <summary>
    /// One note's words, both of them: the linked wording and the resolved wording it prints.
    /// </summary>
    public sealed class SheetNoteTexts
    {
        public string? Resolved { get; init; }
        public string? Raw { get; init; }
    }
}
