/*
 * Reads a table annotation into a TableRows: the column and row counts first, then each column's
 * type and title, then every cell's written text, row by row and column by column.
 */
namespace Vellafen.Drawings.Execution;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

// A table's cells, as the table annotation itself reports them.
internal static class LiveTableRows
{
    private const bool ReadWhole = false;

    public static TableRows Of(ITableAnnotation table)
    {
        // A count that cannot be read becomes 0, which leaves the lists below empty rather than
        // failing.
        var columns = TableRead.ColumnCount(table).ValueOr(0);
        var rowCount = TableRead.RowCount(table).ValueOr(0);
        // A column whose type cannot be read gets an empty string, so each list keeps one entry
        // per column, aligned with the titles and cells.
        var columnTypes = Enumerable.Range(0, columns)
            .Select(column => ComRead.Attempt("ITableAnnotation.GetColumnType",
                () => SwEnumNames.Of<swTableColumnTypes_e>(table.GetColumnType(column))).Value ?? "")
            .ToList();
        var columnTitles = Enumerable.Range(0, columns)
            .Select(column => ComRead.Attempt("ITableAnnotation.GetColumnTitle",
                () => (table.GetColumnTitle(column) ?? "").Trim()).Value ?? "")
            .ToList();

        // Unreadable cells become empty strings, so every row holds exactly one entry per column.
        var rows = Enumerable.Range(0, rowCount)
            .Select(row => (IReadOnlyList<string>)Enumerable.Range(0, columns)
                .Select(column => TableCellText.Written(table, row, column).ValueOr("").Trim())
                .ToList())
            .ToList();

        return new TableRows(columnTypes, columnTitles, rows, ReadWhole);
    }
}
