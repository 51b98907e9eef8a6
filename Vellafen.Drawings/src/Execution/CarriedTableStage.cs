using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Replica;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Inserts the tables a reference drawing carries: the cut list, the hole
/// table, the general table, and the revision table's blank rows.
/// </summary>
internal static class CarriedTableStage
{
    /// <summary>
    /// Row 1 is a body's first row.
    /// </summary>
    private const int HeaderRow = 1;

    /// <summary>
    /// Reports the left-out reference tables before the empty-table check, so they are recorded
    /// even when nothing is left to insert; a plan with no carried tables returns before either.
    /// </summary>
    public static void Apply(CarriedTableSheet sheet, SheetOutcome run)
    {
        var carried = sheet.Plan.CarriedTables;
        if (carried == null) return;

        run.LeftOutReferenceTables(carried.Reference, carried.LeftOut);
        if (carried.Tables.Count == 0) return;

        // One catch around the whole write turns any fault that escapes into a single warning, so
        // the rest of the sheet's stage still runs.
        try { Write(sheet, carried, run); }
        catch (Exception ex)
        {
            // Losing one table must not cost the sheet its views and its balloons.
            run.Skip(required: true,
                $"the tables of {carried.Reference}: they could not be checked on the sheet " +
                $"({ex.GetType().Name}: {ex.Message}) — compare the sheet with {carried.Reference} before releasing");
        }
    }

    private static void Write(CarriedTableSheet sheet, CarriedTablesPlan carried, SheetOutcome run)
    {
        // Each table is tried on its own: a refusal or a fault on one is reported through
        // TableLeftOff and the loop goes on to the next.
        foreach (CarriedTable table in carried.Tables)
        {
            string? refusal;
            try { refusal = Insert(sheet, carried.Reference, table, run); }
            catch (Exception ex) { refusal = $"SOLIDWORKS faulted while writing it ({ex.GetType().Name}: {ex.Message})"; }

            if (refusal != null)
                run.TableLeftOff(table.Kind, $"{table.Label} of {carried.Reference}: {refusal} — add it in SolidWorks before releasing");
        }
    }

    /// <summary>Null when the table is on the sheet; otherwise why not.</summary>
    private static string? Insert(CarriedTableSheet sheet, string reference, CarriedTable table, SheetOutcome run) => table.Kind switch
    {
        "weldment" => CutList(sheet, reference, table, run),
        "hole" => HoleTable(sheet, reference, table, run),
        "revision" => BlankRows(sheet, reference, table, run),
        "general" => General(sheet, reference, table, run),
        _ => null,
    };

