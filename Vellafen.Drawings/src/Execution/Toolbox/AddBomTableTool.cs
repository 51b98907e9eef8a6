using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Sw = SolidWorks.Interop.sldworks;
using Swc = SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Puts a bill of materials on a view of a drawing whose active sheet carries
/// no BOM yet.
///
/// Insertion is <c>InsertBomTable4</c>; the BOM is inserted first and its
/// columns are conformed after with <see cref="BomColumnConformer"/>, so the
/// headings end up as asked.
/// </summary>
internal sealed class AddBomTableTool : IDrawingTool
{
    public ToolSpec Spec { get; } = new(
        Name: "add_bom_table",
        Description:
            "Insert a bill of materials on an assembly view of a drawing that already " +
            "exists: parts_only, top_level (default) or indented; indented takes " +
            "bomNumbering (detailed 1.1, 1.2 or flat) and detailedCutList (one row per " +
            "weldment cut-list body). bomColumns states the whole row of headings the " +
            "table carries, in order, so a template's own columns do not survive beside " +
            "them. Refuses if the active sheet already carries a BOM rather than leaving " +
            "two tables claiming to be the BOM.",
        Category: ToolCategory.Table,
        Kind: EditToolKind.Structural,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For("add_bom_table"),
        DrawingToolSchemas.For("add_bom_table"),
        DrawingOpContracts.For("add_bom_table"),
        new[] { "InsertBomTable", "IndentedCutListBom", "BomCustomPropertyColumn" },
        BudgetMs: 120000,
        Undo: ToolUndo.DeleteCreated);

    /// <summary>
    /// The SOLIDWORKS members this tool calls, listed on every failed receipt so the failure names
    /// what it depended on.
    /// </summary>
    private static readonly string[] Members =
    {
        "IView.InsertBomTable4", "ITableAnnotation.InsertColumn2",
        "IBomTableAnnotation.SetColumnCustomProperty",
    };

    private const string Tool = "add_bom_table";

    public string? Precondition(ToolContext context, DrawingEditRequest request)
    {
        if (DrawingBomEditOps.ResolveView(context.Drawing, request.ViewName) is null)
        {
            return NoView(request);
        }

        // The view is resolved first, so a missing view is refused with its own code before the
        // existing-BOM check runs.
        var existing = BomTableWriter.FindOnCurrentSheet(context.Drawing);
        if (existing is null)
        {
            return null;
        }

        var name = BomTableReader.Name(existing);
        return $"RC-BOM-EXISTS: this sheet already carries a BOM " +
               $"('{(name.Length == 0 ? UnnamedBom : name)}'). Inserting a second one would leave two " +
               "tables claiming to be the bill of materials for the same sheet. Delete that one " +
               "first if you meant to replace it.";
    }

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var sw = Stopwatch.StartNew();

        // The view is resolved again rather than trusted from Precondition, because the sheet can
        // change between the two calls.
        if (DrawingBomEditOps.ResolveView(context.Drawing, request.ViewName) is not { } view)
        {
            return ToolReceipt.Refused(NoView(request), sw.ElapsedMilliseconds);
        }

        // The BOM an earlier delete removed from this sheet, read once so the
        // shape and the seat below both see it.
        var removedBom = PuttingBack(context, request);
        var shape = BomTableShape.ForEdit(request, removedBom, context.Conventions);

        // The sheet's keep-out areas, read before the table exists.
        var keepOuts = DrawingEditKeepOutGuard.SheetKeepOutsMetres(
            context.Drawing, context.SheetWidthM, context.SheetHeightM);

        // The corner the operator asked for, if they asked for one.
        var wanted = BomSeatChoice.Wanted(request, removedBom,
            context.SheetWidthM, context.SheetHeightM);

        Sw.IBomTableAnnotation? inserted;
        // Only SOLIDWORKS may raise out of this call; the failure becomes a
        // receipt.
        try // COM_TRY_EXEMPT: COM call with nothing partial to clean up.
        {
            // With a wanted corner the table goes in unplaced at that anchor; otherwise SOLIDWORKS
            // places it, with the request's anchor corner as the table's anchor.
            inserted = wanted is { } at
                ? BomTableWriter.Insert(view, anchored: false, at.Anchor[0], at.Anchor[1],
                    at.Corner, configuration: null, shape)
                : BomTableWriter.Insert(view, anchored: true, 0.0, 0.0,
                    TableAnchors.Of(request.BomAnchorCorner), configuration: null, shape);
        }
        catch (Exception ex)
        {
            return ToolReceipt.Failed(
                $"InsertBomTable4 threw: {ex.Message}",
                sw.ElapsedMilliseconds, Members);
        }

        // A null return is a refusal by SOLIDWORKS, not an exception, so it is reported separately
        // from the catch above.
        if (inserted is null)
        {
            return ToolReceipt.Failed(
                "InsertBomTable4 returned null and no table was inserted. That is what " +
                "SOLIDWORKS answers when the view references no model, or references one " +
                "whose configuration has no components.",
                sw.ElapsedMilliseconds, Members);
        }

