using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// States what became of a reference drawing's title-block values once the sheet was finished: which were
/// replaced by the model's own, which were left blank and which cells still print the reference's values.
/// </summary>
public sealed record ReferenceValuesOutcome(
    string Reference,
    IReadOnlyList<string> Replaced,
    IReadOnlyList<string> LeftBlank,
    IReadOnlyList<string> StillPrinted) {

    /// <summary>Fields left blank that carry no caption, named apart from <see cref="LeftBlank"/>.</summary>
    public IReadOnlyList<string> UncaptionedLeftBlank { get; init; } = Array.Empty<string>();

    /// <summary>The outcome written as one line for the record.</summary>
    public string Entry => "annotations:" +
        $" title block → {Reference}'s own values: {Replaced.Count} now this model's{Listed(Replaced)}" +
        $", {LeftBlank.Count + UncaptionedLeftBlank.Count} left blank" +
        Listed(LeftBlank.Concat(UncaptionedLeftBlank).ToList()) +
        (StillPrinted.Count == 0 ? "" : $", {StillPrinted.Count} still printed{Listed(StillPrinted)}");

    private static string Listed(IReadOnlyList<string> fields) =>
        fields.Count == 0 ? "" : " (" + string.Join(", ", fields) + ")";
}

/// <summary>
/// Writes <see cref="ReferenceValuesPlan"/>: the reference drawing's title-block values out of the drawing's
/// own properties, so the title block prints the model it documents rather than the one it was copied off.
/// </summary>
public static class ReferenceValueWriter {
    private const string Replacing = "the reference drawing's own title-block values were replaced";
    private const string Finished = "the sheet was finished";
    private const string UntilTheNextRebuild = "its cells may print the reference's values until the next rebuild";

    public static void Write(IModelDoc2 drawingModelDoc, ReferenceValuesPlan plan, List<string> warnings) {
        ArgumentNullException.ThrowIfNull(drawingModelDoc);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(warnings);

        var properties = ComRead.Attempt("IModelDocExtension.CustomPropertyManager",
            () => ((IModelDocExtension)drawingModelDoc.Extension).get_CustomPropertyManager(""));
        if (properties.Value != null)
            Write(properties.Value, plan, warnings);
        else warnings.Add("title block: the drawing's custom properties could not be read, so "
            + plan.Reference + "'s own values it carries were not replaced");

        // The rebuild comes before relinking so that Shows reads the cells as they print after the
        // new property values, and only cells still showing the old value are relinked.
        DrawingRebuild.After(drawingModelDoc, Replacing, UntilTheNextRebuild, warnings);
        RelinkCellsThatStillPrintThem(drawingModelDoc, plan, warnings);
    }

    /// <summary>Reads the finished sheet back and says, per field, whether the reference's own value was
    /// replaced, left blank or is still printed.</summary>
    public static ReferenceValuesOutcome Outcome(
        IModelDoc2 drawingModelDoc, ReferenceValuesPlan plan, List<string> warnings) {

        ArgumentNullException.ThrowIfNull(drawingModelDoc);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(warnings);

        DrawingRebuild.After(drawingModelDoc, Finished, UntilTheNextRebuild, warnings);

        var cells = CellsOnEverySheet(drawingModelDoc, plan, warnings);
        // Values with no named cells can never print on the sheet, so they are neither reported as
        // still printed nor listed as replaced or blank.
        var reachable = plan.Values.Where(value => value.Cells.Count > 0).ToList();
        // When the sheets could not all be read (cells is null), every value with cells counts as
        // still printed, so nothing is reported replaced without being seen.
        var unreached = reachable.Where(value => cells == null
            || cells.Any(cell => ReferenceEquals(cell.Value, value) && Shows(cell.Note, value.Was))).ToList();
        if (unreached.Count > 0)
            warnings.Add("title block: these cells still print " + plan.Reference + "'s own values: "
                + string.Join(", ", unreached.Select(value => value.Property)));

        // A value is split on whether any of its cells prints something; with no cells found it
        // falls back to the plan's own LeftBlank choice.
        var settled = reachable.Except(unreached).ToLookup(value => {
            var own = cells?.Where(cell => ReferenceEquals(cell.Value, value)).ToList();
            return own is null || own.Count == 0
                ? !value.LeftBlank
                : own.Any(cell => PrintsAValue(cell.Note));
        });

        return new ReferenceValuesOutcome(plan.Reference,
            FieldNames(settled[true]),
            FieldNames(settled[false].Where(value => !ReferenceFillIns.IsUncaptioned(value))),
            FieldNames(unreached)) { UncaptionedLeftBlank = FieldNames(settled[false].Where(ReferenceFillIns.IsUncaptioned)) };
    }

