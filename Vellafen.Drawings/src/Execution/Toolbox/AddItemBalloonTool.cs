using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Diagnostics;
using System.Linq;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>Balloon one item on a view, numbered by the sheet's own bill of
/// materials. The number CANNOT be chosen: a balloon's number IS its
/// entity's ItemNumber in the BOM. So this tool takes no number and reports
/// the one the table gave.
///
/// A balloon that points to nothing in the table would be worse than none,
/// so a sheet WITHOUT a BOM is refused here, before anything is selected.
///
/// A balloon that ends up reading as a plain note is not accepted: it would
/// look like success while off the table, so it is reported unverified.
///
/// The style is circular and any instance will do, as in SOLIDWORKS. The
/// displayed edge is selected, then InsertBOMBalloon2 is called, and the
/// created note is read back by the name its annotation reports.</summary>
internal sealed class AddItemBalloonTool : IDrawingTool
{
    /// <summary>
    /// Spec: the timeout is twenty seconds, and undo deletes the created annotation.
    /// </summary>
    public ToolSpec Spec { get; } = new(
        "add_item_balloon",
        Description: "Balloon ONE item on a view, numbered from the bill of materials the sheet already carries. On an assembly view name the component or send an entityId from list_entities for the exact edge; on a weldment view the balloon takes the cut-list item number of the body that edge belongs to. Refuses when the sheet carries no BOM, because the number would refer to nothing.",
        Category: ToolCategory.Annotation, Kind: EditToolKind.Annotation,
        Hops: ToolHops.QaUser | ToolHops.Edit,
        Contracts.DrawingEditToolArguments.For("add_item_balloon"),
        Contracts.DrawingToolSchemas.For("add_item_balloon"),
        Contracts.DrawingOpContracts.For("add_item_balloon"),
        new[] { "ItemBalloonOnCutListBody" },
        20000, Undo: ToolUndo.DeleteCreated);

    private const string Tool = "add_item_balloon";
    /// <summary>
    /// Style and AnyInstanceWillDo state the tool's fixed choices. The insert call below passes the
    /// circular style literally rather than through Style.
    /// </summary>
    private const swBalloonStyle_e Style = swBalloonStyle_e.swBS_Circular;
    private const bool AnyInstanceWillDo = true;
    private static readonly string[] Nothing = System.Array.Empty<string>();

    private static readonly string[] Members =
    {
        "IView.GetVisibleEntities2", "IEntity.Select4",
        "IModelDocExtension.InsertBOMBalloon2",
    };

    /// <summary>
    /// Checked in order: the attachment is resolved first, then the sheet must have a BOM, then a
    /// named component must have a row. The first refusal found wins.
    /// </summary>
    public string? Precondition(ToolContext context, DrawingEditRequest request) =>
        EntityAttachment.Resolve(context.Drawing, Tool, request, AnyInstanceWillDo,
                ViewShowing.TheComponent(context, Tool, request, AnyInstanceWillDo)).Refusal ?? NoBom(context) ??
        NoRowOfItsOwn(context, request);

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var clock = Stopwatch.StartNew();
        // The BOM check is repeated here, so Execute also refuses when called without
        // Precondition.
        if (NoBom(context) is { } noBom) return ToolReceipt.Refused(noBom, clock.ElapsedMilliseconds);

        // The view actually used may differ from the one asked for; MovedFrom below turns that
        // into a warning.
        string view = ViewShowing.TheComponent(context, Tool, request, AnyInstanceWillDo);
        using AttachedEdge selected = EntityAttachment.Select(context, Tool, request, Members, clock,
            AnyInstanceWillDo, view);
        // A Stop receipt means the edge could not be selected. The using statement disposes the
        // selection whichever way the method exits.
        if (selected.Stop is { } stop) return stop;
        VisibleEntity edge = selected.Edge;
        var warnings = selected.Warnings;

        // The style is part of the call: the options object carries it.
        ComRead<INote> inserted = ComRead.Attempt("IModelDocExtension.InsertBOMBalloon2", () =>
            context.Doc.Extension.InsertBOMBalloon2(
                BomInserter.ItemBalloonOptions(context.Doc.Extension, swBalloonStyle_e.swBS_Circular)));
        var balloon = inserted.Value;
        if (balloon is null)
            return ToolReceipt.Failed($"{Tool}: InsertBOMBalloon2 returned no balloon for the selected edge {edge.Id} ({inserted.Describe()})",
                clock.ElapsedMilliseconds, Members);

        // The balloon's text is its item number as the BOM assigned it; an unreadable number is
        // simply left out of the message.
        ComRead<string> number = ComRead.Attempt("INote.GetText", () => Supplied.Text(balloon.GetText()));
        ComRead<IAnnotation> asAnnotation = ComRead.Attempt("INote.GetAnnotation", () => balloon.GetAnnotation() as IAnnotation);
        string item = number.Value is null ? "" : " numbered " + number.Value;
        string message = $"ballooned {EntityAttachment.Describe(edge)} in '{view}'{item}";
        string? moved = ViewShowing.MovedFrom(request.ViewName, view, Tool, request.Component);
        if (moved is not null) warnings.Add(moved + " — a balloon numbers a bill-of-materials row wherever it points");

