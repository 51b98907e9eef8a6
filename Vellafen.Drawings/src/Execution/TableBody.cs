using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Locates a table's own body separately from a row that repeats its column titles, so the history is not
/// written below a second header.
/// </summary>
public static class TableBody
{
    /// <summary>The rows to write when a row already spells the plan's column titles, or <c>null</c> when it does not.</summary>
    /// <param name="rows">each row's cells.</param>
    /// <param name="columnTitles">the plan's column titles, empty when the plan named none.</param>
    /// <returns>the rows after that header, or null when no row repeats the titles.</returns>
    public static IReadOnlyList<List<string>>? RowsBelowHeader(
        IReadOnlyList<List<string>> rows,
        IReadOnlyList<string> columnTitles)
    {
        // Titles that no row repeats give null rather than all the rows, so a caller can tell that
        // no header row exists.
        if (HeaderRow(rows, columnTitles) is not { } header)
        {
            return null;
        }

        // When the header is the last row, this gives an empty list, not null.
        return rows.Skip(header + 1).ToList();
    }

    /// <summary>The index of the row that repeats the plan's column titles, so the rows beneath it are the table's own body; null when no row repeats them.</summary>
    /// <returns>null unless some row has exactly as many cells as there are titles and each of them names the title at the same position, ignoring case.</returns>
    public static int? HeaderRow(IReadOnlyList<IReadOnlyList<string>> rows, IReadOnlyList<string> columnTitles)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(columnTitles);

        // The first matching row wins. An empty list of titles matches the first row with no
        // cells, and a row with more or fewer cells than titles never matches.
        int index = rows
            .ToList()
            .FindIndex(row => row.SequenceEqual(columnTitles, StringComparer.OrdinalIgnoreCase));
        return index >= 0 ? index : null;
    }

    /// <summary>Whether every cell is blank, so a row that exists only to pad the settings to its column count writes nothing.</summary>
    /// <returns>true when every cell is null, empty or white space.</returns>
    public static bool IsBlank(IReadOnlyList<string> row) => row.All(string.IsNullOrWhiteSpace);
}
