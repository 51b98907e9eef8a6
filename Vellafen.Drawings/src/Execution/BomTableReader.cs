using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Measured reads of a SOLIDWORKS bill-of-materials table.
/// </summary>
internal static class BomTableReader
{
    /// <summary>The column the item numbers are in: SOLIDWORKS puts them first.</summary>
    public const int ItemColumn = 0;

    /// <summary>
    /// Shared by every read that needs the ITableAnnotation view, so a BOM that fails the cast
    /// reports the same diagnostic from each.
    /// </summary>
    private const string NotATable = "the BOM is not a table annotation";

    /// <summary>The feature that builds the table, or the diagnostic.</summary>
    public static ComRead<IBomFeature> Feature(IBomTableAnnotation bom) =>
        ComRead.Attempt("IBomTableAnnotation.BomFeature", () => bom.BomFeature);

    /// <summary>The name given at creation; empty when it could not be read.</summary>
    public static string Name(IBomTableAnnotation bom) =>
        Feature(bom).Value is { } feature
            ? ComRead.Attempt("IBomFeature.Name", () => Supplied.Text(feature.Name)).Value ?? ""
            : "";

    /// <summary>The kind of table, or the diagnostic.</summary>
    public static ComRead<int> TableType(IBomFeature feature) =>
        ComRead.Attempt("IBomFeature.TableType", () => feature.TableType);

    /// <summary>Whether this is a cut list.</summary>
    public static ComRead<bool> DetailedCutList(IBomFeature feature) =>
        ComRead.Attempt("IBomFeature.DetailedCutList", () => feature.DetailedCutList);

    /// <summary>How an indented list numbers its levels.</summary>
    public static ComRead<int> NumberingType(IBomFeature feature) =>
        ComRead.Attempt("IBomFeature.NumberingTypeOnIndentedBOM",
            () => feature.NumberingTypeOnIndentedBOM);

    /// <summary>How many rows the table has, or the diagnostic.</summary>
    public static ComRead<int> RowCount(IBomTableAnnotation bom) =>
        bom is ITableAnnotation table
            ? ComRead.Attempt("ITableAnnotation.RowCount", () => table.RowCount)
            : ComRead<int>.Unsupported("ITableAnnotation.RowCount", NotATable);

    /// <summary>How many columns the table has, or the diagnostic.</summary>
    public static ComRead<int> ColumnCount(IBomTableAnnotation bom) =>
        bom is ITableAnnotation table
            ? ComRead.Attempt("ITableAnnotation.ColumnCount", () => table.ColumnCount)
            : ComRead<int>.Unsupported("ITableAnnotation.ColumnCount", NotATable);

    /// <summary>
    /// The text at a row and column. Read back at the same place it was written,
    /// so it is what was set even where the drawing shows more than it can hold.
    /// </summary>
    public static ComRead<string> Cell(IBomTableAnnotation bom, int row, int column) =>
        bom is not ITableAnnotation table
            ? ComRead<string>.Unsupported("ITableAnnotation.Text2", NotATable)
            : ComRead.Attempt("ITableAnnotation.Text2", () =>
                table.get_Text2(row, column, false) ?? "");

    /// <summary>The property column <paramref name="column"/> reads, or empty.</summary>
    public static ComRead<string> ColumnCustomProperty(IBomTableAnnotation bom, int column) =>
        ComRead.Attempt("IBomTableAnnotation.GetColumnCustomProperty",
            () => bom.GetColumnCustomProperty(column) ?? "");

    /// <summary>The kind <paramref name="column"/> displays, or the diagnostic.</summary>
    public static ComRead<int> ColumnType(ITableAnnotation table, int column) =>
        ComRead.Attempt("ITableAnnotation.GetColumnType", () => table.GetColumnType(column));

    /// <summary>
    /// The kind one column displays, from how it was set up.
    /// </summary>
    public static BomColumnKind? ColumnKind(IBomTableAnnotation bom, int column) =>
        BomColumnKind.Read(
            bom is ITableAnnotation table ? ColumnType(table, column).OrNull() : null,
            ColumnCustomProperty(bom, column).Value);

    /// <summary>The components a row is built from, or the diagnostic.</summary>
    public static ComRead<IReadOnlyList<string>> RowComponents(IBomTableAnnotation bom, int row) =>
        ComRead.Attempt<IReadOnlyList<string>>("IBomTableAnnotation.GetComponents2", () =>
            (bom.GetComponents2(row, "") as object[] ?? [])
                .OfType<IComponent2>()
                .Select(component => ComRead.Attempt("IComponent2.Name2",
                        () => component.Name2).ValueOr("")
                )
                .Where(name => name.Length > 0)
                .ToList());

    /// <summary>One row's identity, or the diagnostic.</summary>
    public static ComRead<RowIdentity> RowIdentityOf(IBomTableAnnotation bom, int row) =>
        ComRead.Attempt("IBomTableAnnotation.GetModelPathNames", () =>
            {
                // The out parameters can come back null, and the returned value may not be an
                // object array; the cast yields null in that case rather than throwing.
                var paths = bom.GetModelPathNames(row, out string item, out string part)
                    as object[];
                // Null item or part text becomes empty, and a missing path array counts as zero
                // paths, so callers never see null in a RowIdentity.
                return new RowIdentity(item ?? "", part ?? "", paths?.Length ?? 0);
            }
        );

