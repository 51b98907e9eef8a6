using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Lays back a general table at the reference's position with the reference's rows and columns,
/// merges the reference's merged ranges, writes its cells in and logs how the result compares
/// with the reference before sizing and seating the table.
/// </summary>
internal static class ReplicaGeneralTable
{
    private const string Phase = "tables";
    private const string NoTableTemplate = "";
    private const bool PlacedByPosition = false;

    public static void Build(ReplicaContext context, DdmTable reference)
    {
        string label = ReplicaTables.Label(reference);
        var at = reference.PositionM;
        // Both coordinates are read below, so a position with fewer than two values is a miss; a
        // zero row or column count would give no table to fill.
        if (at == null || at.Length < 2 || reference.RowCount <= 0 || reference.ColumnCount <= 0)
        {
            context.Log.Missed(Phase, label, "the reference records no position or no rows and columns for it");
            return;
        }

        // The document is put back into sheet editing before the table is made.
        context.Drawing.EditSheet();
        // The table is placed at the reference's point and anchor rather than attached to
        // anything, with no template, at the reference's full row and column count.
        ComRead<ITableAnnotation> made = ComRead.Attempt("IModelDocExtension.InsertGeneralTableAnnotation",
            () => context.Doc.Extension.InsertGeneralTableAnnotation(
                PlacedByPosition, at[0], at[1], (int)ReplicaTables.AnchorOf(reference), NoTableTemplate,
                reference.RowCount, reference.ColumnCount));
        ITableAnnotation? table = made.Value;
        if (table == null)
        {
            context.Log.Missed(Phase, label, "InsertGeneralTableAnnotation gave no table (" + made.Describe() + ")");
            return;
        }

        // Recorded before any cell is written, so a later failure in this step still leaves the
        // table findable by the reference's id.
        context.DrawnTables[reference.Id] = table;
        IReadOnlyList<TableRange> ranges = TableMerges.Ranges(reference.MergedCells ?? new List<DdmMergedCell>());
        // Merging comes before writing so that a hidden cell can be skipped by the same ranges; a
        // copy is made so later findings can be added to it.
        var held = TableMerges.Apply(table, ranges).ToList();
        Write(table, reference, ranges);
        held.AddRange(Differences(table, reference));
        held.AddRange(Unread(reference));
        // The table's own counts are read back, since the table SolidWorks made may not match the
        // counts asked for.
        if (table.RowCount != reference.RowCount || table.ColumnCount != reference.ColumnCount)
        {
            held.Add("its shape differs");
        }
        context.Log.Outcome(Phase, label,
            $"{table.RowCount}x{table.ColumnCount} of the reference's {reference.RowCount}x{reference.ColumnCount}, " +
            $"its cells that print as written and {ranges.Count} merged range(s) compared with the reference's",
            held);
        // Which of the two sizing paths runs depends only on whether the reference's links settle.
        if (ReplicaTableLinks.Settles(reference))
        {
            ReplicaTableSize.Write(context, table, reference);
        }
        else
        {
            ReplicaTableSize.Apply(context, table, reference);
        }
        ReplicaTables.Seat(context, table, reference);
    }

    /// <summary>
    /// Every cell the reference read is written into the table by its row and column, a blank
    /// cell as blank. A cell a merged range hides is not written.
    /// </summary>
    private static void Write(ITableAnnotation table, DdmTable reference, IReadOnlyList<TableRange> ranges)
    {
        foreach ((int row, int column) in ReadCells(table, reference))
        {
            // Text written into a cell a merge covers would not print, and could overwrite what
            // the merged range shows.
            if (ranges.Any(range => range.Hides(row, column)))
            {
                continue;
            }
            TableCellText.Write(table, row, column, reference.Rows[row][column]);
        }
    }

