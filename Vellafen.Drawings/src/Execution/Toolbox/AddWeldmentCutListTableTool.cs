/*
 * Inserts the weldment cut-list table of one view's part onto the active sheet, through the
 * toolbox's Precondition, Execute and Verify steps. Precondition refuses when the view is missing,
 * its part is not read as a weldment, or the sheet already holds a cut list. Execute resolves the
 * view and the template, calls InsertWeldmentTable, and returns a receipt whose inverse deletes
 * the cut list. Verify recounts cut lists on the sheet and downgrades an Ok receipt unless it
 * finds exactly one. Precondition and Verify both rely on the same CutListsOnTheSheet count.
 */
using System.Diagnostics;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Puts the cut list of a weldment part on the sheet, listed from one view of that part.
///
/// The table is drawn from the weldment cut-list template the running SOLIDWORKS is configured to
/// find (<see cref="TableTemplateLocator.Weldment"/>), at the requested top-left corner or anchored
/// to the sheet; Verify finds the one cut list on the sheet again rather than trusting the insert.
/// </summary>
internal sealed class AddWeldmentCutListTableTool : IDrawingTool
{
    /// <summary>
    /// Keys the spec and the argument, schema and contract lookups, and prefixes every refusal and
    /// receipt message.
    /// </summary>
    private const string Tool = "add_weldment_cut_list_table";

    /// <summary>Whether the table goes in at the sheet format's table anchor rather than at a point.</summary>
    private const bool AtTheAnchor = true;

    /// <summary>The top-left corner anchors the table to a point, in swBOMConfigurationAnchorType_e order.</summary>
    private const int TopLeft = 1;

    /// <summary>
    /// Files the tool under Table, Structural, in the QaUser and Edit hops, with DeleteCreated undo
    /// to match the inverse that Execute returns.
    /// </summary>
    public ToolSpec Spec { get; } = new(
        Tool,
        "Insert the weldment cut list of ONE view's weldment part: one row per cut-list item, drawn " +
        "from the configured cut-list template. position is the table's top-left corner; omit it to " +
        "anchor the table to the sheet. Refuses when the view is not of a weldment, or the sheet " +
        "already carries a cut list.",
        ToolCategory.Table,
        EditToolKind.Structural,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        new[] { "InsertWeldmentTable" },
        120000,
        ToolUndo.DeleteCreated);

    /// <summary>
    /// Listed on a failed receipt and as ComMembers on a successful one, so either outcome names
    /// the COM calls involved.
    /// </summary>
    private static readonly string[] Members = { "IView.InsertWeldmentTable", "IModelDoc2.IsWeldment" };

    public string? Precondition(ToolContext context, DrawingEditRequest request)
    {
        if (DrawingBomEditOps.ResolveView(context.Drawing, request.ViewName) is not { } view)
            return $"RC-NO-VIEW: {Tool}: no view '{request.ViewName}' on the active sheet";

        // IsWeldment is asked only of a part document; a reference that is not an IPartDoc, or is
        // null, reads as not a weldment.
        var weldment = ComRead.Attempt("IModelDoc2.IsWeldment", () => (view.ReferencedDocument as IPartDoc)?.IsWeldment() == true);
        if (weldment.Value is not true)
        {
            // IsMeasured separates a read that answered false from a read that failed, so the
            // refusal says which of the two happened.
            return weldment.IsMeasured
                ? $"RC-NOT-WELDMENT: {Tool}: '{request.ViewName}' is not a view of a weldment part, so it has no cut list to list"
                : $"RC-NOT-WELDMENT: {Tool}: whether '{request.ViewName}' shows a weldment could not be read ({weldment.Describe()})";
        }

        // Only one cut list per sheet: Verify expects a count of exactly one after the insert, and
        // the inverse deletes by table type alone.
        return CutListsOnTheSheet(context.Drawing) > 0
            ? $"RC-TABLE-EXISTS: {Tool}: this sheet already carries a weldment cut list; delete it first to replace it"
            : null;
    }

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var clock = Stopwatch.StartNew();
        // Execute checks the view again itself and refuses with the same code as Precondition.
        if (DrawingBomEditOps.ResolveView(context.Drawing, request.ViewName) is not { } view)
            return ToolReceipt.Refused($"RC-NO-VIEW: {Tool}: no view '{request.ViewName}' on the active sheet", clock.ElapsedMilliseconds);

