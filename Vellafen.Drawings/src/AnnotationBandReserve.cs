using System;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings;

/// <summary>
/// The depth of the margin a drawing view needs on each side for its dimensions, measured from how many dimensions
/// the view carries, the length of the side and the size of the dimension text.
/// </summary>
public static class AnnotationBandReserve
{
    /// <summary>Dimensions are taken to spread evenly above, below, left and right of a view.</summary>
    public const int SidesDimensionsSpreadOver = 4;

    /// <summary>The smallest extent an item is measured at, mm.</summary>
    private const double MinimumItemExtentMm = 0.5;

    /// <summary>Default text height, mm.</summary>
    public static double DefaultTextHeightMm => UnitConvert.MetersToMm(DimensionTextMetrics.DefaultCharHeightMetres);

    /// <summary>How many of a view's dimensions go on one of its four sides, rounding up: six dimensions over four sides is two each.</summary>
    public static int PerSide(int dimensionsOnView)
        => dimensionsOnView > 0 ? (int)Math.Ceiling(dimensionsOnView / (double)SidesDimensionsSpreadOver) : 0;

    /// <summary>
    /// The depth of a margin along a view's width, from the dimensions on one side; null dimensions measure the
    /// side with its contents unknown.
    /// </summary>
    public static double StackedDepthMm(int? dimensionsOnView, double viewWidthMm, double textWidthMm, double textHeightMm)
        => DepthMm(dimensionsOnView is int dimensions ? PerSide(dimensions) : null,
            viewWidthMm, textWidthMm, textHeightMm);

    /// <summary>
    /// The depth of a margin along a view's height, from the dimensions on one side, with the text's width and height
    /// swapped; null dimensions measure the side with its contents unknown.
    /// </summary>
    public static double FlankingDepthMm(int? dimensionsOnView, double viewHeightMm, double textWidthMm, double textHeightMm)
        => DepthMm(dimensionsOnView is int dimensions ? PerSide(dimensions) : null,
            viewHeightMm, textHeightMm, textWidthMm);

    /// <summary>
    /// The depth a margin needs: a fixed 10 mm reserve, plus an item's width and a 3 mm gap for each lane past the first,
    /// plus the item's own width across the strip. <paramref name="itemsOnSide"/> null measures the strip with its contents
    /// unknown, as one lane; zero or fewer items need no depth.
    /// </summary>
    public static double DepthMm(int? itemsOnSide, double alongEdgeMm, double alongItemMm, double acrossItemMm)
    {
        // Null does not match this pattern, so it carries on and is measured as one lane.
        if (itemsOnSide is <= 0) return 0;

        // For example, a 20 mm edge, 5 mm items and 2 items fit in one lane. With 3 mm text
        // across, that gives 10 + 0 + 3 = 13 mm.
        int lanes = itemsOnSide is int items ? LanesNeeded(items, alongEdgeMm, alongItemMm) : 1;
        // The item's width is never below the smallest extent measured, so a view too small to report one still gets a lane.
        double across = Math.Max(acrossItemMm, MinimumItemExtentMm);

        // For example, three lanes with 3 mm across give 10 + 2 × (3 + 3) + 3 = 25 mm.
        return UnitConvert.MetersToMm(0.01)                                   // the fixed 10 mm reserve
             + (lanes - 1) * (across + UnitConvert.MetersToMm(0.003))        // each extra lane is one item-width and a 3 mm gap away
             + across;                                                        // the item's own width across the strip
    }

    /// <summary>
    /// Lanes needed for a side's items along its edge: a lane holds as many items as fit end to end along the edge
    /// (at least one), and the count is held between one and three.
    /// </summary>
    public static int LanesNeeded(int itemsOnSide, double alongEdgeMm, double alongItemMm)
    {
        // Zero or fewer items need no lane.
        if (itemsOnSide <= 0) return 0;

        // The item length is floored at 0.5 mm so a zero or negative length cannot divide by zero.
        // The division truncates, so a 20 mm edge holds three 6 mm items.
        int perLane = Math.Max(1, (int)(alongEdgeMm / Math.Max(alongItemMm, MinimumItemExtentMm)));
        // For example, 7 items at 3 per lane need 3 lanes.
        int needed = (int)Math.Ceiling(itemsOnSide / (double)perLane);

        // The count is capped at three lanes, so a more crowded side still gets only three lanes
        // of depth. It is at least one, even for a side with no room.
        return Math.Clamp(needed, 1, 3);
    }

    /// <summary>Width of one callout's label, mm, at <paramref name="textHeightMm"/>.</summary>
    public static double TextWidthMm(double textHeightMm)
        => UnitConvert.MetersToMm(DimensionTextMetrics.Extent(UnitConvert.MmToMeters(textHeightMm), null).Width);

    /// <summary>Height of one callout's glyphs, mm, at <paramref name="textHeightMm"/>.</summary>
    public static double TextHeightMm(double textHeightMm)
        => UnitConvert.MetersToMm(DimensionTextMetrics.Extent(UnitConvert.MmToMeters(textHeightMm), null).Height);
}
