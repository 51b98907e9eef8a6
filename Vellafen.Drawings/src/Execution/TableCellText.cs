using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reads a table cell's text two ways — the text the cell carries and the text the drawing displays — and writes
/// a cell's text.
/// </summary>
public static class TableCellText
{
    /// <summary>
    /// <c>IncludeHiddenEntities</c> is false: row and column indices count only the visible cells.
    /// </summary>
    private const bool IncludesHiddenCells = false;

    /// <summary>
    /// The text the cell <b>carries</b>, as <see cref="ITableAnnotation.get_Text2"/> returns it; an empty string when
    /// the call returns null. A failed call is reported through the returned read.
    /// </summary>
    public static ComRead<string> Written(ITableAnnotation table, int row, int column) =>
        ComRead.Attempt("ITableAnnotation.Text2",
            () => table.get_Text2(row, column, IncludesHiddenCells) ?? "");

    /// <summary>
    /// The text of cell <paramref name="row"/>, <paramref name="column"/>, as the drawing displays it.
    /// </summary>
    public static ComRead<string> Printed(ITableAnnotation table, int row, int column) =>
        ComRead.Attempt("ITableAnnotation.DisplayedText2",
            () => table.get_DisplayedText2(row, column, IncludesHiddenCells) ?? "");

    /// <summary>
    /// Sets the text of a cell through <c>Text2</c>, counting only visible cells.
    /// </summary>
    public static void Write(ITableAnnotation table, int row, int column, string text)
    {
        // The literal false matches IncludesHiddenCells, so writes count cells the same way the
        // reads do.
        table.set_Text2(row, column, false, text);
    }
}
