using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reads a live table annotation's size facts fresh from the application, so the sizing decisions
/// that come after table creation measure the actual delivered size rather than the declared
/// scaffolding size. The declared numbers remain the fallback when any readback surface is
/// unavailable — never silently invented.
/// </summary>
internal static class TableSizeReader
{
    /// <summary>
    /// The per-column widths, per-row heights, and title visibility the table delivered, or null
    /// when any read is unavailable (table gone, surface unsupported) — the caller falls back to the
    /// declared scaffolding sizes.
    /// </summary>
    public static TableSize? Of(ITableAnnotation table, IEnumerable<int> titledColumns)
    {
        // The widths are taken as a whole array cast from the returned object; anything that is
        // not a double array is treated as unavailable.
        var sizes = ComRead.Attempt(nameof(ITableAnnotation) + "." + nameof(ITableAnnotation.GetColumnWidth),
            () => (double[]?)table.GetColumnWidth()).Value;
        var rowHeights = ComRead.Attempt(nameof(ITableAnnotation) + "." + nameof(ITableAnnotation.GetRowHeight),
            () => (double[]?)table.GetRowHeight()).Value;
        // Whether the title is drawn.
        var titleRead = ComRead.Attempt(nameof(ITableAnnotation) + "." + nameof(ITableAnnotation.TitleVisible),
            () => table.TitleVisible);

        // Any missing read, empty array, or column not wider than zero rejects the whole readback,
        // so a partial size never replaces the declared one. Row heights are only checked for
        // being present, not for being positive.
        if (sizes is not { Length: > 0 } || !sizes.All(width => width > 0)
            || rowHeights is not { Length: > 0 } || !titleRead.IsMeasured)
            return null;

        // The arrays are copied into lists so the result does not share the arrays the application
        // returned.
        return new TableSize
        {
            ColumnWidthsM = sizes.ToList(),
            RowHeightsM = rowHeights.ToList(),
            TitleVisible = titleRead.Value,
        };
    }
}
