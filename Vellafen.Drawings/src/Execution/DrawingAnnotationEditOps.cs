/*
 * Carries out single edits on an open SolidWorks drawing and reports each one as a
 * DrawingEditResult. Each edit first checks its request and refuses when a needed input is
 * missing. It then looks up its target through DrawingDocumentProbe and fails when the drawing
 * lacks it. It acts through ComRead.Attempt wrappers, whose results are tested with IsMeasured or
 * ValueOr rather than taken at face value, and it reads state back to judge the outcome. Moves
 * hand the write to AnnotationPositionWriter, deletes go through DrawingViewAnnotations.Remove
 * with a check that the item is gone, imports and lane-spacing share Arranged, and the title-block
 * and revision edits share WriteField and the revision-table helpers.
 */
using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The legacy edits of what stands on a drawing already open: its notes and dimensions (move,
/// rewrite, delete, import, lane-space), its title-block fields and its revision table. Each edit
/// finds its target the way the snapshot names it, acts once, and reads back what it acted on.
/// </summary>
public static class DrawingAnnotationEditOps
{
    /// <summary>The <c>InsertModelAnnotations3</c> type bit that brings the dimensions marked for drawing.</summary>
    private const int MarkedDimensions = 32768;

    /// <summary>Dimensions another view already shows are not imported again.</summary>
    private const bool EliminateDuplicates = true;

    /// <summary>The sheet property manager's configuration name: the drawing document itself.</summary>
    private const string DocumentProperties = "";

    /// <summary>The date a revision row carries when the conventions name no pattern.</summary>
    private const string IsoDate = "yyyy-MM-dd";

    /// <summary>
    /// The property name the revision edit writes through WriteField, which then looks for a note
    /// on the sheet linked to this name.
    /// </summary>
    private const string RevisionProperty = "Revision";

    // ---- notes ---------------------------------------------------------------

    public static DrawingEditResult MoveNote(IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request,
        double sheetW, double sheetH)
    {
        // A null position, or one with fewer than two numbers, is refused before the note is
        // looked up, so nothing on the drawing is touched. Throughout this class, missing input
        // gives a Refuse and a target the drawing lacks gives a Fail.
        if (request.Position is not { Length: >= 2 } position)
            return DrawingEditResult.Refuse($"{request.Tool}: no position was given to move the note to");
        // FindNote resolves the note by id, text prefix or position; when nothing matches, the
        // label and error still come back for the message.
        var (note, label, error) = FindNote(drawing, request);
        if (note is null)
            return DrawingEditResult.Fail($"{request.Tool}: {error}");

        // Turns the requested position into sheet coordinates, using the sheet's width and height,
        // before the writer sees it.
        var (x, y) = SheetGeometry.ToSheetMetres(position, sheetW, sheetH);
        // The annotation read is passed on even when it failed; AnnotationPositionWriter decides
        // what a missing annotation means.
        var move = AnnotationPositionWriter.To(ComRead.Attempt("INote.GetAnnotation", () => note.GetAnnotation() as IAnnotation).Value, x, y);
        // Verdict turns the writer's outcome into the result, carrying the hint text and the
        // note's state as read back after the move.
        return AnnotationPositionWriter.Verdict(move, $"note '{label}'",
            "A note attached to a view or held by the sheet format may be kept where it is.",
            note: DrawingDocumentProbe.ReadNoteState(note, null, sheetW, sheetH));
    }

    public static DrawingEditResult EditNoteText(IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request,
        double sheetW, double sheetH)
    {
        // Only a null text is refused; an empty string passes and is written as the note's new
        // text.
        if (request.NewText is not { } text)
            return DrawingEditResult.Refuse($"{request.Tool}: no newText was given");
        var (note, label, error) = FindNote(drawing, request);
        if (note is null)
            return DrawingEditResult.Fail($"{request.Tool}: {error}");

        // SetText's own answer is not relied on: it appears only in the failure message, and the
        // read-back below decides the outcome.
        var written = ComRead.Attempt("INote.SetText", () => note.SetText(text));
        // A null text from GetText reads as empty, so the ordinal comparison below never sees
        // null.
        var now = ComRead.Attempt("INote.GetText", () => note.GetText() ?? "");
        // An unreadable read-back gives Incomplete rather than Fail, because the write may still
        // have taken.
        if (!now.IsMeasured)
            return DrawingEditResult.Incomplete($"note '{label}' was written but its text could not be read back ({now.Describe()})");
        // The comparison is ordinal, so differences in case or spacing count: writing 'Rev A' and
        // reading back 'REV A' fails.
        if (!string.Equals(now.Value, text, StringComparison.Ordinal))
            return DrawingEditResult.Fail(
                $"note '{label}' still reads '{DrawingText.Truncate(now.Value, 120)}' after SetText answered {written.Describe()}");
        return new DrawingEditResult
        {
            Success = true,
            Message = $"note '{label}' now reads '{DrawingText.Truncate(text, 120)}'",
            Note = DrawingDocumentProbe.ReadNoteState(note, null, sheetW, sheetH),
        };
    }

    public static DrawingEditResult DeleteNote(IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request,
        double sheetW, double sheetH)
    {
        var (note, label, error) = FindNote(drawing, request);
        if (note is null)
            return DrawingEditResult.Fail($"{request.Tool}: {error}");

        // A note without an annotation cannot be removed, so the edit fails here instead of
        // calling Remove with null.
        var annotation = ComRead.Attempt("INote.GetAnnotation", () => note.GetAnnotation() as IAnnotation).Value;
        if (annotation is null)
            return DrawingEditResult.Fail($"{request.Tool}: note '{label}' exposes no annotation to delete");
        // Remove receives the annotation's name and a check that reports whether a note with a
        // given name is still enumerated. Its answer is null when the note was deleted and a
        // reason otherwise.
        string? why = DrawingViewAnnotations.Remove(doc, annotation,
            ComRead.Attempt("IAnnotation.GetName", () => annotation.GetName()),
            named => ComRead.Attempt("IView.GetNotes", () => DrawingDocumentProbe.EnumerateNotes(drawing).Any(listed => listed.Name == named)));
        return why is null
            ? DrawingEditResult.Ok($"deleted note '{label}'")
            : DrawingEditResult.Fail($"{request.Tool}: note '{label}' was not deleted: {why}");
    }

    // ---- dimensions ------------------------------------------------------------

    public static DrawingEditResult MoveDimension(IDrawingDoc drawing, DrawingEditRequest request, double sheetW, double sheetH)
    {
        // As with notes, a missing position or one with a single number is refused before any
        // lookup.
        if (request.Position is not { Length: >= 2 } position)
            return DrawingEditResult.Refuse($"{request.Tool}: no position was given to move the dimension to");
        // Both the lookup and its Dimension must be non-null. On a miss, DimensionError repeats
        // the lookup to word why it missed.
        if (FindDimension(drawing, request) is not { Dimension: { } display } lookup)
            return DrawingEditResult.Fail($"{request.Tool}: {DimensionError(drawing, request)}");

        var (x, y) = SheetGeometry.ToSheetMetres(position, sheetW, sheetH);
        var move = AnnotationPositionWriter.To(ComRead.Attempt("IDisplayDimension.GetAnnotation", () => display.GetAnnotation() as IAnnotation).Value, x, y);
        // The label uses the requested DimensionId, and the state is read back against the owner
        // view the lookup resolved.
        return AnnotationPositionWriter.Verdict(move, $"dimension '{request.DimensionId}'",
            "SolidWorks may keep a dimension's text where its witness lines hold it.",
            dimension: DrawingDocumentProbe.ReadDimensionState(display, lookup.OwnerView, sheetW, sheetH));
    }

    public static DrawingEditResult DeleteDimension(IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request)
    {
        if (FindDimension(drawing, request) is not { Dimension: { } display })
            return DrawingEditResult.Fail($"{request.Tool}: {DimensionError(drawing, request)}");

        var annotation = ComRead.Attempt("IDisplayDimension.GetAnnotation", () => display.GetAnnotation() as IAnnotation).Value;
        if (annotation is null)
            return DrawingEditResult.Fail($"{request.Tool}: dimension '{request.DimensionId}' exposes no annotation to delete");
        // The check handed to Remove repeats the dimension lookup by name, so a dimension that is
        // still found counts as not deleted.
        string? why = DrawingViewAnnotations.Remove(doc, annotation,
            ComRead.Attempt("IAnnotation.GetName", () => annotation.GetName()),
            named => ComRead.Attempt("IView.GetDisplayDimensions", () => DrawingDocumentProbe.FindDimension(drawing, named).Dimension is not null));
        // Only the drawing's display dimension is removed, and the message says so because the
        // model's dimension stays.
        return why is null
            ? DrawingEditResult.Ok($"deleted dimension '{request.DimensionId}'; the model dimension is untouched")
            : DrawingEditResult.Fail($"{request.Tool}: dimension '{request.DimensionId}' was not deleted: {why}");
    }

    /// <summary>
    /// Lane-spaces one view's dimension texts: each text that prints over the view's outline goes
    /// to the nearest free lane outside it, the others stay where they are.
    /// </summary>
    public static DrawingEditResult ArrangeAnnotations(IDrawingDoc drawing, DrawingEditRequest request,
        double sheetW, double sheetH, IReadOnlyList<KeepOutZone>? keepOuts)
    {
        // A blank or whitespace-only view name is refused before any view lookup.
        if (string.IsNullOrWhiteSpace(request.ViewName))
            return DrawingEditResult.Refuse($"{request.Tool}: no viewName was given");
        if (DrawingDocumentProbe.FindView(drawing, request.ViewName!) is not { } view)
            return DrawingEditResult.Fail($"{request.Tool}: no view named '{request.ViewName}' on this sheet");
        // Starts Arranged with an empty warning list, which it fills and returns.
        return Arranged(drawing, view, request.ViewName!, sheetW, sheetH, keepOuts, []);
    }

    /// <summary>
    /// Imports the model's dimensions marked for drawing into one view, leaving out those another
    /// view already shows, then lane-spaces the view. No dimension to import is an answer, not a fault.
    /// </summary>
    public static DrawingEditResult AddDimensions(IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request,
        double sheetW, double sheetH, IReadOnlyList<KeepOutZone>? keepOuts)
    {
        if (string.IsNullOrWhiteSpace(request.ViewName))
            return DrawingEditResult.Refuse($"{request.Tool}: no viewName was given");
        string viewName = request.ViewName!;
        if (DrawingDocumentProbe.FindView(drawing, viewName) is not { } view)
            return DrawingEditResult.Fail($"{request.Tool}: no view named '{viewName}' on this sheet");

        // The view's dimension count before the import; the number imported is measured as the
        // change in this count, not taken from the call's return.
        int before = ViewDimensions.Of(view).Count;
        // The selection is cleared so that SelectByID2, called below without appending, leaves
        // exactly this view selected for the import.
        doc.ClearSelection2(true);
        var selected = ComRead.Attempt("IModelDocExtension.SelectByID2",
            () => doc.Extension.SelectByID2(viewName, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0));
        // ValueOr(false) treats a failed call and a false answer alike as a selection failure.
        if (!selected.ValueOr(false))
            return DrawingEditResult.Fail($"{request.Tool}: view '{viewName}' could not be selected ({selected.WhyFalse()})");

        // The third argument keeps the import to the selected view. A null array becomes empty,
        // and the code checks only whether the call could be measured, never the array's contents.
        var returned = ComRead.Attempt("IDrawingDoc.InsertModelAnnotations3",
            () => drawing.InsertModelAnnotations3(0, MarkedDimensions, false, EliminateDuplicates, false, false) as object[] ?? []);
        // The selection is cleared again before any early return, so no view stays selected after
        // the import.
        doc.ClearSelection2(true);
        if (!returned.IsMeasured)
            return DrawingEditResult.Fail($"{request.Tool}: the import into '{viewName}' failed ({returned.Describe()})");

        // Example: 4 dimensions before and 7 after gives 3 added; 4 before and 4 after gives 0,
        // which is a successful answer with Changed false and no lane-spacing.
        int added = ViewDimensions.Of(view).Count - before;
        if (added <= 0)
            return new DrawingEditResult
            {
                Success = true,
                Changed = false,
                Message = $"imported no dimension into '{viewName}': the model marks none for drawing in this orientation that another view does not already show",
            };

        // Lane-spacing runs over every dimension text of the view, not only the imported ones, and
        // its message and warnings are carried into this result.
        var arranged = Arranged(drawing, view, viewName, sheetW, sheetH, keepOuts, []);
        return new DrawingEditResult
        {
            Success = true,
            Message = $"imported {Counted.Of(added, "dimension")} into '{viewName}'; {arranged.Message}",
            Warnings = arranged.Warnings,
        };
    }

    // ---- title block and revision ------------------------------------------------

    /// <summary>
    /// Writes one named title-block field as a drawing-document property, and says whether the
    /// sheet format shows it: a template with no note linked to the field stores it and shows nothing.
    /// </summary>
    public static DrawingEditResult UpdateTitleBlockField(IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request)
    {
        // The field name has to pass Supplied.Text; otherwise the edit is refused before anything
        // is written.
        if (Supplied.Text(request.FieldName) is not { } field)
            return DrawingEditResult.Refuse($"{request.Tool}: no fieldName was given");
        // A null value is refused, but an empty one is written as given.
        if (request.NewText is not { } value)
            return DrawingEditResult.Refuse($"{request.Tool}: no newText was given for '{field}'");
        return WriteField(doc, drawing, request.Tool, field, value);
    }

    /// <summary>
    /// Records one revision: a row of the sheet's revision table (revision, description, date and,
    /// where the table has the column, who approved it) and the title block's revision field.
    /// </summary>
    public static DrawingEditResult UpdateDrawingRevision(ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing,
        DrawingEditRequest request, EditConventions conventions)
    {
        // The revision is trimmed before use, so surrounding spaces never reach the table or the
        // title block.
        if (Supplied.Text(request.Revision)?.Trim() is not { } revision)
            return DrawingEditResult.Refuse($"{request.Tool}: no revision was given");
        if (CurrentSheet(drawing) is not { } sheet)
            return DrawingEditResult.Fail($"{request.Tool}: the active sheet could not be read");
        // Unlike RevisionTableOnTheSheet, this edit never inserts a table; a sheet without one is
        // refused.
        if (ComRead.Attempt("ISheet.RevisionTable", () => sheet.RevisionTable).Value is not { } revisions)
            return DrawingEditResult.Refuse($"{request.Tool}: the sheet carries no revision table; add_revision_table gives it one");

        var id = ComRead.Attempt("IRevisionTableAnnotation.AddRevision", () => revisions.AddRevision(revision));
        // A failed AddRevision or a negative id skips the row lookup. Either way, a row below zero
        // means no row was added.
        int row = id.ValueOr(-1) < 0
            ? -1
            : ComRead.Attempt("IRevisionTableAnnotation.GetRowNumberForId", () => revisions.GetRowNumberForId(id.Value)).ValueOr(-1);
        if (row < 0)
            return DrawingEditResult.Fail($"{request.Tool}: SolidWorks added no row for revision {revision} ({id.Describe()})");

        List<string> warnings = [];
        // An explicit revision date wins. Otherwise today is formatted with the conventions'
        // pattern, or yyyy-MM-dd, always in the invariant culture, so digits and month names do
        // not follow the machine's locale.
        string date = Supplied.Text(request.RevisionDate)
            ?? DateTime.Today.ToString(Supplied.Text(conventions.DatePattern) ?? IsoDate, CultureInfo.InvariantCulture);
        if (revisions as ITableAnnotation is { } table)
        {
            var rows = TableRowsOf(table);
            // The date is always requested, while the description and approver join, trimmed, only
            // when they were supplied.
            Dictionary<RevisionColumnRole, string> texts = new() { [RevisionColumnRole.Date] = date };
            if (Supplied.Text(request.RevisionDescription) is { } description) texts[RevisionColumnRole.Description] = description.Trim();
            if (Supplied.Text(request.RevisionApprovedBy) is { } approver) texts[RevisionColumnRole.ApprovedBy] = approver.Trim();
            // CellsFor matches each wanted role to a column, using the column types and titles
            // read just above.
            var cells = RevisionColumnClassifier.CellsFor(rows.Types, rows.Titles, texts);
            foreach (var cell in cells)
            {
                // Each cell is written and then read back. A read-back that differs is only a
                // warning, and an unreadable one adds nothing.
                TableCellText.Write(table, row, cell.Column, cell.Text);
                if (TableCellText.Written(table, row, cell.Column).Value is { } kept && !string.Equals(kept, cell.Text, StringComparison.Ordinal))
                    warnings.Add($"{request.Tool}: the {cell.Role} cell of revision {revision} kept '{kept}' rather than '{cell.Text}'");
            }

            // Every wanted role with no matching column gets its own warning; because the date is
            // always wanted, a table without a date column always warns.
            foreach (var (role, _) in texts.Where(text => cells.All(cell => cell.Role != text.Key)))
                warnings.Add($"{request.Tool}: the revision table has no {role} column, so that part of revision {revision} is not shown");
        }
        else
        {
            // Without the table interface no cell can be written, but the row that AddRevision
            // made stays.
            warnings.Add($"{request.Tool}: the revision table is not readable as a table, so only its revision was written");
        }

        // The title block is written after the table row, so if it fails, the row already exists
        // and the result is Incomplete rather than Fail.
        var field = WriteField(doc, drawing, request.Tool, RevisionProperty, revision);
        warnings.AddRange(field.Warnings);
        if (!field.Success)
            return DrawingEditResult.Incomplete($"added revision {revision} to the revision table, but the title block's revision was not written: {field.Message}");
        return new DrawingEditResult
        {
            Success = true,
            Message = $"recorded revision {revision} dated {date}: a revision-table row and {field.Message}",
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Gives the sheet the revision table its configured template carries, with no revision rows,
    /// at the sheet format's revision anchor or, where the format defines none, at the revision corner.
    /// </summary>
    public static DrawingEditResult AddRevisionTable(ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing,
        DrawingEditRequest request, double sheetW, double sheetH)
    {
        if (CurrentSheet(drawing) is not { } sheet)
            return DrawingEditResult.Fail($"{request.Tool}: the active sheet could not be read");
        // A sheet that already has a revision table is refused, so this edit never adds a second
        // one.
        if (ComRead.Attempt("ISheet.RevisionTable", () => sheet.RevisionTable).Value is not null)
            return DrawingEditResult.Refuse($"{request.Tool}: the sheet already carries a revision table; use update_drawing_revision to record a revision");
        var (table, fault) = InsertRevisionTable(swApp, sheet, sheetW, sheetH);
        return table is null
            ? DrawingEditResult.Fail($"{request.Tool}: {fault}")
            : DrawingEditResult.Ok("gave the sheet its revision table, with no revision rows");
    }

    /// <summary>
    /// The revision table the active sheet carries, inserting the template's own where it carries
    /// none: the table, whether it was inserted now, and why there is none.
    /// </summary>
    public static (IRevisionTableAnnotation? Revisions, bool Inserted, string? Fault) RevisionTableOnTheSheet(
        ISldWorks sw, IDrawingDoc drawing, string element)
    {
        if (CurrentSheet(drawing) is not { } sheet)
            return (null, false, $"{element}: the active sheet could not be read");
        // An existing table is returned as it stands, with Inserted false.
        if (ComRead.Attempt("ISheet.RevisionTable", () => sheet.RevisionTable).Value is { } standing)
            return (standing, false, null);
        // The sheet size is read from the drawing here, since this caller is given none; a missing
        // size means the table has no corner to go to.
        var size = DrawingDocumentProbe.ReadSheetSize(drawing);
        if (size is not { } paper)
            return (null, false, $"{element}: the sheet's size could not be read, so the table has no corner to go to");
        var (table, fault) = InsertRevisionTable(sw, sheet, paper.Width, paper.Height);
        return table is null ? (null, false, $"{element}: {fault}") : (table, true, null);
    }

    // ---- shared ------------------------------------------------------------------

    private static (INote? Note, string Label, string? Error) FindNote(IDrawingDoc drawing, DrawingEditRequest request)
    {
        // Notes are enumerated once, and the candidates are built from that same list in order, so
        // the resolver's index points back into it.
        var notes = DrawingDocumentProbe.EnumerateNotes(drawing);
        var match = NoteMatchResolver.Resolve(
            [.. notes.Select(note => new NoteMatchResolver.Candidate(note.Name, note.Owner, note.Text, note.Pos!))],
            request.NoteId, request.NoteTextPrefix, request.Position);
        return match.Matched ? (notes[match.Index].Note, match.Label, null) : (null, match.Label, match.Error);
    }

    /// <summary>
    /// A blank DimensionId gives null without touching the drawing.
    /// </summary>
    private static DrawingDocumentProbe.DimensionLookup? FindDimension(IDrawingDoc drawing, DrawingEditRequest request) =>
        string.IsNullOrWhiteSpace(request.DimensionId)
            ? null
            : DrawingDocumentProbe.ResolveDimension(drawing, request.DimensionId!, request.DimensionFullName, request.DimensionOwnerView);

    /// <summary>
    /// Repeats the lookup to take its own error; when there is no lookup at all, a generic
    /// not-found message is used.
    /// </summary>
    private static string DimensionError(IDrawingDoc drawing, DrawingEditRequest request) =>
        string.IsNullOrWhiteSpace(request.DimensionId)
            ? "no dimensionId was given"
            : FindDimension(drawing, request)?.Error ?? $"no dimension with id '{request.DimensionId}'";

    private static DrawingEditResult Arranged(IDrawingDoc drawing, IView view, string viewName, double sheetW, double sheetH,
        IReadOnlyList<KeepOutZone>? keepOuts, List<string> warnings)
    {
        // Without an outline, no text can be judged as printing over the view, so the arrangement
        // fails.
        if (DrawingViewAnnotations.Outline(view) is not { } outline)
            return DrawingEditResult.Fail($"'{viewName}' has no outline to lane its dimensions around");

        var texts = DrawingDocumentProbe.DimensionTexts(view);
        // Each item's id is its index in the texts list, written as invariant text; that is how a
        // solver move finds its text again below.
        var items = texts.Select((text, index) => new AnnotationLaneSolver.Item
        {
            Id = index.ToString(CultureInfo.InvariantCulture),
            Position = text.Position,
            TextBox = text.Box,
            NeedsRelocation = AnnotationLaneSolver.PrintsOverTheView(text.Box, outline),
        }).ToList();
        // When no text prints over the view, the solver is not run and the result reports no
        // change.
        if (!items.Any(item => item.NeedsRelocation))
            return new DrawingEditResult { Success = true, Changed = false, Message = $"'{viewName}' is clean: no dimension text prints over the view", Warnings = warnings };

        // Keep-out zones are converted through DrawingEditKeepOutGuard against this drawing and
        // sheet size before solving.
        var solution = AnnotationLaneSolver.Solve(outline, items, sheetW, sheetH,
            keepOuts: DrawingEditKeepOutGuard.ZonesMetres(keepOuts, drawing, sheetW, sheetH));
        int moved = 0;
        foreach (var move in solution.Moves)
        {
            var text = texts[int.Parse(move.Id, CultureInfo.InvariantCulture)];
            var landed = AnnotationPositionWriter.To(text.Annotation, move.NewPosition[0], move.NewPosition[1]);
            // Only a landed move counts. AlreadyThere is silent, and any other outcome becomes a
            // warning carrying the writer's detail.
            if (landed.Outcome == AnnotationPositionWriter.Result.Landed) moved++;
            else if (landed.Outcome != AnnotationPositionWriter.Result.AlreadyThere) warnings.Add($"a dimension of '{viewName}' was not moved: {landed.Detail}");
        }

        // Texts still over the view, or overlaps the solver left, become warnings; the arrangement
        // still succeeds.
        if (!solution.Clean)
            warnings.Add($"'{viewName}' still has {solution.ResidualTextsOverTheView} text(s) over the view and {solution.ResidualOverlaps} overlap(s) after lane spacing");
        // Changed is true only when at least one text landed, so a run in which every move failed
        // reports success without change.
        return new DrawingEditResult
        {
            Success = true,
            Changed = moved > 0,
            Message = $"lane-spaced '{viewName}': moved {Counted.Of(moved, "dimension text")} out of the view",
            Warnings = warnings,
        };
    }

    private static DrawingEditResult WriteField(IModelDoc2 doc, IDrawingDoc drawing, string tool, string field, string value)
    {
        // The property manager is opened for the drawing document itself, not for a configuration.
        var properties = ComRead.Attempt("IModelDocExtension.CustomPropertyManager",
            () => (ICustomPropertyManager)doc.Extension.get_CustomPropertyManager(DocumentProperties)).Value;
        if (properties is null)
            return DrawingEditResult.Fail($"{tool}: the drawing's custom properties could not be opened");
        // DrawingProperty.Write gives null on success and a reason otherwise.
        if (DrawingProperty.Write(properties, field, value) is { } refused)
            return DrawingEditResult.Fail($"{tool}: '{field}' was not written: {refused}");

        // The field shows on the sheet only where a note of the sheet links to it.
        bool shown = DrawingDocumentProbe.EnumerateNotes(drawing).Any(note =>
            ComRead.Attempt("INote.PropertyLinkedText", () => note.Note.PropertyLinkedText ?? "").Value is { } linked
            && PropertyLinkParser.ExtractLinks(linked).Any(link => PropertyLinkParser.Names(link.PropertyName, field)));
        // A field that no note links to is still a success; the warning only says that the sheet
        // shows nothing of it.
        var result = new DrawingEditResult { Success = true, Message = $"'{field}' set to '{value}'" };
        if (!shown)
            result.Warnings.Add($"{tool}: no note of this sheet links to '{field}', so the value is stored but the sheet format shows nothing of it");
        return result;
    }

    /// <summary>
    /// A failed read gives null, which each caller turns into its own sheet-could-not-be-read
    /// message.
    /// </summary>
    private static ISheet? CurrentSheet(IDrawingDoc drawing) =>
        ComRead.Attempt("IDrawingDoc.GetCurrentSheet", () => drawing.GetCurrentSheet() as ISheet).Value;

    private static (IRevisionTableAnnotation? Table, string? Fault) InsertRevisionTable(ISldWorks swApp, ISheet sheet, double sheetW, double sheetH)
    {
        // Inserting without a template ends SOLIDWORKS rather than failing, so one is found first.
        if (TableTemplateLocator.ResolveFor(swApp, TableTemplateLocator.Revision) is not { Length: > 0 } template)
            return (null, $"no revision-table template ({TableTemplateLocator.Revision.Extension}) is in the folders Options → File Locations names");
        // The revision corner comes from SheetLayoutPolicy and is converted to sheet coordinates,
        // like every other position here.
        var (x, y) = SheetGeometry.ToSheetMetres(SheetLayoutPolicy.RevisionCornerOf(sheetW, sheetH), sheetW, sheetH);
        // ParseTableAnchor given null yields its default anchor type.
        int anchor = (int)SheetLayoutPolicy.ParseTableAnchor(null);
        // The first call passes true as its first argument and the second passes false. The second
        // runs only when the first yields null, and places the table at the revision corner
        // instead.
        var table = ComRead.Attempt("ISheet.InsertRevisionTable2", () => sheet.InsertRevisionTable2(true, x, y, anchor, template, 1, true)).Value
            ?? ComRead.Attempt("ISheet.InsertRevisionTable2", () => sheet.InsertRevisionTable2(false, x, y, anchor, template, 1, true)).Value;
        // Any returned object that is not a revision table annotation counts as no table.
        return table is IRevisionTableAnnotation revisions
            ? (revisions, null)
            : (null, "InsertRevisionTable2 inserted no table");
    }

    private static (IReadOnlyList<string> Types, IReadOnlyList<string> Titles) TableRowsOf(ITableAnnotation table)
    {
        // A failed column count reads as zero, which gives empty title and type lists; every
        // wanted role then lacks a column and is warned about.
        int columns = ComRead.Attempt("ITableAnnotation.ColumnCount", () => table.ColumnCount).ValueOr(0);
        // Null or unreadable titles become empty strings, so there is still one entry per column
        // index.
        var titles = Enumerable.Range(0, columns)
            .Select(column => ComRead.Attempt("ITableAnnotation.GetColumnTitle", () => table.GetColumnTitle(column) ?? "").ValueOr(""))
            .ToList();
        // Column types are turned into their enum names through SwEnumNames; a failed read gives
        // an empty string.
        var types = Enumerable.Range(0, columns)
            .Select(column => ComRead.Attempt("ITableAnnotation.GetColumnType", () => SwEnumNames.Of<swTableColumnTypes_e>(table.GetColumnType(column))).ValueOr(""))
            .ToList();
        // Types come first and titles second, the order in which CellsFor takes them.
        return (types, titles);
    }
}
