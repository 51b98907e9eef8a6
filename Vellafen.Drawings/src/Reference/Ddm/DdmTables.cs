using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

public static class DdmTables
{
    const string TopLeftAnchor = "swBOMConfigurationAnchor_TopLeft";
    const string TopRightAnchor = "swBOMConfigurationAnchor_TopRight";
    const string BottomLeftAnchor = "swBOMConfigurationAnchor_BottomLeft";
    const string BottomRightAnchor = "swBOMConfigurationAnchor_BottomRight";

    /// <summary>
    /// Returns left, bottom, right, top, or null when the position has fewer than two values, the
    /// size is missing or not positive, or the anchor type is unknown.
    /// </summary>
    public static double[]? BoxM(DdmTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var anchor = table.PositionM;
        if (anchor is null || anchor.Length < 2)
        {
            return null;
        }

        if (table.WidthM is not { } width || table.HeightM is not { } height || width <= 0 || height <= 0)
        {
            return null;
        }

        return CornerOf(table.AnchorType) is { } corner ? corner.BoxHanging(anchor, width, height) : null;
    }

    /// <summary>
    /// Gives one entry per column title; a column with no BOM column at that index, or no BOM at
    /// all, yields null.
    /// </summary>
    public static IReadOnlyList<string?> BoundProperties(DdmTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        return Enumerable.Range(0, table.ColumnTitles.Count)
            .Select(index => table.Bom?.Columns.FirstOrDefault(column => column.Index == index)?.CustomProperty)
            .ToList();
    }

    /// <summary>
    /// Anchor names match exactly; any other value has no corner.
    /// </summary>
    public static TableAnchorCorner? CornerOf(string anchorType) => anchorType switch
    {
        TopLeftAnchor => new TableAnchorCorner(Right: false, Top: true),
        TopRightAnchor => new TableAnchorCorner(Right: true, Top: true),
        BottomLeftAnchor => new TableAnchorCorner(Right: false, Top: false),
        BottomRightAnchor => new TableAnchorCorner(Right: true, Top: false),
        _ => null,
    };
}

/// <summary>Which corner of a table's box an anchor point marks. Value-equal.</summary>
public readonly record struct TableAnchorCorner(bool Right, bool Top)
{
    /// <remarks>A stored position is normalized onto [0, 1]; above the middle of the sheet is the
    /// far side of it.</remarks>
    const double SheetMiddle = 0.5;

    /// <summary>
    /// Guesses the anchor corner from a normalized centre: for example (0.7, 0.3) gives the
    /// bottom-right corner. Exactly 0.5 counts as left or bottom.
    /// </summary>
    public static TableAnchorCorner Holding(double[] normalizedCentre)
        => new(Right: normalizedCentre[0] > SheetMiddle, Top: normalizedCentre[1] > SheetMiddle);

    /// <summary>The hanging box -- left, bottom, right, top -- the anchor point holds.</summary>
    public double[] BoxHanging(double[] anchor, double width, double height)
    {
        // With a right and top anchor at (10, 8) and a 4 by 2 size, the box is 6, 6, 10, 8.
        double left = Right ? anchor[0] - width : anchor[0];
        double bottom = Top ? anchor[1] - height : anchor[1];
        return new[] { left, bottom, left + width, bottom + height };
    }

    /// <summary>Where this corner of the box sits, the inverse of <see cref="BoxHanging"/>.</summary>
    public double[] AnchorOf(double[] bottomLeft, double width, double height)
        => new[] { Right ? bottomLeft[0] + width : bottomLeft[0], Top ? bottomLeft[1] + height : bottomLeft[1] };
}
