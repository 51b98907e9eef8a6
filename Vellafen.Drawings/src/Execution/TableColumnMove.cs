using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The column move: a destination of zero or less moves the column to the front, any other destination is
/// handed to <c>MoveColumn</c> with the before-position flag.
/// </summary>
internal static class TableColumnMove
{
    /// <summary>Moves the column at <paramref name="index"/> towards <paramref name="destination"/>.</summary>
    public static bool Before(ITableAnnotation table, int index, int destination)
    {
        // A destination above zero places the column before the reference column, with the destination
        // passed as the reference column.
        if (destination > 0)
        {
            return table.MoveColumn(index,
                (int)swTableItemInsertPosition_e.swTableItemInsertPosition_Before,
                destination);
        }

        // A destination of zero or less, including a negative one, places the column first, with
        // reference column 0.
        return table.MoveColumn(index, (int)swTableItemInsertPosition_e.swTableItemInsertPosition_First, 0);
    }
}
