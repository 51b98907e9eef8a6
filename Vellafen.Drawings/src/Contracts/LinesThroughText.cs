using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Whether any of a sheet's lines passes through a text footprint.
/// </summary>
public static class LinesThroughText
{
    /// <summary>
    /// How far a line may graze a footprint without counting as crossing it.
    /// </summary>
    private static readonly double GrazeMetres = CheckOptions.Default.OverlapToleranceM;

    /// <summary>
    /// Whether any of a sheet's lines, given in metres, passes through the footprint of the text
    /// box <paramref name="textBoxMetres"/>. False where no box can be read.
    /// </summary>
    public static bool Cross(double[] textBoxMetres, IEnumerable<DisplayLine> linesMetres)
        => Cross(SheetBox.Of(textBoxMetres) is { } footprint
                ? [TextFootprint.Of(footprint)]
                : [], linesMetres);

    /// <summary>
    /// Whether any of a sheet's lines, given in metres, passes through any of the given footprints.
    /// </summary>
    public static bool Cross(IReadOnlyList<TextFootprint> printedCells,
        IEnumerable<DisplayLine> linesMetres)
    {
        // Any single line crossing any cell is enough; an empty cell list, as from an unreadable
        // box, always gives false.
        return linesMetres.Any(line => printedCells.Any(cell => cell.SegmentCrosses(
            line.StartX, line.StartY, line.EndX, line.EndY, GrazeMetres)));
    }
}
