using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The verification of what the agent was asked to place around the sheet: every planned
/// table must be on it once the drawing has been written.
/// </summary>
internal static class PlannedTablesOnTheSheet
{
    /// <summary>
    /// Report every planned table that is not on the current sheet. A table the run has already
    /// reported on is accounted for and is not double-reported.
    /// </summary>
    public static void Verify(IDrawingDoc drawing, DrawingPlan plan, SheetOutcome run)
    {
        // Tables the run has already reported on are dropped first, so a table is never reported
        // twice and the sheet is not read at all when nothing is left.
        var unaccounted = Planned(plan).Where(table => !run.TableSaid(table.Kind)).ToList();
        if (unaccounted.Count == 0) return;
        // Kinds are compared ignoring case, so "BOM" on the sheet accounts for a planned "bom".
        var onTheSheet = DrawingTableEditOps.TablesOnCurrentSheet(drawing)
            .Select(table => table.Kind)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var table in unaccounted.Where(table => !onTheSheet.Contains(table.Kind)))
            run.TableLeftOff(table.Kind,
                $"{table.Label}: it is not on the sheet once the drawing was written — add it in SolidWorks before releasing");
    }

    /// <summary>
    /// The BOM is planned both as a carried table and as plan.Bom; DistinctBy keeps the first, the
    /// carried label, so it is reported only once.
    /// </summary>
    private static IEnumerable<PlannedTable> Planned(DrawingPlan plan)
    {
        var fromTables = plan.CarriedTables?.Tables.Select(table =>
            new PlannedTable(table.Kind, $"{table.Label} of {plan.CarriedTables!.Reference}")).ToList() ?? [];
        // A plan with no Bom adds nothing, so only carried tables are checked.
        var bom = plan.Bom is null ? [] : new[] { new PlannedTable("bom", $"the {CarriedTableNouns.Of("bom")}") };
        return fromTables.Concat(bom).DistinctBy(table => table.Kind, StringComparer.OrdinalIgnoreCase);
    }

    private sealed record PlannedTable(string Kind, string Label);
}
