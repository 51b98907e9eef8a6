namespace Vellafen.Drawings.Execution;

using Vellafen.Drawings.Contracts;

/// <summary>
/// Measures how far an annotation's text anchor lies from its arrowheads in sheet metres, converted
/// to millimetres, against one shared limit.
/// </summary>
public static class LeaderMetrics
{
    private const double MetresToMm = 1000.0;

    // One limit, so every check agrees about what makes a leader "drag".
    public static readonly double MaxLeaderMillimetres = DrawingLayoutConstants.MaxLeaderMm;

    // True when the annotation is floating well out from its feature: its
    // text sits far from anything it dimensions.
    //
    // The distance is measured to the nearest arrowhead. On a linear dimension,
    // when the anchor lies between the tips the text sits on the measured span
    // and is not a drag.
    public static bool IsDragging(DimensionLayoutInfo dimension,
        double sheetWidthMetres, double sheetHeightMetres, out double nearestMillimetres)
    {
        // Set before any early return, so a caller reading it after a false result sees zero
        // rather than an unassigned value.
        nearestMillimetres = 0.0;

        if (dimension == null)
            return false;

        var position = dimension.Position;

        if (position == null || position.Length < 2)
            return false;

        // Position is a fraction of the sheet, so scaling by width and height gives metres; for
        // example 0.5 on a 0.42 m wide sheet is 0.21 m.
        var anchor = new[] { position[0] * sheetWidthMetres, position[1] * sheetHeightMetres };
        var tips = SheetMetreArrowheads(dimension, sheetWidthMetres, sheetHeightMetres);

        // No usable arrowhead means there is nothing to measure against, so the annotation is not
        // judged a drag.
        if (tips.Count == 0)
            return false;

        // The type is compared ignoring case, and the 0.006 tolerance is in sheet metres because
        // both the anchor and the tips are already scaled.
        if (string.Equals(dimension.Type, "linear", StringComparison.OrdinalIgnoreCase)
            && AnnotationTextBoxReader.PositionLiesBetweenArrowheads(anchor, tips, 0.006))
        {
            return false;
        }

        // An anchor 0.03 m from its closest tip reads as 30 mm.
        nearestMillimetres = tips.Min(tip => Distance(anchor, tip)) * MetresToMm;

        return nearestMillimetres > MaxLeaderMillimetres;
    }

    // The arrowheads, scaled from sheet fractions to sheet metres. Tips with
    // fewer than two coordinates are skipped.
    private static List<double[]> SheetMetreArrowheads(DimensionLayoutInfo dimension,
        double sheetWidthMetres, double sheetHeightMetres)
    {
        // A null or empty list gives an empty result, which the caller treats as not dragging.
        var arrowheads = dimension.Arrowheads;

        if (arrowheads != null && arrowheads.Count > 0)
        {
            return arrowheads
                .Where(tip => tip != null && tip.Length >= 2)
                .Select(tip => new[] { tip[0] * sheetWidthMetres, tip[1] * sheetHeightMetres })
                .ToList();
        }

        return new List<double[]>();
    }

    private static double Distance(double[] a, double[] b)
    {
        var dx = a[0] - b[0];
        var dy = a[1] - b[1];

        return Math.Sqrt(dx * dx + dy * dy);
    }
}