    /// <summary>
    /// The general table, inserted from its planned cells.
    /// </summary>
    private static string? General(CarriedTableSheet sheet, string reference, CarriedTable carried, SheetOutcome run)
    {
        var cells = carried.Cells;
        // The column count is taken from the first row, so an empty first row is refused even when
        // later rows hold text.
        if (cells is not { Count: > 0 } || cells[0].Count == 0)
            return "its cells were not planned";

        var tool = DrawingToolRegistry.Default.Resolve("add_general_table");
        if (tool == null)
            return "no general-table tool is registered";

        // The merged ranges are worked out once and used twice: to leave hidden cells out of the
        // request, and to merge the seated table afterwards.
        var ranges = TableMerges.Ranges(carried.MergedCells ?? new List<DdmMergedCell>());

        // Empty cells, and cells a merged range hides, are left unfilled.
        var request = new DrawingEditRequest
        {
            Tool = "add_general_table",
            Mode = "user_requested",
            TableRows = cells.Count,
            TableColumns = cells[0].Count,
            TableCells = cells
                .SelectMany((row, at) => row.Select((text, column) => new TableCellRequest(at, column, text)))
                .Where(cell => cell.Text.Length > 0 &&
                               !ranges.Any(range => range.Hides(cell.Row, cell.Column)))
                .ToList(),
            Position = TopLeftOf(carried),
            Reason = $"the general table {reference} carries",
        };

        ToolContext context = new(sheet.SwApp, sheet.Doc, sheet.Drawing, sheet.DrawingPath,
                                  sheet.SheetW, sheet.SheetH, sheet.Plan.KeepOuts);
        ToolReceipt receipt = DrawingEditExecutor.Dispatch(tool, context, request);
        // A failed insert also takes back whatever part of a table of this kind reached the sheet,
        // and the text that call returns is appended to the reason.
        if (receipt.Status != ToolReceipt.Succeeded)
            return receipt.Message + OnlyPartial(sheet, carried.Kind);

        // The created handles are read for the first one that names a table of this kind; the
        // table is then looked up again by that name, so later steps work on what the sheet
        // actually holds.
        string? name = receipt.Created.Select(handle => ToolHandles.TableName(handle, carried.Kind)).OfType<string>().FirstOrDefault();
        if (name == null || TablePlacement.OnCurrentSheet(sheet.Drawing, carried.Kind, name) is not { } seated)
            return "it is not on the sheet after it was inserted";

        // Merges are applied only after the table is found on the sheet; a range that could not be
        // merged becomes a warning, not a refusal.
        foreach (string mislaid in TableMerges.Apply(seated, ranges))
            run.Warn($"{carried.Label} of {reference}: {mislaid}");

        if (carried.Size is { } size)
            TableSizeWriter.ApplyFrom(seated, carried.Label, size, $"{reference}'s table", run.Warnings);

        // Sizing comes before seating, so the footprint that is kept clear of obstacles is the
        // resized one.
        Seat(sheet, reference, carried, seated, run);

        // When any cell shows the file name, the title block's number is switched back to the
        // original.
        if (cells.Any(row => row.Any(TitleBlockNumber.ShowsTheFileName)))
            TitleBlockNumber.ShowOriginal(sheet.Doc, sheet.DrawingPath, run.Warnings);

        run.Created($"annotations: general table → its {cells[0].Count} column heading(s) as {reference} writes them");
        if (carried.LeftBlank is { Count: > 0 } blank)
        {
            run.Warn($"{carried.Label} of {reference}: {string.Join(", ", blank)} left blank, as this part gives no value for them");
            // Blank columns are both warned about and added to the run's caveats, so they show up
            // in the summary as well as the log.
            run.Caveats = run.Caveats.ColumnsLeftBlank(blank);
        }

        return null;
    }

    private static string? CutList(CarriedTableSheet sheet, string reference, CarriedTable carried, SheetOutcome run)
    {
        // The cut list is tied to a view by name, so a host view that was not drawn, or that has
        // no name, is refused before the tool runs.
        if (Host(sheet, carried) is not { } host)
            return $"the view that hosts it was not drawn";

        string viewName = DrawingViewNames.OrEmpty(host.View);
        if (viewName.Length == 0)
            return "the view that hosts it reports no name";

        var tool = DrawingToolRegistry.Default.Resolve("add_weldment_cut_list_table");
        if (tool == null)
            return "no cut-list tool is registered";

        var request = new DrawingEditRequest
        {
            Tool = "add_weldment_cut_list_table",
            Mode = "user_requested",
            ViewName = viewName,
            Position = TopLeftOf(carried),
            Reason = $"the cut list {reference} carries",
        };

        ToolContext context = new(sheet.SwApp, sheet.Doc, sheet.Drawing, sheet.DrawingPath,
                                  sheet.SheetW, sheet.SheetH, sheet.Plan.KeepOuts);
        ToolReceipt receipt = DrawingEditExecutor.Dispatch(tool, context, request);
        if (receipt.Status != ToolReceipt.Succeeded)
            return receipt.Message + OnlyPartial(sheet, carried.Kind);

        // The table is found again by kind, and only when exactly one of that kind is on the
        // sheet; two or more count as not found, since the new one can't be told apart.
        if (Single(sheet.Drawing, carried.Kind) is not { } table)
            return $"it is not on the sheet after it was inserted";

        Seat(sheet, reference, carried, table, run);
        run.Created($"annotations: cut list → {Counted.Of(DataRows(table), "row")} on '{viewName}', as {reference} carries one");
        return null;
    }

