using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Replica;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Blank rows in a drawing's revision table, added until the table has as many blank
/// body rows as the reference shows.
///
/// <para>A row is made with <c>ITableAnnotation::InsertRow</c>, after the table's current
/// last row. A sheet's revision table is <c>ISheet::RevisionTable</c>.</para>
/// </summary>
internal static class RevisionBlankRows
{
    /// <summary>The current sheet's revision table, if it has one.</summary>
    public static ITableAnnotation? OnTheSheet(IDrawingDoc drawing)
        => Contracts.ComRead.Attempt("ISheet.RevisionTable",
                () => (drawing.GetCurrentSheet() as ISheet)?.RevisionTable)
            .Value is { } revisions
            ? ReplicaTables.TableOf(revisions)
            : null;

    /// <summary>Brings the table up to the wanted number of blank body rows.</summary>
    /// <param name="size">The reference's table size, applied to the table once rows were added.</param>
    public static BlankRowsAdded Add(ITableAnnotation table, int wanted, TableSize size)
    {
        // Rows are read before anything is inserted, so the blank count reflects the table as the
        // reference is compared against.
        var before = LiveTableRows.Of(table);
        // A table whose header cannot be told from its rows has no body rows to count.
        if (before.BodyRows is not { } bodyRows)
            return new BlankRowsAdded(0,
                "its header could not be told from its rows, so no blank row was added");

        // Only blank body rows count: with wanted 3 and 1 blank row already present, 2 rows are
        // inserted.
        var blank = bodyRows.Count(row => TableBody.IsBlank(before.Rows[row]));
        var needed = wanted - blank;
        // A table with more blank rows than wanted is left as it is; nothing is deleted.
        if (needed <= 0) return new BlankRowsAdded(0, null);

        // Each row is inserted after the table's current last row; if one is refused,
        // the rows inserted so far are taken back.
        var countedFrom = TableRead.RowCount(table).ValueOr(0);
        // The row count is re-read each pass, so every row goes after the row inserted before it.
        for (var index = 0; index < needed; index++)
        {
            var last = TableRead.RowCount(table).ValueOr(0) - 1;
            var inserted = Contracts.ComRead.Attempt(
                "ITableAnnotation.InsertRow",
                () => table.InsertRow((int)swTableItemInsertPosition_e.swTableItemInsertPosition_After, last));
            if (!inserted.ValueOr(false))
            {
                // Rolls back to the count read before the loop, so a partial insert never stays
                // behind.
                TakeBack(table, countedFrom);
                return new BlankRowsAdded(0,
                    $"SOLIDWORKS refused a blank row ({inserted.WhyFalse()}), so it " +
                    $"shows {Counted.Of(blank, "blank row")} under its header where the reference shows {wanted}");
            }
        }

        // Without a reference size the new rows keep the template's height and no warning is
        // given.
        if (size is null) return new BlankRowsAdded(needed, null);

        // The new rows take the template's height; the reference's size is applied over them.
        var sized = Contracts.ComRead.Attempt(
            "ITableAnnotation.SetRowHeight",
            () => { TableSizeWriter.Apply(table, size); return true; });
        // A sizing failure still counts the rows as added; it only yields a warning.
        return new BlankRowsAdded(needed, Missing: null,
            Warning: sized.IsMeasured
                ? null
                : $"revision table: its blank rows keep the template's height ({sized.Describe()})");
    }

    /// <summary>Deletes rows from the bottom until the table is back to the count it had.</summary>
    private static void TakeBack(ITableAnnotation table, int rows)
    {
        // Stops at the first refused delete, so it can never loop forever on a row that will not
        // go.
        while (TableRead.RowCount(table).ValueOr(0) > rows)
        {
            var last = TableRead.RowCount(table).ValueOr(0) - 1;
            if (!Contracts.ComRead.Attempt(
                    "ITableAnnotation.DeleteRow2",
                    () => table.DeleteRow2(last, false)).ValueOr(false))
                break;
        }
    }
}

/// <summary>How many blank rows were added, why the rest could not be, and what did not fully take.</summary>
internal sealed record BlankRowsAdded(int Added, string? Missing, string? Warning = null);
