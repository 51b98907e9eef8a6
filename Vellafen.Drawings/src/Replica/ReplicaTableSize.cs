using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The title, the separate cell formats and the proportions of the reference's tables — the three
/// things what a BOM or revision table reads like is made of.
///
/// <para><c>ITableAnnotation</c> exposes its title as a property but its cell formats one cell at
/// a time, so the two are held apart and audited apart: neither half's result is the other's.</para>
/// </summary>
internal static class ReplicaTableSize
{
    /// <summary>
    /// Logged as the phase of every outcome this class reports, so it has to match the phase the
    /// table elements run under.
    /// </summary>
    private const string Phase = "tables";

    private const string ListSeparator = ", ";
    private const string Asks = "the reference asks";
    private const string ProblemSeparator = "; ";

    private const string KeptOnTheDocuments =
        "uses the document's text format where the reference's keeps its own";

    private const string KeptItsOwn =
        "keeps its own text format where the reference's uses the document's";

    /// <summary>
    /// The flag SetCellTextFormat takes: true means the cell follows the document's text format,
    /// false means it keeps its own.
    /// </summary>
    private const bool DocumentFormat = true;
    private const bool CellsOwnFormat = false;

    /// <summary>The audit's name for a table's size: the table's label and "size".</summary>
    public static string Element(DdmTable reference) => ReplicaTables.Label(reference) + " size";

    /// <summary>
    /// Writes the title, the cell formats and the proportions without reporting what they came to.
    /// </summary>
    public static void Write(ReplicaContext context, ITableAnnotation table, DdmTable reference) =>
        Size(context, table, reference);

    /// <summary>
    /// Writes the same things as Write, then reads back the widths and heights and logs one outcome
    /// for the table, with its problems.
    /// </summary>
    public static void Apply(ReplicaContext context, ITableAnnotation table, DdmTable reference)
    {
        // The sizes have to be written before they are read back, because Held reads SolidWorks'
        // current column widths and row heights.
        var sizing = Size(context, table, reference);

        // What SolidWorks kept of what was asked — what the widths and heights come to is what any
        // reader reads next.
        var widths = Held(sizing.Widths, table.GetColumnWidth);
        var heights = Held(sizing.Heights, table.GetRowHeight);

        // A null entry means that check found nothing, and OfType<string> drops it, so an empty
        // list means the table came out as asked.
        var shouldNot = new[]
        {
            sizing.Formats.Problem,
            Shape(TableSizeWriter.Columns, table.TotalColumnCount, reference.ColumnWidthsM.Count,
                "only as many take the reference's widths"),
            Shape(TableSizeWriter.Rows, table.TotalRowCount, reference.RowHeightsM.Count,
                heights.Count > 0
                    ? "its body rows take the reference's median height"
                    : "its rows keep SolidWorks' heights"),
            TableSizeWriter.Off(TableSizeWriter.Columns, widths, Asks),
            TableSizeWriter.Off(TableSizeWriter.Rows, heights, Asks),
        }.OfType<string>().ToList();

        context.Log.Outcome(Phase, Element(reference),
            $"{sizing.Formats.Count} own cell text format(s), " +
            $"{widths.Count} column width(s) and {heights.Count} row height(s) of the reference",
            shouldNot);
    }

    /// <summary>
    /// The writing share of the apply: the title, then the cell formats and the proportions.
    /// </summary>
    private static Sizing Size(ReplicaContext context, ITableAnnotation table, DdmTable reference)
    {
        // The title goes first, ahead of the cell formats and sizes.
        Title(table, reference);
        return new Sizing(
            CellFormats(table, reference, context.Reference),
            TableSizeWriter.Widths(table, reference.ColumnWidthsM),
            TableSizeWriter.Heights(table, reference.RowHeightsM,
                reference.TitleVisible.GetValueOrDefault()));
    }

