using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A placed cell: its id, its footprint box <c>[minX, minY, maxX, maxY]</c> and the caption it bears, if any.
/// </summary>
internal sealed record PlacedCell(string Id, double[] Box, string? Caption);

/// <summary>
/// A caption and the gap between the cell it is taken from and the cell it serves.
/// </summary>
internal sealed record CellCaption(string Text, double Gap);

/// <summary>
/// Finds, for a cell on a page, the caption of the nearest neighbouring cell - beside it on its line, or above
/// or below it in its column.
/// </summary>
internal static class FillInCaptions
{
    /// <summary>
    /// The distance two footprint edges may be apart and still be read as touching, in metres.
    /// </summary>
    private const double EdgeToleranceMetres = 5e-4;

    /// <summary>
    /// The share of the wider of two footprints that their overlap must reach before they are read as one column.
    /// </summary>
    private const double ColumnShareOfTheWiderNote = 0.5;

    /// <summary>
    /// The caption of the nearest captioned cell to the left of a cell whose vertical centre lies within the
    /// cell's height, or null when there is none.
    /// </summary>
    public static CellCaption? OnItsLine(PlacedCell cell, IReadOnlyList<PlacedCell> placed) =>
        placed
            .Where(other => Within(CentreY(other.Box), cell.Box[1], cell.Box[3]) && other.Box[2] <= cell.Box[0] + EdgeToleranceMetres)
            .Select(other => other.Caption is { } caption ? new CellCaption(caption, cell.Box[0] - other.Box[2]) : null)
            .OfType<CellCaption>()
            .OrderBy(caption => caption.Gap)
            .FirstOrDefault();

    /// <summary>
    /// The nearer of two captions, or the one present.
    /// </summary>
    public static CellCaption? Nearer(CellCaption? one, CellCaption? other) =>
        one is null ? other : other is not null && one.Gap > other.Gap ? other : one;

    /// <summary>
    /// The nearer of the captions found directly above and directly below a cell in its column.
    /// </summary>
    public static CellCaption? InItsColumn(PlacedCell cell, IReadOnlyList<PlacedCell> placed) =>
        new[] { Side.Above, Side.Below }
            .Select(side => Nearest(cell, placed, side))
            .OfType<CellCaption>()
            .OrderBy(caption => caption.Gap)
            .FirstOrDefault();

    private enum Side
    {
        Above,
        Below,
    }

    /// <summary>
    /// The caption of the nearest stacked cell on one side of a cell, when that cell has a caption, shares the
    /// column and lies within a line of it; otherwise null.
    /// </summary>
    private static CellCaption? Nearest(PlacedCell cell, IReadOnlyList<PlacedCell> placed, Side side) =>
        placed
            .Where(other => other != cell && Stacked(other.Box, cell.Box) && Beyond(other.Box, cell.Box, side))
            .Select(other => (Cell: other, Gap: GapTo(other.Box, cell.Box, side)))
            .OrderBy(entry => entry.Gap)
            .Select(entry => entry.Cell.Caption is { } caption && SharesTheColumn(entry.Cell.Box, cell.Box) && WithinALine(entry.Gap, entry.Cell.Box, cell.Box)
                ? new CellCaption(caption, entry.Gap)
                : null)
            .FirstOrDefault();

    /// <summary>
    /// True when a gap between two footprints is no larger than the taller of their heights, plus the tolerance.
    /// </summary>
    private static bool WithinALine(double gap, double[] caption, double[] cell) => gap <= System.Math.Max(Height(caption), Height(cell)) + EdgeToleranceMetres;

    private static double Height(double[] box) => box[3] - box[1];

    /// <summary>
    /// True when a footprint lies past a cell's top or bottom edge, on the given side, within the tolerance.
    /// </summary>
    private static bool Beyond(double[] other, double[] cell, Side side) =>
        side == Side.Above ? other[1] >= cell[3] - EdgeToleranceMetres : other[3] <= cell[1] + EdgeToleranceMetres;
    /// <summary>
    /// Beyond allows the tolerance, so a slightly overlapping neighbour gets a small negative gap.
    /// </summary>
    private static double GapTo(double[] other, double[] cell, Side side) =>
        side == Side.Above ? other[1] - cell[3] : cell[1] - other[3];

    /// <summary>
    /// True when two footprints overlap horizontally for at least half the wider one's width.
    /// </summary>
    private static bool SharesTheColumn(double[] a, double[] b)
    {
        // Boxes that do not meet give a negative overlap and fail the share test. A zero-width
        // pair is rejected so the division is never by zero.
        double overlap = System.Math.Min(a[2], b[2]) - System.Math.Max(a[0], b[0]);
        double wider = System.Math.Max(a[2] - a[0], b[2] - b[0]);
        return wider > 0 && overlap / wider >= ColumnShareOfTheWiderNote;
    }

    /// <summary>
    /// Either centre falling inside the other's span is enough, so a narrow cell under a wide one
    /// counts as stacked in both directions.
    /// </summary>
    private static bool Stacked(double[] a, double[] b) => Within(CentreX(a), b[0], b[2]) || Within(CentreX(b), a[0], a[2]);
    private static double CentreX(double[] box) => (box[0] + box[2]) / 2;
    private static double CentreY(double[] box) => (box[1] + box[3]) / 2;
    private static bool Within(double value, double low, double high) => value >= low && value <= high;
}