    /// <summary>
    /// Every cell read back from the table against the reference: whether it holds and prints the
    /// reference's text, and, where the reference recorded its merged cells, whether its merging
    /// agrees with them.
    /// </summary>
    private static IEnumerable<string> Differences(ITableAnnotation table, DdmTable reference)
    {
        // Left null when the reference recorded no merged cells, so merging is then not compared
        // at all, rather than every cell being expected to be unmerged.
        HashSet<(int Row, int Column)>? intended = reference.MergedCells?
            .Select(cell => (cell.Row, cell.Column)).ToHashSet();
        var found = new List<string>();
        foreach ((int row, int column) in ReadCells(table, reference))
        {
            string? misprinted = Misprinted(table, reference, row, column);
            if (misprinted != null)
            {
                found.Add(misprinted);
            }
            // Matches only where the reference recorded merges; merged is then true for a recorded
            // cell and false for any other.
            if (intended?.Contains((row, column)) is bool merged && IsMerged(table, row, column) != merged)
            {
                found.Add($"[{row}, {column}] {(merged ? "stays unmerged" : "is merged")} unlike the reference's");
            }
        }
        return ReplicaLog.Shown(found, "cell difference(s)");
    }

    /// <summary>
    /// What the cell holds against the text the reference has it holding, and — where the
    /// reference's read shows how the cell prints — how it prints. A cell whose text is a link is
    /// not compared.
    /// </summary>
    private static string? Misprinted(ITableAnnotation table, DdmTable reference, int row, int column)
    {
        string intended = reference.Rows[row][column];
        // Link text prints something other than the text itself, so comparing the two would always
        // report a difference.
        if (ReplicaTableLinks.Links(intended))
        {
            return null;
        }
        string written = TableCellText.Written(table, row, column).Value ?? "";
        // Surrounding whitespace is ignored but case is not; a cell that cannot be read back
        // counts as empty text.
        if (!string.Equals(written.Trim(), intended.Trim(), StringComparison.Ordinal))
        {
            return $"[{row}, {column}] reads '{written}' not '{intended}'";
        }
        // The printed form is only compared where the reference's displayed rows reach this cell,
        // since a row can be shorter or missing.
        if (reference.DisplayedRows is not { } displayed
            || row >= displayed.Count || column >= displayed[row].Count)
        {
            return null;
        }
        var printed = TableCellText.Printed(table, row, column);
        return printed.Value is not { } shows
            ? $"[{row}, {column}] could not be read back as it prints ({printed.Describe()})"
            : !PrintedText.Same(shows, displayed[row][column])
                ? $"[{row}, {column}] prints '{shows}' where the reference prints '{displayed[row][column]}'"
                : null;
    }

    /// <summary>
    /// Where the reference's read falls short of the table's size: fewer rows or columns read than
    /// it has, or no merged cells recorded.
    /// </summary>
    private static IEnumerable<string> Unread(DdmTable reference)
    {
        if (reference.RowsTruncated || reference.Rows.Count < reference.RowCount)
        {
            yield return $"the reference read stops at {reference.Rows.Count} of its {reference.RowCount} rows, so the rest stand empty";
        }
        // The shortest row read decides, so one short row is enough to report columns as unread;
        // no rows means no column report.
        if (reference.Rows.Count > 0 && reference.Rows.Min(row => row.Count) is var read && read < reference.ColumnCount)
        {
            yield return $"the reference read stops at {read} of its {reference.ColumnCount} columns, so the rest stand empty";
        }
        if (reference.MergedCells == null)
        {
            yield return "the reference read records no merged cells, so any it merges are not merged here";
        }
    }

    /// <summary>
    /// Bounded by both what was read and what the table has, so a short read or a table smaller
    /// than asked for never indexes past either.
    /// </summary>
    private static IEnumerable<(int Row, int Column)> ReadCells(ITableAnnotation table, DdmTable reference)
    {
        for (int row = 0; row < Math.Min(reference.Rows.Count, table.RowCount); row++)
        {
            for (int column = 0; column < Math.Min(reference.Rows[row].Count, table.ColumnCount); column++)
            {
                yield return (row, column);
            }
        }
    }

    private static bool IsMerged(ITableAnnotation table, int row, int column)
    {
        // IsCellMerged fills these with the merge's extent; only its result is used, and a failed
        // read counts as unmerged.
        var (withRow, withColumn) = (row, column);
        return ComRead.Attempt("ITableAnnotation.IsCellMerged",
            () => table.IsCellMerged(row, column, ref withRow, ref withColumn)).ValueOr(false);
    }
}