        // Read once and reused for balloon linking, the report and the handle, so all three name
        // the same table.
        var name = BomTableReader.Name(inserted);

        // Link the balloons while we still know which table they belong to.
        var linked = BomTableWriter.LinkBalloons(view, name).ValueOr(false);

        // Reconcile the inserted table's headings to the asked columns, in the
        // asked order.
        var notices = new List<string>();
        // Column faults go to warnings rather than failing the tool; the table already exists at
        // this point, and Verify decides whether the headings hold.
        var conformance = BomColumnConformer.Conform(inserted, shape.Columns, notices);
        var warnings = conformance.Select(fault => $"{Tool}: {fault}").ToList();

        // Restore the sizes the BOM had when it was removed from this sheet.
        if (removedBom?.Size is { } size &&
            inserted as Sw.ITableAnnotation is { } preservedTable)
        {
            // Applied after the columns are conformed, so the restored sizes fall on the final set
            // of columns.
            TableSizeWriter.ApplyFrom(preservedTable, "the BOM",
                size, "the BOM removed from this sheet", notices);
        }

        // Rebuild so the inserted rows show; a failed rebuild becomes a warning.
        var rebuilt = ComRead.Attempt("IModelDoc2.EditRebuild3",
            () => context.Doc.EditRebuild3());

        var report = DrawingBomEditOps.DescribeInsertion(
            DrawingBomEditOps.ViewName(view), shape.TypeLabel, name, linked,
            BomTableReader.RowCount(inserted).OrNull());

        // Undoing the insertion is deleting the BOM from this sheet.
        var undoRepair = new DrawingEditRequest
        {
            Tool = "delete_drawing_table",
            Mode = request.Mode,
            TableType = "bom",
            Reason = "remove the BOM add_bom_table inserted",
        };

        // The undo deletes whatever BOM is on the sheet; with at most one BOM per sheet, as
        // Precondition keeps it, that is this table.
        var receipt = ToolReceipt.FromEditResult(
            report, sw.ElapsedMilliseconds,
            // The table's name is its handle; an unnamed table gets none.
            name.Length == 0 ? System.Array.Empty<string>() : new[] { ToolHandles.Table("bom", name) },
            undoRepair,
            Members);

        // Seating runs after the receipt is built, so a seating problem only adds warnings and
        // where the table ended up; it never fails the insertion.
        var seated = inserted is Sw.ITableAnnotation placed
            ? BomSeatChoice.Seat(placed, wanted, keepOuts, context.SheetWidthM, context.SheetHeightM)
            : BomSeatChoice.Unseated;