        // The name comes from the annotation. Without the annotation or the name the balloon
        // cannot be addressed later, so the receipt is Incomplete.
        if (asAnnotation.Value is not { } ann)
            return new ToolReceipt(ToolStatus.Incomplete,
                message + " — its annotation could not be read (" + asAnnotation.Describe() + "), so nothing can address it later",
                Nothing, new[] { "sheet:active" }, null, warnings, new[] { asAnnotation.Describe() }, Members,
                clock.ElapsedMilliseconds);
        ComRead<string> name = ComRead.Attempt("IAnnotation.GetName", () => Supplied.Text(ann.GetName()));
        // The note layout is built before the name check so that the Incomplete receipt can still
        // carry it.
        var note = new NoteLayoutInfo { NoteId = name.Value, Text = number.Value, OwnerView = view };
        if (name.Value is not { } handle)
            return new ToolReceipt(ToolStatus.Incomplete,
                message + " — its name could not be read (" + name.Describe() + "), so nothing can address it later",
                Nothing, new[] { "sheet:active" }, null, warnings, new[] { name.Describe() }, Members,
                clock.ElapsedMilliseconds, Note: note);

        var inverse = new DrawingEditRequest
        {
            Tool = "delete_drawing_annotation", Mode = request.Mode,
            NoteId = handle,
            Reason = "remove the balloon on " + (edge.Component ?? edge.Id),
        };
        return ToolReceipt.Ok(ToolHandles.Note(handle), message, clock.ElapsedMilliseconds) with
        {
            Inverse = inverse,
            Warnings = warnings,
            ComMembers = Members,
            Note = note,
        };
    }

    /// <summary>The balloon is found again by name and must read back as a
    /// BOM balloon carrying an item number, attached where the call put
    /// it.</summary>
    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        string? balloonId = receipt.Created.Select(ToolHandles.NoteName).FirstOrDefault(name => name is not null);
        if (balloonId is null)
            return receipt.Unverified("the balloon has no readable name, so its item number could not be re-read");

        // Notes are matched by name ignoring case.
        DrawingDocumentProbe.EnumeratedNote found = DrawingDocumentProbe.EnumerateNotes(context.Drawing)
            .FirstOrDefault(candidate => string.Equals(candidate.Name, balloonId, StringComparison.OrdinalIgnoreCase));
        if (found.Note is null)
            return receipt.Unverified($"balloon '{balloonId}' is not on the sheet after InsertBOMBalloon2 reported it");

        // An unreadable IsBomBalloon is unverified, and so is a plain note.
        ComRead<bool> isBalloon = ComRead.Attempt("INote.IsBomBalloon", () => found.Note.IsBomBalloon());
        if (!isBalloon.IsMeasured) return receipt.Unverified(isBalloon.Describe());
        if (!isBalloon.Value)
            return receipt.Unverified($"'{balloonId}' reads back as a plain note, not a BOM balloon — its number is not tied to the table");

        ComRead<string> number = ComRead.Attempt("INote.GetText", () => Supplied.Text(found.Note.GetText()));
        if (number.Value is not { } item)
            return receipt.Unverified($"balloon '{balloonId}' carries no item number ({number.Describe()})");

        ComRead<IAnnotation> annotation = ComRead.Attempt("INote.GetAnnotation", () => found.Note.GetAnnotation() as IAnnotation);
        if (annotation.Value is not { } ann)
            return receipt.Unverified($"balloon '{balloonId}' exposes no annotation ({annotation.Describe()})");

        // The attachment check is the last step; only a balloon with no attachment fault gets the
        // read-back message.
        AttachmentCheck attachment = EntityAttachment.Check(ann, context, request, $"balloon '{balloonId}'");
        if (attachment.Unverified is null)
            return receipt with { Message = $"{receipt.Message} — read back: item {item} on {attachment.Attached}" };
        return receipt.Unverified(attachment.Unverified);
    }

    /// <summary>The BOM must be on the active sheet: a balloon can only
    /// point at a row of a table, and on a sheet without one it would
    /// number nothing.</summary>
    private static string? NoBom(ToolContext context) =>
        BomTableWriter.FindOnCurrentSheet(context.Drawing) is null
            ? "RC-NO-TABLE: add_item_balloon: this sheet carries no BOM. " +
              "A balloon numbers one item against a bill of materials; adding it first " +
              "produces a number that refers to nothing. Add the BOM with add_bom_table, then balloon."
            : null;

    /// <summary>A balloon numbers a table row, so a balloon for a named
    /// component the sheet's bill of materials has no row for would number
    /// nothing; it is refused rather than inserted. Whatever cannot be read
    /// — no component named, no BOM, an unreadable row count or row — is
    /// not refused here.</summary>
    private static string? NoRowOfItsOwn(ToolContext context, DrawingEditRequest request)
    {
        // When no component is named, the balloon is not refused here for a missing row.
        string? named = Supplied.Text(request.Component);
        if (named is null) return null;
        if (BomTableWriter.FindOnCurrentSheet(context.Drawing) is not { } bom) return null;
        // With an unreadable row count the check gives up without refusing.
        if (BomTableReader.RowCount(bom) is not { IsMeasured: true, Value: var rows }) return null;
        for (int row = 0; row < rows; row++)
        {
            var cell = BomTableReader.RowComponents(bom, row);
            // One unreadable row stops the scan without refusing, because a match could be hidden
            // in that row.
            if (!cell.IsMeasured) return null;
            // Any row that lists a component answering to the name is enough to allow the balloon.
            if (cell.Value.Any(component => ComponentNames.NameAnswers(component, named))) return null;
        }
        return $"RC-NO-BOM-ROW: {Tool}: the bill of materials on this sheet has no row for " +
            $"'{named}', so a balloon on it would read '*' and number nothing. Add it to the table first, or " +
            "balloon a part the table lists.";
    }
}
