using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>One rectangle of cells two or more of which are held as one, in the sheet's own cells.</summary>
internal readonly record struct TableRange(int Top, int Left, int Bottom, int Right)
{
    /// <summary>Whether the cell holds part of the rectangle, whichever part of it that is.</summary>
    public bool Holds(int row, int column) => row >= Top && row <= Bottom && column >= Left && column <= Right;

    /// <summary>Whether the cell is the one the rest of this holds, and so the one that keeps what is written in any of it.</summary>
    public bool IsAnchor(int row, int column) => row == Top && column == Left;

    /// <summary>Whether the cell is held up onto another, and so is not where anything of this is written.</summary>
    public bool Hides(int row, int column) => Holds(row, column) && !IsAnchor(row, column);
}

/// <summary>
/// Gathers the cells a drawing table's own layout lists as merged into rectangles, and merges those rectangles in the table on the sheet.
/// </summary>
internal static class TableMerges
{
    /// <summary>The rectangles the cells given are held together as, each reaching from the least row and column of its cells to the greatest.</summary>
    public static IReadOnlyList<TableRange> Ranges(IEnumerable<DdmMergedCell> merged)
    {
        // Union-find: each cell maps to its parent, and a cell mapping to itself is a group root.
        var groups = new Dictionary<(int Row, int Column), (int Row, int Column)>();

        (int Row, int Column) Start((int Row, int Column) cell)
        {
            // Stopping at a self-mapped cell ends the walk; this relies on roots only ever being
            // linked to other roots, so no cycle forms.
            while (groups.TryGetValue(cell, out var next) && next != cell)
            {
                cell = next;
            }

            return cell;
        }

        foreach (var cell in merged)
        {
            var held = (cell.Row, cell.Column);
            var with = (cell.WithRow, cell.WithColumn);
            groups.TryAdd(held, held);
            groups.TryAdd(with, with);
            // Joins the two groups by root; if both are already in the same group this maps the
            // root onto itself, which has no effect.
            groups[Start(held)] = Start(with);
        }

        // A group's bounding box is taken as its rectangle, so cells listed in an L shape merge as
        // the full rectangle around them.
        return groups.Keys.GroupBy(Start).Select(group => new TableRange(group.Min(cell => cell.Row), group.Min(cell => cell.Column), group.Max(cell => cell.Row), group.Max(cell => cell.Column)))
            .Where(range => range.Top != range.Bottom || range.Left != range.Right)
            .OrderBy(range => range.Top).ThenBy(range => range.Left).ToList();
    }

    /// <summary>Merges each rectangle in the drawing table, and describes each one that could not be merged.</summary>
    public static IEnumerable<string> Apply(ITableAnnotation table, IReadOnlyList<TableRange> ranges)
    {
        foreach (var range in ranges)
        {
            // A merge that throws or returns nothing is treated the same as one that returns false
            // and is reported.
            if (!ComRead.Attempt("ITableAnnotation.MergeCells", () => table.MergeCells(range.Top, range.Left, range.Bottom, range.Right)).ValueOr(false))
            {
                yield return $"cells [{range.Top}, {range.Left}] to [{range.Bottom}, {range.Right}] stay unmerged";
            }
        }
    }
}