    private static void Write(
        ICustomPropertyManager properties,
        ReferenceValuesPlan plan, List<string> warnings) {

        foreach (var value in plan.Values) {
            // A field meant to be blank is emptied only when the property exists; an absent
            // property is already blank and needs no write. A non-null result is the reference
            // value that remained.
            var left = value.LeftBlank
                ? (FeatureEngine.Context.CustomPropertyRead.Current(properties, value.Property).Present
                    ? DrawingProperty.Empty(properties, value.Property) : null)
                : DrawingProperty.Write(properties, value.Property, value.Value);

            if (left is not null)
                warnings.Add($"title block: '{value.Property}' still holds {plan.Reference}'s value: {left}");
        }
    }

    private static void RelinkCellsThatStillPrintThem(
        IModelDoc2 drawingModelDoc, ReferenceValuesPlan plan, List<string> warnings) {

        var links = new List<PendingLink>();
        foreach (var cell in CellsOnEverySheet(drawingModelDoc, plan, warnings)
                 ?? CellsOn(drawingModelDoc, plan, warnings) ?? Array.Empty<Cell>()) {
            // Cells that already print something other than the reference's value are left
            // untouched, so their own wording is kept.
            if (!Shows(cell.Note, cell.Value.Was)) continue;
            var note = cell.Note;
            NoteWording.Put(note, PropertyLinkParser.DrawingLink(cell.Value.Property));
            // The check is deferred to RelinkedCells.Confirm, which judges each relinked note by
            // whether it no longer shows the old value.
            links.Add(PendingLink.Checked(note, cell.Value.Property, relinked => !Shows(relinked, cell.Value.Was)));
        }

        RelinkedCells.Confirm(drawingModelDoc, links, Replacing, warnings);
    }

    /// <summary>
    /// Every title-block cell on every sheet, by value — or null when a sheet could not be read.
    /// A sheet left behind still shows whatever was filled in when it was saved.
    /// </summary>
    private static IReadOnlyList<Cell> CellsOnEverySheet(
        IModelDoc2 drawingModelDoc, ReferenceValuesPlan plan, List<string> warnings) {

        // Anything that is not a drawing yields null, which Outcome treats the same as an
        // unreadable sheet.
        if (drawingModelDoc is not IDrawingDoc drawing) return null;

        var cells = new List<Cell>();
        var unread = false;
        var every = EverySheetInFront.Each(drawing, _ => {
            var sheetCells = CellsOn(drawingModelDoc, plan, warnings);
            if (sheetCells is not null) cells.AddRange(sheetCells);
            else unread = true;
        });

        foreach (var stuck in every.Unreached)
            warnings.Add($"title block: sheet '{stuck.Sheet}' could not be brought to the front ({stuck.Why}), so its cells "
                + $"may still print {plan.Reference}'s own values");
        var restore = every.NotBackInFront;
        // Failing to restore the original front sheet is only warned about; the cells already read
        // are still used.
        if (restore is not null) warnings.Add($"title block: sheet '{restore.Sheet}' could not be brought back to the front ({restore.Why})");

        // One unreadable or unreachable sheet makes the whole result null rather than a partial
        // list, since a missing sheet could still show the reference's values.
        return unread || every.Unreached.Count > 0 ? null : cells;
    }

    /// <summary>
    /// Every title-block cell on the current sheet whose note is named by one of the plan's values.
    /// </summary>
    private static IReadOnlyList<Cell> CellsOn(
        IModelDoc2 drawingModelDoc, ReferenceValuesPlan plan, List<string> warnings) {

        try {
            var notes = SheetNoteReader.SheetNotes(drawingModelDoc)
                .Select(note => (Name: SheetNoteReader.NameOf(note), note))
                .Where(named => named.Name != null).ToList();
            return plan.Values.SelectMany(value => notes
                .Where(named => value.Cells.Contains(named.Name, StringComparer.Ordinal))
                .Select(named => new Cell(value, named.note))).ToList();
        } catch (Exception ex) when (!ComConnectionLost.Describes(ex)) {
            warnings.Add($"title block: the copied sheet format's notes could not be read ({ex.GetType().Name}: {ex.Message}), " +
                $"so its cells may still print {plan.Reference}'s own values");
            return null;
        }
    }

    private static bool PrintsAValue(INote note) {
        var text = ComRead.Attempt("INote.GetText", () => note.GetText()).Value;
        var cells = PropertyLinkParser.LinkedCells(NoteWording.Of(note), text);
        // A note with property links prints a value when any linked cell is not blank; a note
        // without links is judged by its plain text.
        return cells.Count != 0 ? cells.Any(cell => !cell.IsBlank) : Supplied.Text(text) != null;
    }

    private static bool Shows(INote note, string value) =>
        PropertyLinkParser.ShowsValue(NoteWording.Of(note),
            ComRead.Attempt("INote.GetText", () => note.GetText()).Value, value);

    private static IReadOnlyList<string> FieldNames(IEnumerable<ReferenceValue> values) =>
        values.Select(ReferenceFillIns.ShownAs).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>One title-block cell on one sheet that prints one of the plan's values.</summary>
    private sealed record Cell(ReferenceValue Value, INote Note);
}