    /// <summary>
    /// Inserts the hole table over the host view's holes, at the table's
    /// recorded top-left.
    /// </summary>
    private static string? HoleTable(CarriedTableSheet sheet, string reference, CarriedTable carried, SheetOutcome run)
    {
        if (Host(sheet, carried) is not { } host)
            return $"the view that hosts it was not drawn";

        // The hole writer takes sheet metres, so the normalized top-left is converted here; the
        // frame follows the first- or third-angle projection of the plan.
        var (left, top) = SheetGeometry.ToSheetMetres(TopLeftOf(carried), sheet.SheetW, sheet.SheetH);
        ViewAxisFrame frame = PlannedViewFrames.Of(host.Spec, sheet.SheetPlan.Views, DrawingProjections.IsFirstAngle(sheet.Plan.Meta.Projection));

        HoleTableInsert receipt = HoleTableWriter.Insert(sheet.SwApp, sheet.Doc, host.View, host.Spec.Kind, frame, new[] { left, top });
        if (receipt.Table is not { } table)
            return receipt.Missing + OnlyPartial(sheet, carried.Kind);

        // A table with no data row is an insert that found no hole.
        if (DataRows(table) <= 0)
            return $"SOLIDWORKS listed no hole in it{OnlyPartial(sheet, carried.Kind)}";

        Seat(sheet, reference, carried, table, run);
        run.Created($"annotations: hole table → {Counted.Of(DataRows(table), "hole")} on " +
                    $"'{DrawingViewNames.OrEmpty(host.View)}', as {reference} carries one");
        return null;
    }

    /// <summary>
    /// Adds the revision table's blank rows under its header, when that table
    /// is on the sheet.
    /// </summary>
    private static string? BlankRows(CarriedTableSheet sheet, string reference, CarriedTable carried, SheetOutcome run)
    {
        // Returning null here means "nothing to do", not a refusal, so no TableLeftOff is raised
        // for a revision table that was never placed.
        if (carried.BlankRows <= 0) return null;               // an empty revision is not a table
        if (RevisionBlankRows.OnTheSheet(sheet.Drawing) is not { } table) return null;   // never inserted onto it: then there is nothing to extend

        BlankRowsAdded added = RevisionBlankRows.Add(table, carried.BlankRows, sheet.Plan.RevisionTable?.Size);
        if (added.Warning != null) run.Warn(added.Warning);

        if (added.Added > 0)
            run.Created($"annotations: revision table → {Counted.Of(added.Added, "blank row")} under its header, " +
                        $"as {reference} shows, and none of its history");

        // A shortfall in blank rows is reported as a skip that is not a warning, and the table is
        // still counted as placed.
        if (added.Missing != null)
            run.Skip(required: false, $"the blank rows of {reference}'s revision table: {added.Missing}");

        return null;
    }

    // --- where a carried table sits, and seats ----------------------------------

    private sealed record HostView(IView View, DrawingViewSpec Spec);

    /// <summary>
    /// The view a carried table sits around, with its plan. Null when that view
    /// was not drawn.
    /// </summary>
    private static HostView? Host(CarriedTableSheet sheet, CarriedTable carried)
    {
        // The view is matched to its plan spec by id with case ignored; both the drawn view and
        // the spec have to exist.
        if (carried.HostViewId is { } id
            && sheet.Views.TryGetValue(id, out IView? view)
            && sheet.SheetPlan.Views.FirstOrDefault(spec => string.Equals(spec.Id, id, StringComparison.OrdinalIgnoreCase)) is { } spec)
            return new HostView(view, spec);

        return null;
    }

    /// <summary>
    /// The recorded top-left when measurement gave one; otherwise the anchor,
    /// or the sheet's top-left corner.
    /// </summary>
    private static double[] TopLeftOf(CarriedTable carried)
    {
        // A normalized zone is (left, bottom, right, top) with y rising upward, so its top-left is
        // elements 0 and 3; for example, a zone of [0.1, 0.2, 0.4, 0.5] gives [0.1, 0.5].
        double[]? zone = carried.NormalizedZone;
        if (zone is { Length: >= 4 })
            return new[] { zone[0], zone[3] };  // left, and top

        // With no zone and no anchor, the fallback [0, 1] is the sheet's top-left corner in
        // normalized units.
        return carried.NormalizedAnchor ?? new[] { 0d, 1d };
    }

    /// <summary>
    /// Seats the table's corner at the recorded anchor, clear of the format's
    /// keep-outs and the other tables on the sheet.
    /// </summary>
    private static void Seat(CarriedTableSheet sheet, string reference, CarriedTable carried, ITableAnnotation table, SheetOutcome run)
    {
        // Without a recorded anchor the table is left where the insert put it, and no obstacle
        // check is made.
        if (carried.NormalizedAnchor is not { Length: >= 2 } anchor)
            return;

        var (x, y) = SheetGeometry.ToSheetMetres(anchor, sheet.SheetW, sheet.SheetH);
        var moveNotes = new List<string>();
        // Placement notes are collected in a list and passed on as warnings after seating, so they
        // are kept rather than dropped.
        SheetTablePlacement.SeatCornerAt(table, $"{carried.Label} of {reference}", TableAnchors.NameOf(TableAnchors.OfRecorded(carried.AnchorType)), new[] { x, y },
            sheet.SheetW, sheet.SheetH, Obstacles(sheet, carried, seated: table), moveNotes);

        foreach (var mislaid in moveNotes) run.Warn(mislaid);
    }

