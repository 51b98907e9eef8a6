/*
 * Inserts a general table of the requested rows and columns on the active sheet, writes the
 * requested cells into the table object the insert call returned, rebuilds, and returns a receipt
 * whose handle carries the table's name and whose inverse deletes a general table. Verify then
 * finds the table on the current sheet by that name, checks its shape against the request, and
 * compares every requested cell's text. Execute and Verify both take their cell list from Cells,
 * so a request with no TableCells writes nothing and checks only the shape. A failed insert fails
 * the edit, and a table with no readable name yields an Incomplete receipt that Verify cannot
 * re-read.
 */
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>An empty general table: a title block of key/value cells, a
/// note's companion, an addendum, a set of manufacturing notes. SOLIDWORKS
/// inserts the grid and reports the table it made; the cells are written on
/// that table IN THE SAME CALL, because filling the grid afterwards would
/// have to find the same object again.
///
/// Where the table lands is TablePlacement's decision; an explicit page
/// coordinate is always the caller's own statement.</summary>
internal sealed class AddGeneralTableTool : IDrawingTool
{
    public ToolSpec Spec { get; } = new(
        "add_general_table",
        Description: "Add an empty general table of tableRows by tableColumns on the sheet and write the cells tableCells names. It is a real table annotation, so the cells stay editable in SOLIDWORKS and the whole table moves as one.",
        Category: ToolCategory.Table, Kind: EditToolKind.Structural,
        Hops: ToolHops.QaUser | ToolHops.Edit,
        Contracts.DrawingEditToolArguments.For("add_general_table"),
        Contracts.DrawingToolSchemas.For("add_general_table"),
        Contracts.DrawingOpContracts.For("add_general_table"),
        new[] { "GeneralTableInsert" },
        120000, Undo: ToolUndo.DeleteCreated);

    /// <summary>
    /// Kind is the table type used in both the created handle and the lookup in Verify, so the two
    /// stay in step only while they share this constant.
    /// </summary>
    private const string Tool = "add_general_table";
    private const string Kind = "general";
    private static readonly string[] Nothing = Array.Empty<string>();
    private static readonly string[] Members = { "IModelDocExtension.InsertGeneralTableAnnotation", "ITableAnnotation.Text2" };

    public string? Precondition(ToolContext context, DrawingEditRequest request) => null;

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var clock = Stopwatch.StartNew();
        // An absent row or column count becomes 0 here and is passed to the insert call unchanged.
        int rowCount = request.TableRows.GetValueOrDefault();
        int columnCount = request.TableColumns.GetValueOrDefault();
        TableAnchor anchor = TablePlacement.For(request, context);
        // The first argument chooses between the sheet's table anchor and the explicit X/Y that
        // TablePlacement computed; the table is placed by its top-left corner.
        ComRead<ITableAnnotation> inserted = ComRead.Attempt("IModelDocExtension.InsertGeneralTableAnnotation", () =>
            context.Doc.Extension.InsertGeneralTableAnnotation(anchor.UseAnchorPoint, anchor.X, anchor.Y,
                (int)swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopLeft, "", rowCount, columnCount));
        var table = inserted.Value;
        if (table is null)
            return ToolReceipt.Failed($"{Tool}: InsertGeneralTableAnnotation returned no table for {rowCount}x{columnCount} ({inserted.Describe()})",
                clock.ElapsedMilliseconds, Members);

        IReadOnlyList<TableCellRequest> cells = Cells(request);
        // WriteCell returns null on success, so only failed cells turn into warnings. ToList runs
        // every write, so one refused cell does not stop the ones after it.
        List<string> warnings = cells.Select(cell => WriteCell(table, cell)).Where(fault => fault is not null)
            .Select(fault => $"{Tool}: {fault}").ToList();
        // The rebuild runs once, after all cells are written, and before the table's name is read.
        context.Doc.EditRebuild3();