        // With no template found, nothing is inserted and the receipt is a refusal rather than a
        // failure.
        if (TableTemplateLocator.ResolveFor(context.SwApp, TableTemplateLocator.Weldment) is not { } template)
            return ToolReceipt.Refused(
                $"RC-NO-TEMPLATE: {Tool}: no weldment cut-list template ({TableTemplateLocator.Weldment.Extension}) " +
                "is in the folders Options → File Locations names for cut-list templates",
                clock.ElapsedMilliseconds);

        // A position places the table's top-left corner; without one the table goes to the anchor.
        bool anchored = request.Position is not { Length: >= 2 };
        // An anchored table passes (0, 0); otherwise the first two Position entries are converted
        // to sheet metres using the sheet's width and height.
        var (x, y) = anchored ? (0d, 0d) : SheetGeometry.ToSheetMetres(request.Position!, context.SheetWidthM, context.SheetHeightM);
        string configuration = BomTableWriter.ListedConfiguration(view, null);
        // The first argument evaluates to anchored itself. The cast to ITableAnnotation gives null
        // for any other result, which lands in the failure branch below.
        var inserted = ComRead.Attempt("IView.InsertWeldmentTable",
            () => view.InsertWeldmentTable(anchored ? AtTheAnchor : !AtTheAnchor, x, y, TopLeft, configuration, template) as ITableAnnotation);
        // A null result fails the tool; IsMeasured tells a call that returned nothing from a
        // failed call, which Describe reports.
        if (inserted.Value is not { } table)
        {
            return ToolReceipt.Failed(
                $"{Tool}: InsertWeldmentTable drew no table on '{DrawingBomEditOps.ViewName(view)}' " +
                (inserted.IsMeasured ? "(SOLIDWORKS answered nothing)" : $"({inserted.Describe()})"),
                clock.ElapsedMilliseconds, Members);
        }

        // When the title reads as nothing, the cut-list kind name is used for the handle and the
        // message.
        string name = Supplied.Text(ComRead.Attempt("ITableAnnotation.Title", () => table.Title).Value) ?? DrawingTableKinds.WeldmentCutList;
        // The row count only feeds the receipt message.
        int rows = ComRead.Attempt("ITableAnnotation.RowCount", () => table.RowCount).Value;
        // The inverse names no table, only its type, which works because Precondition allows a
        // single cut list per sheet.
        return ToolReceipt.Ok(
            ToolHandles.Table(DrawingTableKinds.WeldmentCutList, name),
            $"inserted the weldment cut list '{name}' of '{DrawingBomEditOps.ViewName(view)}' with {Counted.Of(rows, "row")}" +
            (anchored ? " at the sheet's table anchor" : ""),
            clock.ElapsedMilliseconds) with
        {
            Inverse = new DrawingEditRequest
            {
                Tool = "delete_drawing_table",
                Mode = request.Mode,
                TableType = DrawingTableKinds.WeldmentCutList,
                Reason = $"remove the cut list {Tool} inserted",
            },
            ComMembers = Members,
        };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // Only Ok receipts are rechecked; refusals and failures pass through unchanged.
        if (receipt.Status != ToolStatus.Ok)
            return receipt;
        // Example: a count of 0 (nothing drawn) or 2 (a second table appeared) turns Ok into
        // Unverified, with the count appended to the message.
        int found = CutListsOnTheSheet(context.Drawing);
        return found == 1
            ? receipt
            : receipt with
            {
                Status = ToolStatus.Unverified,
                Message = $"{receipt.Message} — but the sheet now reads {Counted.Of(found, "weldment cut list")}, not the one inserted",
            };
    }

    /// <summary>
    /// Counts tables on the current sheet whose kind matches the weldment cut list; Precondition
    /// wants 0 and Verify wants 1.
    /// </summary>
    private static int CutListsOnTheSheet(IDrawingDoc drawing) =>
        DrawingTableEditOps.TablesOnCurrentSheet(drawing)
            .Count(table => DrawingTableKinds.Is(table.Kind, DrawingTableKinds.WeldmentCutList));
}