    /// <summary>
    /// Everything the placement guard defends: the format's keep-outs, and the
    /// tables already on the sheet — other than this one.
    /// </summary>
    private static List<double[]> Obstacles(CarriedTableSheet sheet, CarriedTable carried, ITableAnnotation seated) => FormatObstacles(sheet, carried)
        .Concat(DrawingTableEditOps.TablesOnCurrentSheet(sheet.Drawing)
            .Where(other => !ReferenceEquals(other.Table, seated) && !SameTable(other.Table, seated))
            .Select(other => BoxOf(sheet, other.Table))
            .OfType<double[]>())
        .ToList();

    /// <summary>
    /// The stock format's placement keep-outs; without it, the plan's keep-outs
    /// that do not overlap the table's own recorded zone.
    /// </summary>
    private static IEnumerable<double[]> FormatObstacles(CarriedTableSheet sheet, CarriedTable carried) => sheet.StockFormatAttached
        ? GenerationKeepOuts.BuildPlacementKeepOuts(true, sheet.SheetPlan.Size, sheet.SheetW, sheet.SheetH, sheet.Plan, false) ?? []
        : (sheet.Plan.KeepOuts ?? []).Select(zone => zone.NormalizedBbox)
            .Where(box => box.Length >= 4 && (carried.NormalizedZone is not { } claim || !RectGeometry.Intersect(box, claim)))
            .Select(box => Metres(sheet, box));

    /// <summary>A table already seated may be the very one being moved.</summary>
    private static bool SameTable(ITableAnnotation a, ITableAnnotation b)
    {
        string name = TableRead.Name(a);
        // An unnamed table is never treated as the same table, so two unnamed tables are never
        // mistaken for one another.
        return name.Length > 0 && string.Equals(name, TableRead.Name(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A table's sheet footprint in metres, read back out of SOLIDWORKS.</summary>
    private static double[]? BoxOf(CarriedTableSheet sheet, ITableAnnotation table)
    {
        // A position that could not be read, or is too short, makes this table skip obstacle duty
        // instead of stopping the seat.
        if (ComRead.Attempt("IAnnotation.GetPosition", () => ((IAnnotation)table.GetAnnotation())?.GetPosition() as double[])
                .Value is not { Length: >= 2 } seat) return null;
        if (SheetTablePlacement.FootprintNormalized(table, seat, sheet.SheetW, sheet.SheetH) is not { } normalized) return null;

        return Metres(sheet, normalized);
    }

    /// <summary>A normalized box scaled to the sheet, in metres.</summary>
    private static double[] Metres(CarriedTableSheet sheet, double[] normalized)
        => new[] { normalized[0] * sheet.SheetW, normalized[1] * sheet.SheetH, normalized[2] * sheet.SheetW, normalized[3] * sheet.SheetH };

    // --- shared -----------------------------------------------------------------

    /// <summary>
    /// A table's data rows: its rows less the header, and less the title when
    /// the title is shown.
    /// </summary>
    private static int DataRows(ITableAnnotation table)
    {
        // An unreadable row count becomes 0 and an unreadable title flag becomes false, so the
        // result can be -1; callers check for <= 0.
        int rows = TableRead.RowCount(table).ValueOr(0);
        bool titled = ComRead.Attempt("ITableAnnotation.TitleVisible", () => table.TitleVisible).ValueOr(false);

        // A cut list's rows are its parts and its header; title's separate.
        return rows - 1 - (titled ? 1 : 0);
    }

    private static ITableAnnotation? Single(IDrawingDoc drawing, string kind)
    {
        var tables = DrawingTableEditOps.TablesOnCurrentSheet(drawing)
            .Where(table => DrawingTableKinds.Is(table.Kind, kind)).ToList();

        return tables.Count == 1 ? tables[0].Table : null;
    }

    private static string? OnlyPartial(CarriedTableSheet sheet, string kind)
        => DrawingTableEditOps.TakeBack(sheet.Doc, sheet.Drawing, kind, "a carried table that did not read back whole");
}
