using System;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The position-correct column insert. SolidWorks' <c>InsertColumn2</c> takes a position (first, last, before or
/// after) and a reference column; the index asked for is mapped to that pair here.
/// </summary>
/// <remarks>
/// <para>Index 0 inserts as the first column, an index at the column count inserts as the last, and any other
/// index inserts before the column currently at that index.</para>
/// </remarks>
internal static class TableColumnInsert
{
    /// <summary>The column type is set on the column index counting hidden columns.</summary>
    private const bool CountingHiddenColumns = true;

    /// <summary>Inserts a column at <paramref name="index"/> and gives it a type.</summary>
    /// <returns>false when SolidWorks refused the insert.</returns>
    public static bool At(ITableAnnotation table, int index, string title, int columnType)
    {
        int total = table.TotalColumnCount;
        // An index below zero becomes the first column, and one above the count becomes the last;
        // on a three-column table, index 7 inserts as the last.
        int clamped = Math.Clamp(index, 0, total);
        swTableItemInsertPosition_e position;
        int referenceColumn;

        if (clamped == 0)
        {
            position = swTableItemInsertPosition_e.swTableItemInsertPosition_First;
            referenceColumn = 0;
        }
        else if (clamped == total)
        {
            position = swTableItemInsertPosition_e.swTableItemInsertPosition_Last;
            // On an empty table the reference column here is -1.
            referenceColumn = total - 1;
        }
        else
        {
            position = swTableItemInsertPosition_e.swTableItemInsertPosition_Before;
            referenceColumn = clamped;
        }

        if (!table.InsertColumn2((int)position, referenceColumn, title, 0))
        {
            return false;
        }

        // After the insert the new column sits at the clamped index, so the type is set there; the
        // result of setting the type is not checked.
        table.SetColumnType2(clamped, columnType, CountingHiddenColumns);
        return true;
    }
}