    /// <summary>
    /// What the reference's row heights become on a table of this many rows.
    /// </summary>
    public static IReadOnlyList<double?> RowHeights(DdmTable reference, int rows) =>
        TableSizeWriter.RowHeights(reference.RowHeightsM, reference.TitleVisible.GetValueOrDefault(), rows);

    /// <summary>
    /// The title the reference showed, shown. An empty title, or one the reference hid, is not
    /// written.
    /// </summary>
    private static void Title(ITableAnnotation table, DdmTable reference)
    {
        var title = reference.Title;
        // Only an explicit false hides the title. A null TitleVisible still writes a non-empty
        // title, the same way Size treats a null as false.
        if (string.IsNullOrEmpty(title) || reference.TitleVisible == false)
        {
            return;
        }

        // The visibility goes after the title it would show.
        table.Title = title;
        // Setting TitleVisible to true only after Title is set means the table is never left
        // showing an empty title.
        table.TitleVisible = true;
    }

    /// <summary>
    /// Applies each cell's own text format — which font of the character formatting is its own —
    /// and reports what SolidWorks refused and what it otherwise came to.
    /// </summary>
    private static Formatted CellFormats(ITableAnnotation table, DdmTable reference,
        DrawingDocumentModel read)
    {
        var own = reference.OwnCellFormats;
        // Null means the formats were never read, which is not the same as an empty list. An empty
        // list still goes through the loop, and every cell is put back on the document's format.
        if (own == null)
        {
            return new Formatted(0, UnreadCellFormats(read, reference));
        }

        var rows = table.RowCount;
        var columns = table.ColumnCount;
        // Only TotalColumnCount and TotalRowCount go into Apply's Shape notes, so this shape
        // mismatch is reported here instead. It stays silent when the reference owns no cell
        // format.
        if (rows != reference.RowCount || columns != reference.ColumnCount)
        {
            // A table whose shape differs from the reference's has no cell-for-cell match, so no
            // format is written.
            return new Formatted(0, own.Count == 0
                ? null
                : $"the replica's cells are {rows}x{columns} where the reference's are " +
                  $"{reference.RowCount}x{reference.ColumnCount}, so none takes the reference's own text format");
        }

        // ToDictionary throws if the reference lists the same (row, column) twice.
        var wanted = own.ToDictionary(cell => (cell.Row, cell.Column), cell => cell.Format);

        var refused = new List<string>();
        var otherwise = new List<string>();
        // The loop is bounded by both the replica's shape and the reference's rows and column
        // titles, so a cell with no reference counterpart is never touched.
        for (var row = 0; row < Math.Min(rows, reference.Rows.Count); row++)
        {
            for (var column = 0; column < Math.Min(columns, reference.ColumnTitles.Count); column++)
            {
                // The loop variables are copied so the lambda captures this cell's indices.
                var r = row;
                var c = column;
                var cell = $"[{r}, {c}]";
                var message = ComRead
                    .Attempt("ITableAnnotation.SetCellTextFormat",
                        () => CellFormat(table, r, c, wanted.GetValueOrDefault((r, c))))
                    .Value;
                // A null result means SetCellTextFormat returned false. A failure inside Attempt
                // also lands here, because its Value is then null.
                if (message == null)
                {
                    refused.Add(cell);
                }
                else
                {
                    otherwise.AddRange(message.Select(problem => cell + " " + problem));
                }
            }
        }

        // The count is the number of cells the reference owns a format for, not the number
        // SolidWorks took.
        return new Formatted(own.Count, CellProblems(refused, otherwise));
    }

    /// <summary>
    /// Why the reference's own cell text formats are missing: the reason the reference did not
    /// read them, or null where nothing says.
    /// </summary>
    private static string? UnreadCellFormats(DrawingDocumentModel read, DdmTable reference)
    {
        var unread = read.UnreadBecause(DdmReadSubjects.CellFormatsOf(reference));
        return unread == null
            ? null
            : "the reference's cell text formats were not read (" + unread + "), " +
              "so every cell keeps the format SolidWorks gives it";
    }

