namespace Vellafen.Drawings.Execution.Toolbox.Query;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;

/// <summary>The drawing's tables and their rows — bills of materials and the rest.</summary>
/* One line per table, plus one per data row so a question about a table's contents is answerable without refetching
   the table. A heading row is not emitted: the table line carries the column titles in `columns`. */
internal static class TablesTopic
{
    /// <summary>
    /// Each table line comes directly before its own rows.
    /// </summary>
    public static IEnumerable<QueryItem> Items(QueryScope scope) =>
        scope.Ddm.Tables.SelectMany(table => Rows(scope, table).Prepend(Item(scope, table)));

    /// <summary>
    /// When rows were cut short, rowsRead gives how many rows were actually read next to the full
    /// row count.
    /// </summary>
    static QueryItem Item(QueryScope scope, DdmTable table)
    {
        // The recorded type is mapped once and used for both the type field and the line's kind.
        var kind = TableAnnotationKind.OfRecorded(table.Type);
        return scope.OnSheet(new(QueryItemKinds.Table, scope.Handles.Of(table)), table.Sheet)
            .With("type", kind)
            .With("rows", QueryText.Count(table.RowCount))
            .When(table.RowsTruncated, "rowsRead", QueryText.Count(table.Rows.Count))
            .With("cols", QueryText.Count(table.ColumnCount))
            .With("corner", QueryText.Point(DdmTables.BoxM(table)))
            .With("size", QueryText.Size(table.WidthM, table.HeightM))
            .With("title", QueryText.FencedOrAbsent(table.Title))
            .With("columns", QueryText.Fenced(string.Join(QueryText.PartSeparator, table.ColumnTitles)))
            .As(kind);
    }

    /// <summary>
    /// The index is taken before headings are removed, so it stays the row's position in the table
    /// and matches the bill-of-materials row number.
    /// </summary>
    static IEnumerable<QueryItem> Rows(QueryScope scope, DdmTable table) =>
        table.Rows.Select((cells, index) => (Cells: cells, Index: index))
             .Where(row => !IsHeading(table, row.Cells))
             .Select(row => Row(scope, table, row.Cells, row.Index));

    /* A bill-of-materials row also names the components it lists. */
    static QueryItem Row(QueryScope scope, DdmTable table, IReadOnlyList<string> cells, int index)
    {
        // No bill of materials, or no entry for this row, leaves the component field off the line.
        var components = table.Bom?.Rows.FirstOrDefault(row => row.Row == index)?.Components;
        return scope.OnSheet(new(QueryItemKinds.Row), table.Sheet)
            .With("table", QueryText.Name(scope.Handles.Of(table).Value))
            .With("index", QueryText.Count(index))
            .With("cells", QueryText.Fenced(string.Join(QueryText.PartSeparator, cells)))
            .Optional("component", components is null ? null : QueryText.Names(components))
            .As(TableAnnotationKind.OfRecorded(table.Type));
    }

    /* The column-title row, or a title row whose only filled cell is the table's title. */
    static bool IsHeading(DdmTable table, IReadOnlyList<string> cells) =>
        cells.SequenceEqual(table.ColumnTitles)
        || (cells.Count > 0 && cells[0] == table.Title && cells.Skip(1).All(string.IsNullOrEmpty));
}