    /// <summary>
    /// Every row's item number, in the order the table lists them, or the shortfall.
    /// </summary>
    public static ComRead<IReadOnlyList<string>> ItemNumbers(IBomTableAnnotation bom)
    {
        // Without a row count there is nothing to walk, so the count's own source and diagnostic
        // are passed up.
        ComRead<int> rows = RowCount(bom);
        if (!rows.IsMeasured)
            return ComRead<IReadOnlyList<string>>.Unread(rows.Source, rows.Diagnostic ?? "");

        var numbers = new List<string>();
        // Starts below the heading rows, so a table of one row gives an empty list rather than a
        // list holding a column title.
        for (int row = BomTableRows.HeaderRows; row < rows.Value; row++)
        {
            ComRead<string> cell = Cell(bom, row, ItemColumn);
            // All or nothing: the first unreadable cell ends the walk and its diagnostic replaces
            // the partial list, so a caller never compares balloons against a truncated list.
            if (!cell.IsMeasured)
                return ComRead<IReadOnlyList<string>>.Unread(cell.Source, cell.Diagnostic ?? "");
            numbers.Add(cell.Value);
        }
        return ComRead<IReadOnlyList<string>>.Measured(numbers, "ITableAnnotation.Text2");
    }

    /// <summary>
    /// The table as the drawing holds it, read from the live object: its title,
    /// where it is anchored, where it is, and each column's title and what fills it.
    /// </summary>
    public static RemovedBom? AsRemoved(IBomTableAnnotation bom)
    {
        // No feature means there is no table type or cut-list flag to rebuild from, so the table
        // is not described at all.
        if (bom is not ITableAnnotation table || Feature(bom).Value is not { } feature)
            return null;

        ComRead<int> type = TableType(feature);
        ComRead<int> numbering = NumberingType(feature);
        ComRead<bool> cutList = DetailedCutList(feature);
        ComRead<IReadOnlyList<string>> titles = HeaderTitles(bom);
        ComRead<int> anchor = ComRead.Attempt("ITableAnnotation.AnchorType",
            () => table.AnchorType);
        ComRead<double[]> position = ComRead.Attempt("IAnnotation.GetPosition",
            () => ((IAnnotation)table.GetAnnotation())?.GetPosition() as double[]);
        // Numbering is the only read allowed to fail here; the others have no default. The
        // position needs at least x and y.
        if (!type.IsMeasured || !cutList.IsMeasured || !anchor.IsMeasured
            || titles.Value is not { } everyTitle
            || position.Value is not { Length: >= 2 } at)
            return null;

        // The column index is taken before untitled columns are dropped, so kinds and sizes are
        // read from the table's real columns. For example, titles "ITEM", "" and "QTY" keep
        // columns 0 and 2.
        var titled = everyTitle
            .Select((title, column) => (Title: title.Trim(), Column: column))
            .Where(entry => entry.Title.Length > 0)
            .ToList();
        var columns = titled
            .Select(entry => new BomColumnWant(entry.Title, ColumnKind(bom, entry.Column)))
            .ToList();

        // When the numbering read fails, the shape falls back to flat numbering.
        BomTableShape shape = new(
            (swBomType_e)type.Value,
            (swNumberingType_e)(numbering.IsMeasured ? numbering.Value
                : (int)swNumberingType_e.swNumberingType_Flat),
            cutList.Value,
            columns);

        // Only x and y are kept from the position, even if the read returns more values.
        return new RemovedBom(
            shape,
            (swBOMConfigurationAnchorType_e)anchor.Value,
            [at[0], at[1]],
            TableSizeReader.Of(table, titled.Select(entry => entry.Column)));
    }

    /// <summary>The title sitting over each column, or the shortfall.</summary>
    public static ComRead<IReadOnlyList<string>> HeaderTitles(IBomTableAnnotation bom)
    {
        // Like ItemNumbers, this is all or nothing: one unread title returns the diagnostic
        // instead of a short list.
        ComRead<int> columns = ColumnCount(bom);
        if (!columns.IsMeasured)
            return ComRead<IReadOnlyList<string>>.Unread(columns.Source, columns.Diagnostic ?? "");

        var titles = new List<string>();
        // The walk starts at column 0 and covers every column, including untitled ones, so list
        // index equals column index.
        for (int column = 0; column < columns.Value; column++)
        {
            ComRead<string> cell = Cell(bom, BomTableRows.TitleRow, column);
            if (!cell.IsMeasured)
                return ComRead<IReadOnlyList<string>>.Unread(cell.Source, cell.Diagnostic ?? "");
            titles.Add(cell.Value);
        }
        return ComRead<IReadOnlyList<string>>.Measured(titles, "ITableAnnotation.Text2");
    }

    /// <summary>One BOM row's identity: what the header columns cannot say.</summary>
    public readonly record struct RowIdentity(
        string Item,
        string PartName,
        int ModelPaths);
}