    /// <summary>
    /// One cell's text format: the reference's own, or the document's where the reference's cell
    /// owns none. Null where SolidWorks refused the set; otherwise what it came to differently.
    /// </summary>
    private static IReadOnlyList<string>? CellFormat(ITableAnnotation table, int row, int column,
        DdmTextFormat? own)
    {
        if (own == null)
        {
            // A cell that already follows the document's format is left unwritten, to avoid a
            // SetCellTextFormat call that changes nothing.
            if (table.GetCellUseDocTextFormat(row, column))
            {
                return Array.Empty<string>(); // already uses the document's text format
            }

            // The cell's current format is passed back in with the flag, so only the "use the
            // document's" switch changes.
            if (!table.SetCellTextFormat(row, column, DocumentFormat, table.GetCellTextFormat(row, column)))
            {
                return null;
            }

            // A true return is checked by reading back, because SetCellTextFormat can succeed and
            // still leave the cell on its own format.
            return table.GetCellUseDocTextFormat(row, column)
                ? Array.Empty<string>()
                : [KeptItsOwn];
        }

        // DdmTextFormats.Write changes previous in place, so the object passed to
        // SetCellTextFormat carries the reference's values.
        var previous = table.GetCellTextFormat(row, column);
        var values = DdmTextFormats.Write(previous, own);
        if (!table.SetCellTextFormat(row, column, CellsOwnFormat, previous))
        {
            return null;
        }

        var kept = table.GetCellUseDocTextFormat(row, column) ? KeptOnTheDocuments : null;
        // NotHeld compares what was written with what SolidWorks reads back afterwards. Either
        // note may be null and gets dropped.
        return new[] { kept, DdmTextFormats.NotHeld(values, table.GetCellTextFormat(row, column), own) }
            .OfType<string>()
            .ToList();
    }

    /// <summary>The two ways a whole table's refusals say something, as one note per table.</summary>
    private static string? CellProblems(IReadOnlyCollection<string> refused, IReadOnlyCollection<string> otherwise)
    {
        var problems = new List<string>();
        if (refused.Count > 0)
        {
            problems.Add("SetCellTextFormat refused cell(s) " +
                         string.Join(ListSeparator, ReplicaLog.Shown(refused, "cell(s)")));
        }

        if (otherwise.Count > 0)
        {
            problems.Add(string.Join(ProblemSeparator, ReplicaLog.Shown(otherwise, "cell text format difference(s)")));
        }

        // Refusals come before differences, so a log line leads with the harder failure.
        return problems.Count > 0 ? string.Join(ProblemSeparator, problems) : null;
    }

    /// <summary>
    /// What SolidWorks holds for each column or row asked for, held with what was asked.
    /// </summary>
    private static List<TableSizeWriter.Sized> Held(IEnumerable<TableSizeWriter.Asked> asked,
        Func<int, double> read) =>
        asked.Select(size => new TableSizeWriter.Sized(size.Index, size.Wanted, read(size.Index))).ToList();

    /// <summary>
    /// A count the replica's table did not end up with where the reference's has one.
    /// </summary>
    private static string? Shape(TableSizeWriter.Axis axis, int replica, int reference, string consequence) =>
        reference > 0 && replica != reference
            ? $"the replica has {replica} {axis.Noun}(s) where the reference has {reference}, so {consequence}"
            : null;

    /// <summary>
    /// What the formats half of the apply came to: how many cells carried the reference's own
    /// text format, and the one problem note, or null where there is none.
    /// </summary>
    private readonly record struct Formatted(int Count, string? Problem);

    /// <summary>
    /// What the writing of the apply came to, as one value.
    /// </summary>
    private sealed record Sizing(
        Formatted Formats,
        List<TableSizeWriter.Asked> Widths,
        List<TableSizeWriter.Asked> Heights);
}
