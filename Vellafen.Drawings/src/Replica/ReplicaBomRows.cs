using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;
using static Vellafen.Drawings.Replica.ReplicaLog;

namespace Vellafen.Drawings.Replica;

/// <summary>The physical structure of a replicated bill of materials, set from the reference's plan:
/// top-level rows whose bodies a differently named plan row composes are
/// <see cref="IBomTableAnnotation.Dissolve">dissolved</see>, the matched rows are
/// <see cref="ITableAnnotation.set_Text2">renumbered</see> to the plan's own item numbers, the rows the plan
/// lists nowhere are hidden and the table is sorted ascending by item. Rows are never added or deleted: the
/// part list stays exact, because it <i>is</i> the real table.</summary>
internal static class ReplicaBomRows
{
    private const string Phase = "tables";
    private const char ChildSeparator = '.';
    private const int ItemColumn = 0;
    private const int HeaderRow = 0;

    public static void Arrange(ReplicaContext context, IBomTableAnnotation bom, DdmTable reference, string label)
    {
        if (reference.Bom is not { } plan)
        {
            return;
        }
        var table = (ITableAnnotation)bom;
        // Only plan rows whose item starts with a digit take part; rows with a blank or
        // non-numeric item are neither matched nor kept, so their counterparts end up hidden.
        var wanted = plan.Rows.Where(row => IsItemNumber(row.Item)).ToList();
        // Dissolving must come first: it changes the rows, so the table is read again for
        // renumbering and again for hiding.
        var dissolved = Dissolve(context, bom, wanted);
        var renumbered = Renumber(bom, table, wanted, reference);
        // Read after renumbering so the match used for hiding sees the items as now written.
        var rows = Read(bom);
        var hidden = Hide(table, rows, Match(rows, wanted, reference));
        var sorted = Sort(bom);
        context.Log.Done(Phase, $"{label} matching", string.Join("; ", Read(bom).Select(
            row => $"{row.Index}:{row.Item} '{row.PartName}'")));
        context.Log.Done(Phase, $"{label} structure",
            $"{dissolved} row(s) dissolved, {renumbered} renumbered to the reference's items, {hidden} hidden, "
            + $"{(sorted ? "sorted by item" : "left in SolidWorks' order")}");
        ReplicaTableSize.Apply(context, table, reference);
    }

    private static List<Row> Read(IBomTableAnnotation bom)
    {
        var rowCount = BomTableReader.RowCount(bom).ValueOr(0);
        // Row 0 is the header, so data rows run from 1; a count of 0 or 1 yields no rows.
        return Enumerable.Range(1, Math.Max(0, rowCount - 1))
            .Select(index =>
            {
                var identity = BomTableReader.RowIdentityOf(bom, index).ValueOr(default);
                var columnCount = BomTableReader.ColumnCount(bom).ValueOr(0);
                var cells = Enumerable.Range(0, columnCount)
                    .Select(column => BomTableReader.Cell(bom, index, column).ValueOr("").Trim())
                    .ToList();
                return new Row(index,
                    (identity.Item ?? "").Trim(), identity.PartName ?? "",
                    BomTableReader.RowComponents(bom, index).ValueOr(Array.Empty<string>()), cells);
            })
            .ToList();
    }

    /// <summary>Dissolves top-level rows, bottom up, that no plan row names with the same part and bodies but
    /// whose bodies a top-level plan row of another part shares; returns how many were dissolved.</summary>
    private static int Dissolve(ReplicaContext context, IBomTableAnnotation bom, IReadOnlyList<DdmBomRow> wanted)
    {
        var dissolved = 0;
        // Bottom up, so dissolving a row does not shift the indices of rows still to be visited.
        foreach (var row in Read(bom).Where(row => IsTop(row.Item)).OrderByDescending(row => row.Index))
        {
            var sameRow = wanted.Any(w => SamePart(w.PartName, row.PartName)
                && Overlap(w.Components, row.Components));
            // A row is dissolved only when a top-level plan row of another part shares its bodies;
            // that plan row must list at least one body.
            var composedOf = wanted.Any(w => IsTop(w.Item) && !SamePart(w.PartName, row.PartName)
                && Overlap(w.Components, row.Components) && w.Components.Count > 0);
            if (sameRow || !composedOf)
            {
                continue;
            }
            if (bom.Dissolve(row.Index))
            {
                dissolved++;
            }
            else
            {
                context.Log.Approximate(Phase, "row " + row.Item,
                    "'" + row.PartName + "' could not be dissolved into its bodies");
            }
        }

        return dissolved;
    }

    /// <summary>Pairs each plan row with the observed row it lands on: the same way of being composed (a dot
    /// or not) and the same part or shared bodies, and among those the one whose cells agree most with what
    /// the reference printed, the same part counting one more. Several plan rows never share a row.</summary>
    private static Dictionary<DdmBomRow, int> Match(IReadOnlyList<Row> rows, IReadOnlyList<DdmBomRow> wanted,
        DdmTable reference)
    {
        var matched = new Dictionary<DdmBomRow, int>();
        var used = new HashSet<int>();
        foreach (var row in wanted)
        {
            // Plan rows are taken in plan order and each claims its best free row, so an earlier
            // plan row can take the row a later one would have scored higher on.
            var best = rows
                .Where(candidate => !used.Contains(candidate.Index)
                    && IsTop(candidate.Item) == IsTop(row.Item)
                    && (SamePart(row.PartName, candidate.PartName) || Overlap(row.Components, candidate.Components)))
                .Select(candidate => (Row: candidate,
                    Score: Agreement(CellsOf(reference, row), candidate.Cells)
                        + (SamePart(row.PartName, candidate.PartName) ? 1 : 0)))
                .OrderByDescending(pair => pair.Score)
                .FirstOrDefault();
            // The default tuple has a null row when no candidate qualifies; that plan row then
            // keeps no row.
            if (best.Row is null)
            {
                continue;
            }
            used.Add(best.Row.Index);
            matched[row] = best.Row.Index;
        }

        return matched;
    }

    /// <summary>What the extraction printed for the row's nominal row.</summary>
    private static IReadOnlyList<string> CellsOf(DdmTable reference, DdmBomRow row)
    {
        var cells = reference.Rows.ElementAtOrDefault(row.Row)?.Select(cell => cell.Trim()).ToList();
        return cells ?? new List<string>();
    }

    private static int Agreement(IReadOnlyList<string> wanted, IReadOnlyList<string> made)
    {
        // Skip(1) leaves out the item column, which renumbering rewrites; blank reference cells
        // never count, and Zip stops at the shorter list.
        return wanted.Zip(made).Skip(1).Count(pair =>
            pair.First.Length > 0 && string.Equals(pair.First, pair.Second, StringComparison.Ordinal));
    }

    /// <summary>Hides every row that no plan row landed on and returns how many were hidden.</summary>
    private static int Hide(ITableAnnotation table, IReadOnlyList<Row> rows, Dictionary<DdmBomRow, int> matched)
    {
        // Indices here count visible rows, as read from the table, so each is mapped to a total
        // index before hiding.
        var keep = matched.Values.ToHashSet();
        var hidden = rows
            .Where(row => !keep.Contains(row.Index))
            .Select(row => TotalIndexOf(table, row.Index))
            .Where(total => total >= 0)
            .ToList();
        foreach (var total in hidden)
        {
            table.set_RowHidden(total, true);
        }

        return hidden.Count;
    }

    /// <summary>A row's index among the table's <i>visible</i> rows mapped to its index among all rows, the
    /// coordinates <see cref="ITableAnnotation.set_RowHidden"/> is indexed by; -1 when there is none.</summary>
    private static int TotalIndexOf(ITableAnnotation table, int visible)
    {
        var seen = -1;
        // Walks every row, skipping hidden ones, so the visible index 0 is the first row not
        // hidden.
        for (var total = 0; total < table.TotalRowCount; total++)
        {
            if (table.get_RowHidden(total))
            {
                continue;
            }
            if (++seen == visible)
            {
                return total;
            }
        }

        return -1;
    }

    /// <summary>Sorts ascending by item, keeping the item numbers as written; false when the table offers no
    /// sort data or the sort fails.</summary>
    private static bool Sort(IBomTableAnnotation bom)
    {
        var data = bom.GetBomTableSortData();
        if (data is null)
        {
            return false;
        }
        data.set_ColumnIndex(ItemColumn, ItemColumn);
        data.set_Ascending(ItemColumn, true);
        data.SortMethod = 1;
        // Keeps the item numbers just written by renumbering instead of letting the sort reassign
        // them.
        data.DoNotChangeItemNumber = true;
        return bom.Sort(data);
    }

    /// <summary>The row heading a sub-item's block: the last row above it numbered as its parent item, or the
    /// row itself when it is a top item or no such row exists.</summary>
    private static int BlockHead(IReadOnlyList<Row> rows, int index)
    {
        var own = rows.First(candidate => candidate.Index == index);
        if (!own.Item.Contains(ChildSeparator))
        {
            return index;
        }

        // For "3.2" the parent is "3"; the check above has ruled out a missing separator.
        var parent = own.Item[..own.Item.IndexOf(ChildSeparator)];
        // Only rows above this one count, and the closest such row wins.
        return rows.LastOrDefault(candidate => candidate.Index < index && candidate.Item == parent)?.Index ?? index;
    }

    /// <summary>Renumbers every matched row whose item differs from the plan's, first writing a sub-item's
    /// parent number into the row heading its block; returns how many rows read back the plan's item.</summary>
    private static int Renumber(IBomTableAnnotation bom, ITableAnnotation table,
        IReadOnlyList<DdmBomRow> wanted, DdmTable source)
    {
        var renumbered = 0;
        var rows = Read(bom);
        // Matching is redone on a fresh read taken after dissolving, with rows not yet renumbered.
        foreach (var (row, index) in Match(rows, wanted, source))
        {
            var item = row.Item.Trim();
            if (!IsTop(item))
            {
                var head = BlockHead(rows, index);
                if (head != index)
                {
                    // The parent number is written into the heading row first so the sub-item is
                    // renumbered inside a block already numbered as its parent.
                    table.set_Text2(head, ItemColumn, false, item[..item.IndexOf(ChildSeparator)]);
                }
            }

            // An item already shown is skipped and not counted.
            if (string.Equals(BomTableReader.Cell(bom, index, ItemColumn).ValueOr("").Trim(), item, StringComparison.Ordinal))
            {
                continue;
            }
            table.set_Text2(index, ItemColumn, false, item);
            // Counted only when the cell reads back the plan's item, so a write that does not take
            // is not counted.
            if (string.Equals(BomTableReader.Cell(bom, index, ItemColumn).ValueOr("").Trim(), item, StringComparison.Ordinal))
            {
                renumbered++;
            }
        }

        return renumbered;
    }

    private static bool IsItemNumber(string? item) => item?.Trim() is { Length: > 0 } trimmed
        && char.IsDigit(trimmed[0]);

    private static bool IsTop(string? item) => item is { Length: > 0 } && !item.Contains(ChildSeparator);

    private static bool SamePart(string? left, string? right) =>
        string.Equals((left ?? "").Trim(), (right ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool Overlap(IReadOnlyCollection<string> left, IReadOnlyCollection<string> right) =>
        left.Intersect(right, StringComparer.OrdinalIgnoreCase).Any();

    private sealed record Row(int Index, string Item, string PartName, IReadOnlyList<string> Components,
        IReadOnlyList<string> Cells);
}
