using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The sheet geometry views are measured against: the model's bounding box, the drawing scale and
/// the dimension text height.
/// </summary>
public readonly record struct DrawnSheet(double[]? BoundingBoxMm, double Scale, double? DimensionCharHeightMm)
{
    /// <summary>True when the bounding box and scale are present to measure against.</summary>
    public bool IsMeasured => BoundingBoxMm is { Length: >= 2 } && Scale > 0;
}

/// <summary>
/// The dimension count one sheet arrangement can annotate, per view, measured in drawn millimetres.
/// </summary>
public static class ViewAnnotationCapacity
{
    /// <summary>
    /// The opposite edges of a view that carry dimensions.
    /// </summary>
    private const int OppositeEdges = 2;

    /// <summary>
    /// One count per drawn view, keyed by id, derived from <paramref name="sheet"/>'s sheet geometry through
    /// <see cref="SheetFitEstimator.DrawnExtentMm"/>. <c>null</c>, when nothing is measured, leaves the
    /// annotation budget unbounded.
    /// </summary>
    public static IReadOnlyDictionary<string, int>? ByViewId(IReadOnlyList<DrawingViewSpec> views, DrawnSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(views);
        // Without a bounding box and positive scale there is nothing to measure, so no view gets a
        // limit.
        if (!sheet.IsMeasured) return null;

        // Ids are matched ignoring case, so two views whose ids differ only in case share one
        // entry and the later one wins.
        var capacity = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in views)
        {
            if (string.IsNullOrWhiteSpace(spec.Id)) continue;

            var drawn = SheetFitEstimator.DrawnExtentMm(spec, views, sheet.BoundingBoxMm, sheet.Scale);
            // A view with no drawn geometry gets no entry and so no limit.
            if (!drawn.HasGeometry) continue;

            capacity[spec.Id] = OnDrawnExtentMm(drawn.W, drawn.H, sheet.DimensionCharHeightMm);
        }

        // An empty result reads as unbounded, the same as an unmeasured sheet.
        return capacity.Count > 0 ? capacity : null;
    }

    /// <summary>
    /// Lanes times the slots the width and height fit, per opposite edge.
    /// </summary>
    /// <remarks>
    /// <paramref name="charHeightMm"/> is the dimension text height as placed; <c>null</c> or a non-positive
    /// value keeps the default text height.
    /// </remarks>
    public static int OnDrawnExtentMm(double widthMm, double heightMm, double? charHeightMm)
    {
        // The text extent is measured in metres, so a given height in millimetres is converted
        // first.
        var (width, height) = DimensionTextMetrics.Extent(charHeightMm is > 0 and var mm ? Vellafen.FeatureEngine.Base.UnitConvert.MmToMeters(mm) : DimensionTextMetrics.DefaultCharHeightMetres, null);

        var widthSlots = AnnotationLaneCapacity.SlotsPerLane(widthMm, PitchMm(width));
        var heightSlots = AnnotationLaneCapacity.SlotsPerLane(heightMm, PitchMm(height));
        // Each lane holds slots along both the width and the height, on two opposite edges. For
        // example, 2 lanes with 5 width slots and 3 height slots give 2 × 2 × 8 = 32 dimensions.
        return AnnotationLaneCapacity.Lanes * OppositeEdges * (widthSlots + heightSlots);
    }

    /// <summary>
    /// One slot's pitch is the text extent plus the minimum gap, converted to millimetres to match
    /// the drawn extent.
    /// </summary>
    private static double PitchMm(double textExtentMetres)
        => Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(textExtentMetres + AnnotationLaneCapacity.MinGapMetres);
}
