using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// A reference's general table as it is carried onto a new drawing: its heading row as the
/// reference wrote it, and every row below it blank, since those hold the reference part's own
/// values. The headings of the columns that held a value are the ones listed as left blank.
/// </summary>
internal static class GeneralTableCells
{
    /// <summary>The cells to write and the columns left blank; <c>null</c> with the reason when the
    /// table has no heading row to keep.</summary>
    public sealed record Reading(Filled? Cells, string LeftOutBecause);

    /// <summary>The cell text by row, and the headings of the columns left blank.</summary>
    public sealed record Filled(List<List<string>> Rows, IReadOnlyList<string> LeftBlank);

    public static Reading Of(DdmTable table)
    {
        var rows = table.Rows;
        if (rows.Count == 0 || rows[0].All(string.IsNullOrWhiteSpace))
            return new Reading(null, TableLeftOutReasons.NoHeadings);

        var headings = rows[0];
        var blanked = rows.Skip(1).Select(row => row.Select(_ => "").ToList());
        var leftBlank = headings
            .Where((heading, column) => !string.IsNullOrWhiteSpace(heading)
                && rows.Skip(1).Any(row => column < row.Count && !string.IsNullOrWhiteSpace(row[column])))
            .ToList();
        return new Reading(new Filled([headings.ToList(), .. blanked], leftBlank), "");
    }
}
