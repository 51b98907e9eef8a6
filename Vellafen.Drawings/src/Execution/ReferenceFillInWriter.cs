/*
 * Strips the values a sheet format's notes still carry from a reference drawing or a template, so
 * the title block follows this drawing. Clear reads the sheet's notes and turns each into a format
 * cell holding its name, wording, extent, title-block membership and text. ReferenceFillIns picks
 * the fill-ins from those cells, and each matched note gets new wording. RelinkedCells.Confirm
 * then checks every rewritten note. Warnings go into the caller's list. The result is null when
 * the notes could not be read, and Nothing when there is no drawing or no fill-in.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Reference;
using SwConst = SolidWorks.Interop.swconst;
using SW = SolidWorks.Interop.sldworks;
namespace Vellafen.Drawings.Execution;

public static class ReferenceFillInWriter
{
    /// <summary>
    /// Gives a note with no name a stand-alone name built from its position, so the third note read
    /// (ordinal 2) becomes "unnamed sheet format note 2".
    /// </summary>
    private const string UnnamedNote = "unnamed sheet format note ";

    public static FillInsCleared? Clear(SW.IModelDoc2 drawingModelDoc, List<string> warnings,
        IReadOnlyCollection<string> referenceValues, FillInSource source, TitleBlockPlan? drawn)
    {
        ArgumentNullException.ThrowIfNull(drawingModelDoc);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(referenceValues);
        // A document that is not a drawing has no sheet format to clear, so Nothing is returned
        // rather than null, which is kept for a failed read.
        if (drawingModelDoc is not SW.IDrawingDoc drawing) return FillInsCleared.Nothing;
        List<SW.INote> sheetNotes;
        // The filter lets lost-connection exceptions propagate; any other failure becomes a
        // warning and a null result.
        try { sheetNotes = SheetNoteReader.SheetNotes(drawingModelDoc).ToList(); }
        catch (Exception exception) when (!ComConnectionLost.Describes(exception))
        {
            warnings.Add($"title block: the sheet format's notes could not be read ({exception.GetType().Name}: {exception.Message}), " +
                $"so any value {Whose(source)} was filled in with is still on the sheet");
            return null;
        }
        var titleBlockFields = TitleBlockFieldNames(drawing);
        // The Select index is the note's position in read order, which CellOf uses to name unnamed
        // notes.
        var cells = sheetNotes.Select((note, ordinal) => new
        {
            note,
            cell = CellOf(note, ordinal, titleBlockFields)
        }).ToList();
        var fillIns = ReferenceFillIns.Of(cells.Select(pair => pair.cell).ToList(), referenceValues, source);
        if (fillIns.Count == 0) return FillInsCleared.Nothing;
        var thisDrawings = ThisDrawingsValues(drawn);
        var pending = new List<PendingLink>();
        foreach (var fillIn in fillIns)
        {
            // First throws when no cell matches, so this expects every fill-in's Id to come from
            // one of the cells handed to ReferenceFillIns.Of.
            var note = cells.First(pair => pair.cell.Id == fillIn.Id).note;
            NoteWording.Put(note, fillIn.Wording);
            // Empty wording means the note was blanked because no field this drawing fills could
            // replace the unresolved link.
            if (fillIn.Wording == "")
                warnings.Add($"title block: '{DrawingText.Quote(fillIn.Was)}' printed a property link SOLIDWORKS cannot resolve and names no field " +
                    "this drawing fills, so it was left blank — fill that cell in SOLIDWORKS before releasing");
            // The check passes when the note no longer shows the old text, or when it shows this
            // drawing's own value for the same property. For example, if the reference printed
            // "AB" and this drawing also fills "AB", the cell still counts as cleared.
            pending.Add(PendingLink.Checked(note, $"'{DrawingText.Quote(fillIn.Was)}' → {fillIn.Wording}", target =>
                !Shows(target, fillIn.Was) || PrintsThisDrawingsOwn(target, fillIn, thisDrawings)));
        }
        var (cleared, strays) = RelinkedCells.Confirm(drawingModelDoc, pending,
            Whose(source) + "'s own title-block values were cleared", warnings);
        if (strays.Count > 0)
            warnings.Add("title block: these cells still show " + Whose(source) + $"'s own values: {string.Join(", ", strays)}");
        // No summary line is produced when Confirm cleared nothing.
        var summary = cleared.Count == 0 ? null
            :   $"annotations: title block → {cleared.Count} value(s) {Whose(source)} was filled in with "
            +   $"now follow this drawing: {string.Join(", ", cleared)}";
        // Reference values are reported only for a reference-drawing source; a template yields an
        // empty list.
        return new FillInsCleared(summary,
            source == FillInSource.ReferenceDrawing ? TheReferences(fillIns, thisDrawings) : []);
    }

    private static IReadOnlyList<ReferenceValue> TheReferences(IEnumerable<ReferenceFillIns.FillIn> fillIns,
        IReadOnlyDictionary<string, string> thisDrawings) =>
        fillIns.Where(fillIn => fillIn.Property is { } name &&
                (!thisDrawings.TryGetValue(name, out var here) || !string.Equals(here, fillIn.Was, StringComparison.Ordinal)))
            .Select(fillIn => new ReferenceValue { Property = fillIn.Property ?? "", Was = fillIn.Was,
                Value = fillIn.Property is { } name && thisDrawings.TryGetValue(name, out var here) ? here : "",
                    Cells = [fillIn.Id] })
            .ToList();

    /// <summary>This drawing's own title-block values by property name; none while no title block has been planned.</summary>
    private static IReadOnlyDictionary<string, string> ThisDrawingsValues(TitleBlockPlan? drawn) =>
        (drawn is null ? [] : TitleBlockWriter.SlotFields(drawn))
            .Select(field => (field.Item2, value: field.Item3.Text()))
            .Where(field => field.value is not null)
            .DistinctBy(field => field.Item1, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(field => field.Item1, field => field.value ?? "", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the cell shows the value this drawing itself fills the fill-in's property with.
    /// </summary>
    private static bool PrintsThisDrawingsOwn(SW.INote target, ReferenceFillIns.FillIn fillIn, IReadOnlyDictionary<string, string> thisDrawings) =>
        fillIn.Property is { } name && thisDrawings.TryGetValue(name, out var mine) && Shows(target, mine);

    /// <summary>
    /// Any source other than the two named throws, and Clear calls this on every path that reaches
    /// Confirm.
    /// </summary>
    private static string Whose(FillInSource source) => source switch
    {
        FillInSource.ReferenceDrawing => "the reference drawing",
        FillInSource.CompanyTemplate  => "the template",
        _ => throw new ArgumentOutOfRangeException(nameof(source), source,
            "a sheet format comes from a reference or a template")
    };

    /// <summary>
    /// A note with no extent falls back to its anchor point, and it counts as a title-block field
    /// only when its exact name is in the set.
    /// </summary>
    private static ReferenceFillIns.FormatCell CellOf(SW.INote note, int ordinal, IReadOnlySet<string> fields)
    {
        var name = SheetNoteReader.NameOf(note) ?? (UnnamedNote + ordinal);
        return new(name, NoteWording.Of(note),
            SheetNoteReader.NoteExtent(note) ?? PointOf(note),
            fields.Contains(name),
            ComRead.Attempt("INote.GetText", () => note.GetText()).Value);
    }

    /// <summary>
    /// A note without an extent: its anchor point, as a box of no size.
    /// </summary>
    private static double[]? PointOf(SW.INote note)
    {
        // Position is read through the note's annotation; a failed read or a non-array result
        // gives null.
        var anchor = ComRead.Attempt("IAnnotation.GetPosition", () =>
            (note.GetAnnotation() as SW.IAnnotation)?.GetPosition() as double[]).Value;
        // Needs at least x and y, so an anchor of [0.1, 0.2] becomes the zero-size box [0.1, 0.2,
        // 0.1, 0.2].
        return anchor is { Length: >= 2 } ? [anchor[0], anchor[1], anchor[0], anchor[1]] : null;
    }

    /// <summary>The names of the notes in the current sheet's title block.</summary>
    private static IReadOnlySet<string> TitleBlockFieldNames(SW.IDrawingDoc drawing)
    {
        // A sheet with no title block, or a failed read, leaves the set empty, so no cell is
        // flagged as a field.
        var titleBlock = ComRead.Attempt("ISheet.TitleBlock",
            () => (drawing.GetCurrentSheet() as SW.ISheet)?.TitleBlock).Value;
        var cells = titleBlock is null ? [] : ComRead.Attempt("ITitleBlock.GetNotes",
            () => titleBlock.GetNotes() as object[]).Value ?? [];
        // Notes without a name are dropped, and names compare case-sensitively.
        return cells.OfType<SW.INote>().Select(SheetNoteReader.NameOf).OfType<string>()
            .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
    }

    /// <summary>Still wears the reference's own value.</summary>
    private static bool Shows(SW.INote note, string was) =>
        string.Equals(ComRead.Attempt("INote.GetText", () => note.GetText()).Value?.Trim(), was, StringComparison.Ordinal);
}
