/*
 * Sets a table's column widths and row heights from a `TableSize` and turns what SolidWorks
 * reports back into warning text. `Apply` writes the widths first and then the heights. The
 * heights come from `RowHeights`, which either maps one height to each row or spreads a median
 * over the body rows. `ApplyFrom` wraps `Apply` and adds a line about the width the table reached.
 * It adds a second line, built by `Off`, when rows came out taller than asked, and a third line
 * instead of both if SolidWorks throws a COM error.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using static Vellafen.Drawings.Reference.Ddm.DdmReader;
using static System.Linq.Enumerable;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Sets a table's column widths and row heights to the ones asked of it, and
/// reports the columns and rows SolidWorks did not set to the size asked.
/// </summary>
internal static class TableSizeWriter
{
    /// <summary>
    /// How rows are named, and what a table whose rows came out off is.
    /// </summary>
    public static readonly Axis Rows = new("row", "taller", "shorter");

    /// <summary>
    /// How columns are named, and what a table whose columns came out off is.
    /// </summary>
    public static readonly Axis Columns = new("column", "wider", "narrower");

    /// <param name="Index">The zero-based column or row it is.</param>
    /// <param name="Wanted">The size it asks for, in metres.</param>
    /// <param name="Set">The size SolidWorks set it to, in metres.</param>
    public readonly record struct Asked(int Index, double Wanted, double Set);

    /// <param name="Index">The zero-based column or row it is.</param>
    /// <param name="Wanted">The size asked of it, in metres.</param>
    /// <param name="Held">The size it came out at, in metres.</param>
    public readonly record struct Sized(int Index, double Wanted, double Held);

    /// <param name="Noun">What this axis calls its rows or its columns.</param>
    /// <param name="Larger">What an asked size that came out larger is.</param>
    /// <param name="Smaller">What an asked size that came out smaller is.</param>
    public readonly record struct Axis(string Noun, string Larger, string Smaller);

    // The rows above the body: the header alone, or a title row and the header.
    private const int HeaderOnly = 1;
    private const int TitleAndHeader = 2;

    // The table may change size when a column or row is set.
    private const int SizeCanChange = 0;

    // Millimetres, out to four decimal places.
    private const string MillimetreFormat = "0.####";

    // Between the two ends of a run of rows or columns, and between the runs
    // when they are not one unbroken run.
    private const string RunSeparator = "-";
    /// <summary>
    /// Joins separate runs in `Runs`; `RunSeparator` also sits between the two sizes that `Span`
    /// gives.
    /// </summary>
    private const string ListSeparator = ", ";

    /// <summary>
    /// Sets each column of a table to the width asked for it, and reports what
    /// SolidWorks set.
    /// </summary>
    /// <param name="widths">One width in metres for each column, in order;
    /// columns the table does not have are left to the template.</param>
    public static List<Asked> Widths(ITableAnnotation table, IReadOnlyList<double> widths)
    {
        // Each entry pairs the width asked with the value `SetColumnWidth` returned, so callers
        // see both.
        var applied = new List<Asked>();
        // Only columns that exist both in the list and in the table are set. With 5 widths and 3
        // columns, widths 3 and 4 are ignored; with 2 widths and 3 columns, column 2 keeps the
        // template's width.
        for (var column = 0; column < Math.Min(widths.Count, table.TotalColumnCount); column++)
            applied.Add(new Asked(
                column,
                widths[column],
                table.SetColumnWidth(column, widths[column], SizeCanChange)));
        return applied;
    }

    /// <summary>
    /// Sets each shown row of a table to the height <see cref="RowHeights"/>
    /// gives it, and reports what SolidWorks set. Hidden rows are left alone.
    /// </summary>
    /// <param name="heights">One height in metres for each row, a
    /// zero-or-negative height on it meaning the template's hand.</param>
    public static List<Asked> Heights(ITableAnnotation table, IReadOnlyList<double> heights, bool titleVisible)
    {
        // One entry per table row, null where the template keeps its own height, so the loop below
        // runs over the table's rows and not over the heights given.
        var applied = RowHeights(heights, titleVisible, table.TotalRowCount);
        var settings = new List<Asked>();
        for (var row = 0; row < applied.Count; row++)
        {
            // A null entry means no height was asked for this row, so `SetRowHeight` is never
            // called for it and it does not appear in the result.
            if (applied[row] is not { } height)
                continue;
            // Hidden rows are skipped, so the returned list can be shorter than the count of
            // non-null heights and its indices can have gaps.
            if (!table.get_RowHidden(row))
                settings.Add(new Asked(row, height, table.SetRowHeight(row, height, SizeCanChange)));
        }
        // Indices in the result are the table's own zero-based row numbers, which `Off` later
        // prints as they stand.
        return settings;
    }

    /// <summary>
    /// Sets the column widths and row heights of a table to the ones asked,
    /// and reports what SolidWorks set the rows to.
    /// </summary>
    public static List<Asked> Apply(ITableAnnotation table, TableSize size)
    {
        // The width results are discarded; only the row results reach the caller.
        Widths(table, size.ColumnWidthsM);
        return Heights(table, size.RowHeightsM, size.TitleVisible);
    }

    /// <summary>
    /// What a table was seen not to be sized as asked: the rows and columns of
    /// it SolidWorks came out at sizes that were not asked for, and how off.
    /// Null when every size it reads back is the one it was written at.
    /// </summary>
    public static string? Off(Axis axis, IReadOnlyList<Sized> sized, string asks)
    {
        // Sizes that are the same once recorded count as the size asked.
        var off = sized.Where(size => !SameWhenRecorded(size.Held, size.Wanted)).ToList();
        // Returning null here is what lets `ApplyFrom` add no warning when every row matches.
        if (off.Count == 0)
            return null;
        // The net is summed over every entry passed in, including those counted as matching, so
        // small differences on matching rows still shift the total. With rows set 1 mm and 2 mm
        // over, the table is reported 3 mm taller.
        var net = sized.Sum(size => size.Held - size.Wanted);
        // `off` is never empty at this point, which `Span` needs because it takes a minimum and
        // maximum.
        return $"{axis.Noun}(s) {Runs(off.Select(size => size.Index))} came out {Span(off.Select(size => size.Held))} mm " +
               $"where {asks} {Span(off.Select(size => size.Wanted))} mm, " +
               $"so the table is {Millimetres(Math.Abs(net))} mm {(net >= 0 ? axis.Larger : axis.Smaller)}";
    }

    /// <summary>
    /// Sizes a table from the column widths and row heights of the table it is
    /// drawn after, and says what its size came to.
    /// </summary>
    public static void ApplyAsDrawnOn(
        ITableAnnotation table,
        string label,
        TableSize size,
        List<string> warnings) =>
        ApplyFrom(table, label, size, "the table it is drawn after", warnings);

    /// <summary>
    /// Sizes a table from another table's column widths and row heights, and
    /// says what its size came to. Columns of the table not asked of keep the
    /// template's width.
    /// </summary>
    public static void ApplyFrom(
        ITableAnnotation table,
        string label,
        TableSize size,
        string source,
        List<string> warnings)
    {
        // Only a `COMException` from SolidWorks is caught; any other exception reaches the caller
        // with no warning added.
        try
        {
            var asked = Apply(table, size);
            // This line is added on every success, not only when something went wrong, so callers
            // always get a report of the resulting width.
            warnings.Add(
                $"{label} sized to {UnitConvert.MetersToMm(SheetTablePlacement.WidthOf(table)):0.#} mm wide, " +
                $"from the {size.ColumnWidthsM.Count} column width(s) of {source}");
            // Only rows SolidWorks set taller than asked are passed on, so rows set shorter are
            // never reported and the net is never negative, giving "taller". For example, a row
            // asked 6 mm and set 7 mm is reported as row 3 came out 7 mm where the source has 6
            // mm, so the table is 1 mm taller.
            var off = Off(Rows, asked.Where(row => row.Set > row.Wanted).Select(row => new Sized(row.Index, row.Wanted, row.Set)).ToList(), $"{source} has");
            if (off != null)
                warnings.Add($"{label}: SolidWorks set {off}");
        }
        catch (COMException failure)
        {
            // Column widths set before the failure stay set, and the message says the table keeps
            // the template's size.
            warnings.Add(
                $"{label}: the column widths and row heights of {source} could not be " +
                $"applied ({failure.Message}), so it keeps the template's size and may reach past the room kept for it");
        }
    }

    /// <summary>
    /// The height each of a table's rows is to be given, null where the
    /// template keeps its own. With exactly as many heights as rows each row
    /// takes its own; otherwise the header, and the title row above it when it
    /// is shown, take theirs, and every body row takes the median of the body's
    /// heights, or the header's height when the body asks none.
    /// </summary>
    public static IReadOnlyList<double?> RowHeights(IReadOnlyList<double> heights, bool titleVisible, int rows)
    {
        // When the counts match, title visibility plays no part: every row takes its own height,
        // and a zero or negative height becomes null.
        if (heights.Count == rows)
            return heights.Select(Height).ToList();
        // Two leading rows when the title is shown (title and header), otherwise one (the header).
        var leading = titleVisible ? 2 : 1;
        // For example, heights 8, 6, 5, 7 mm with the title shown and 6 rows give leading 2 and a
        // body median of 7 mm from 5 and 7, because an even count takes the upper middle.
        var body = MedianOf(heights.Skip(leading));
        // When the body names no positive height, the last leading height, which is the header's,
        // is used. If that is also missing or not positive, body rows get null.
        var bodyRow = body ?? MedianOf(heights.Take(leading).TakeLast(1));
        // Continuing the example, rows 0 and 1 get 8 and 6 mm and rows 2 to 5 get 7 mm. A leading
        // row beyond the end of the list gets null.
        return Enumerable.Range(0, rows)
            .Select(row => row < leading ? row < heights.Count ? Height(heights[row]) : null : bodyRow)
            .ToList();
    }

    /// <summary>
    /// The middle of the positive heights of a run, <see langword="null"/> for
    /// a run that names none.
    /// </summary>
    private static double? MedianOf(IEnumerable<double> heights)
    {
        // Zero and negative heights are dropped before sorting, so they never pull the median
        // down.
        var asked = heights.Where(height => height > 0d).OrderBy(height => height).ToList();
        // Index Count / 2 picks the middle of an odd count and the upper of the two middles of an
        // even one: 3 values give index 1, 4 values give index 2.
        return asked.Count == 0 ? null : asked[asked.Count / 2];
    }

    /// <summary>A height as a sheet asked it, or <see langword="null"/> when it
    /// names none and the template keeps its own.</summary>
    private static double? Height(double height) => height > 0 ? height : null;

    /// <summary>
    /// A run of sizes in millimetres: the one size when all are the same,
    /// otherwise the smallest and the largest.
    /// </summary>
    private static string Span(IEnumerable<double> metres)
    {
        var sizes = metres.ToList();
        // The values are compared after formatting, so two sizes that agree to four decimal places
        // of a millimetre show as one.
        var smallest = Millimetres(sizes.Min()!);
        var largest = Millimetres(sizes.Max()!);
        // For example, 0.007 and 0.0072 m give "7-7.2"; 0.007 twice gives "7".
        return smallest == largest ? smallest : $"{smallest}{RunSeparator}{largest}";
    }

    /// <summary>
    /// Converts to millimetres before formatting with the invariant culture, so the decimal point
    /// is always a dot. 0.0123 m is written "12.3".
    /// </summary>
    private static string Millimetres(double metres) =>
        UnitConvert.MetersToMm(metres).ToString(MillimetreFormat, CultureInfo.InvariantCulture);

    /// <summary>Writes a list of indices as runs: "1, 3-5, 7".</summary>
    private static string Runs(IEnumerable<int> indices)
    {
        var runs = new List<(int First, int Last)>();
        // Indices are sorted first so that a consecutive run is found whatever order the rows were
        // listed in.
        foreach (var index in indices.OrderBy(index => index))
        {
            // An index one past the current run's end extends that run. For 3, 4, 5 the run grows
            // from (3,3) to (3,5); a gap starts a new run.
            if (runs.Count > 0 && runs[^1].Last == index - 1)
                runs[^1] = (runs[^1].First, index);
            else
                runs.Add((index, index));
        }
        // A single-index run prints as one number and a longer run as "first-last". The indices
        // stay zero-based.
        return string.Join(ListSeparator,
            runs.Select(run => run.First == run.Last ? $"{run.First}" : $"{run.First}{RunSeparator}{run.Last}"));
    }
}