        string tableName = TableRead.Name(table);
        string message = $"added a {rowCount}x{columnCount} general table" +
            (cells.Count == 0 ? "" : $" and wrote {cells.Count} cell(s)") +
            (anchor.UseAnchorPoint ? " anchored to the sheet" : " at " + anchor.Describe());
        // With no name there is no created handle and no inverse, only a touch on the active
        // sheet, so the edit cannot be undone by name and Verify reports it unverified.
        if (tableName.Length == 0)
            return new ToolReceipt(ToolStatus.Incomplete,
                message + " — it reports no name, so nothing can address it later",
                Nothing, new[] { "sheet:active" }, null, warnings, Nothing, Members, clock.ElapsedMilliseconds);

        var inverse = new DrawingEditRequest
        {
            Tool = "delete_drawing_table", Mode = request.Mode,
            TableType = Kind, Reason = "remove the general table add_general_table inserted",
        };
        return ToolReceipt.Ok(ToolHandles.Table(Kind, tableName), message, clock.ElapsedMilliseconds) with
        {
            Inverse = inverse,
            Warnings = warnings,
            ComMembers = Members,
        };
    }

    /// <summary>The grid must read back with the asked-for shape, and every
    /// cell the call wrote must read back with that text.</summary>
    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        string? tableName = receipt.Created.Select(handle => ToolHandles.TableName(handle, Kind)).FirstOrDefault(n => n is not null);
        if (tableName is null)
            return receipt.Unverified("the table has no readable name, so its cells could not be re-read");

        ITableAnnotation? table = TablePlacement.OnCurrentSheet(context.Drawing, Kind, tableName);
        if (table is null)
            return receipt.Unverified($"general table '{tableName}' is not on the sheet after InsertGeneralTableAnnotation reported it");

        ComRead<int> rows = TableRead.RowCount(table);
        ComRead<int> columns = TableRead.ColumnCount(table);
        if (!rows.IsMeasured) return receipt.Unverified(rows.Describe());
        if (!columns.IsMeasured) return receipt.Unverified(columns.Describe());
        // The read counts are compared with the nullable request values, so a request that left
        // TableRows unset never matches, even though Execute inserted with 0. For example, a 3x2
        // request passes only on a 3x2 read-back.
        if (rows.Value != request.TableRows || columns.Value != request.TableColumns)
            return receipt.Unverified($"the table reads back {rows.Value}x{columns.Value}, " +
                $"not the {request.TableRows}x{request.TableColumns} the call asked for");

        var faults = new List<string>();
        var cells = Cells(request);
        foreach (TableCellRequest cell in cells)
        {
            ComRead<string> written = TableCellText.Written(table, cell.Row, cell.Column);
            // The comparison is ordinal, so a change in case or whitespace counts as a fault; each
            // fault is collected so that one message reports every mismatched cell.
            if (!written.IsMeasured) faults.Add($"[{cell.Row}, {cell.Column}] unread ({written.Describe()})");
            else if (!string.Equals(written.Value, cell.Text, StringComparison.Ordinal))
                faults.Add($"[{cell.Row}, {cell.Column}] reading '{written.Value}', not '{cell.Text}'");
        }
        if (faults.Count > 0)
            return receipt.Unverified("the table reads back with " + string.Join("; ", faults));

        return receipt with { Message = $"{receipt.Message} — read back: {rows.Value}x{columns.Value}, {cells.Count} cell(s) as written" };
    }

    private static IReadOnlyList<TableCellRequest> Cells(DrawingEditRequest request) =>
        request.TableCells ?? [];

    /// <summary>A cell that refuses a value still leaves the rest written —
    /// abandoning a half-filled title block would be no better.
    /// Set_Text2's third argument is the RTF flag; false means plain text.</summary>
    private static string? WriteCell(ITableAnnotation table, TableCellRequest cell)
    {
        // Row and column indices go to set_Text2 exactly as the request gives them, with no bounds
        // check here; an out-of-range cell surfaces as the caught exception's message.
        try { table.set_Text2(cell.Row, cell.Column, false, cell.Text); return null; }
        catch (Exception ex) { return $"cell [{cell.Row}, {cell.Column}] could not be written ({ex.GetType().Name}: {ex.Message})"; }
    }
}