        // A rebuild that cannot be measured does not fail the insertion; it only warns that the
        // rows may be stale.
        var warns = rebuilt.IsMeasured
            ? warnings
            : warnings.Append($"{Tool}: the sheet did not rebuild after the table was inserted " +
                              $"({rebuilt.Describe()}), so the rows may print stale until it does");
        var columnsSource = BomTableShape.ColumnsSource(request, removedBom, context.Conventions);
        return receipt.WithWarnings(warns.Concat(notices).Concat(seated.Warnings).ToList())
            with
            {
                // A columns source that is empty adds nothing, so the message never ends in a
                // dangling comma.
                Message = $"{report.Message} — {shape.Describe()}" +
                          $"{(columnsSource.Length == 0 ? "" : ", " + columnsSource)} — {seated.Where}",
            };
    }

    /// <summary>
    /// Names the first asked column, found on the sheet by its title, whose
    /// custom property cannot be read or is not the one it was asked for;
    /// <c>null</c> when every such column binds as asked.
    /// </summary>
    private static string? Unbound(Sw.IBomTableAnnotation bom, IReadOnlyList<string> header,
        IReadOnlyList<BomColumnWant> columns)
    {
        foreach (var column in columns)
        {
            // Only columns bound to a custom property with a named property are checked; plain
            // headings were already checked by title.
            if (column.Listed is not { BindsCustomProperty: true, CustomProperty: { } property })
            {
                continue;
            }

            // Titles are matched case-insensitively; the index in the header is the column index
            // passed to the binding read.
            var row = header.ToList().FindIndex(title =>
                string.Equals(title, column.Title, StringComparison.OrdinalIgnoreCase));
            if (row < 0)
            {
                // A title missing from the header is skipped here, because Verify has already
                // reported missing titles before this runs.
                continue;
            }

            var bound = BomTableReader.ColumnCustomProperty(bom, row);
            if (!bound.IsMeasured)
            {
                return $"column '{column.Title}' is on the sheet but {bound.Describe()}";
            }

            // Property names compare case-insensitively, so a binding that differs only in case
            // counts as bound.
            if (!string.Equals(bound.Value, property, StringComparison.OrdinalIgnoreCase))
            {
                return $"column '{column.Title}' prints the property '{bound.Value}', not the '{property}' " +
                       "it was asked for, so every row under it reads the wrong value";
            }
        }

        return null;
    }

    private const string UnnamedBom = "an existing BOM";

    /// <summary>
    /// The BOM an earlier <c>delete_drawing_table</c> removed from this
    /// sheet, or <c>null</c> if there is none.
    /// </summary>
    private static RemovedBom? PuttingBack(ToolContext context, DrawingEditRequest request) =>
        context.UndoLedger.RemovedBoms.PutBackBy(
            context.DrawingPath, DrawingSheetEditOps.CurrentSheetName(context.Drawing), request);

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        var bom = BomTableWriter.FindOnCurrentSheet(context.Drawing);
        if (bom is null)
        {
            return receipt.Unverified(
                "no BOM reads back on the sheet after InsertBomTable4 reported one");
        }

        var feature = BomTableReader.Feature(bom);
        if (feature.Value is not { } bomFeature)
        {
            return receipt.Unverified(feature.Describe());
        }

        var type = BomTableReader.TableType(bomFeature);
        if (!type.IsMeasured)
        {
            return receipt.Unverified(type.Describe());
        }

        var cutList = BomTableReader.DetailedCutList(bomFeature);
        if (!cutList.IsMeasured)
        {
            return receipt.Unverified(cutList.Describe());
        }

        // The shape is rebuilt from the same inputs as in Execute, so the checks here expect what
        // Execute asked for.
        var shape = BomTableShape.ForEdit(request, PuttingBack(context, request), context.Conventions);

        // Type and cut-list flag are checked before the header, since a table of the wrong type
        // can carry headings that still match.
        if (type.Value != (int)shape.BomType)
        {
            return receipt.Unverified(
                $"the BOM reads back as {(Swc.swBomType_e)type.Value}, not {shape.BomType}");
        }

        if (cutList.Value != shape.DetailedCutList)
        {
            return receipt.Unverified(
                $"DetailedCutList reads back {cutList.Value}, not {shape.DetailedCutList}");
        }

        // One header read for both column checks, so the binding check reads
        // the same columns the title check found.
        var headerRead = BomTableReader.HeaderTitles(bom);
        if (headerRead.Value is not { } header)
        {
            return receipt.Unverified(headerRead.Describe());
        }

        var columnsOnSheet = shape.Columns
            .Where(column => !header.Any(title =>
                string.Equals(title, column.Title, StringComparison.OrdinalIgnoreCase)))
            .Select(column => column.Title)
            .ToList();
        if (columnsOnSheet.Count > 0)
        {
            return receipt.Unverified(
                $"column(s) {string.Join(", ", columnsOnSheet)} are not in the header " +
                $"[{string.Join(", ", header)}]");
        }

        // A column matched by its title but bound to another property, or to
        // one that cannot be read, satisfies its heading and nothing else.
        if (Unbound(bom, header, shape.Columns) is { } brokenColumn)
        {
            return receipt.Unverified(brokenColumn);
        }

        // Indented numbering is a property of the indented BOM, not of the
        // model, and only has an answer where it has a meaning.
        var numbering = BomTableReader.NumberingType(bomFeature);
        // A numbering read that fails is not held against the table, and the numbering is only
        // compared for indented BOMs.
        if (numbering.IsMeasured &&
            shape.BomType == Swc.swBomType_e.swBomType_Indented &&
            numbering.Value != (int)shape.Numbering)
        {
            return receipt.Unverified(
                $"the numbering reads back as {(Swc.swNumberingType_e)numbering.Value}, not {shape.Numbering}");
        }

        var rows = BomTableReader.RowCount(bom);
        if (!rows.IsMeasured)
        {
            return receipt.Unverified(rows.Describe());
        }

        // Cut-list rows are counted only when a detailed cut list was asked for; unreadable item
        // numbers count as zero.
        var cutListRows = shape.DetailedCutList ? $", {CutListRows(bom)} cut-list row(s)" : "";
        return receipt with
        {
            Message = $"{receipt.Message} — read back: {shape.TypeLabel}, detailed cut list " +
                      $"{cutList.Value}, {rows.Value} row(s){cutListRows}, header " +
                      $"[{string.Join(", ", header)}]",
        };
    }

    private static int CutListRows(Sw.IBomTableAnnotation bom) => BomTableReader.ItemNumbers(bom).ValueOr(System.Array.Empty<string>()).Count(BomTableRows.IsCutListItem);

    /// <summary>
    /// An empty view name means no model view was found at all, which gets a different code from a
    /// named view that is missing.
    /// </summary>
    private static string NoView(DrawingEditRequest request) => request.ViewName is { Length: > 0 } name
        ? $"RC-NO-VIEW: no view named '{name}' is on this sheet, so there is nothing to hang a BOM on"
        : "RC-NO-MODEL-VIEW: this sheet carries no view that references a model, and a BOM is read from the model a view shows — add an assembly view first";
}
