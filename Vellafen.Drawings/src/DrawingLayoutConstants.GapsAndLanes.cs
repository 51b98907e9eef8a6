using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings;

public static partial class DrawingLayoutConstants
{
    /// <summary>
    /// The comfort gap between views for a sheet: a fraction of its short edge, held
    /// between the floor multiple of the minimum gap and the ceiling. A sheet without a
    /// positive short edge gets the floor.
    /// </summary>
    public static double ComfortViewGapFor(double sheetWidthMetres, double sheetHeightMetres)
    {
        // The floor also serves sheets with no positive short edge, so a zero or negative size
        // never yields a gap below this multiple of the minimum.
        var floor = MinViewGapMetres * ComfortGapFloorMultiple;
        // Using the shorter side keeps the gap scaled to the tighter direction; a landscape sheet
        // and its portrait turn give the same gap.
        var shortEdge = Math.Min(sheetWidthMetres, sheetHeightMetres);
        if (shortEdge <= 0)
        {
            return floor;
        }
        // For example, a short edge of 0.297 m with a fraction of 0.02 aims for 0.00594 m before
        // the floor and ceiling apply. Math.Clamp throws if the floor exceeds the ceiling, so the
        // family table must keep floor multiple times minimum gap at or below the ceiling.
        return Math.Clamp(shortEdge * ComfortGapSheetFraction, floor, ComfortGapCeilingMetres);
    }

    /// <summary>
    /// The gap between two views: the larger of <paramref name="comfortGapMetres"/> and
    /// both annotation reserves (negatives counted as zero) plus the minimum view gap.
    /// </summary>
    public static double RequiredViewGap(
        double comfortGapMetres,
        double firstAnnotationReserveMetres,
        double secondAnnotationReserveMetres)
    {
        // Negative reserves are dropped so one view's negative lane cannot eat into the other's or
        // into the minimum gap.
        var lane = Math.Max(0, firstAnnotationReserveMetres)
            + Math.Max(0, secondAnnotationReserveMetres);
        // The minimum gap is added on top of both lanes, so two views that both reserve lanes
        // still keep clear space between their lanes.
        return Math.Max(comfortGapMetres, lane + MinViewGapMetres);
    }

    /// <summary>
    /// <see cref="RequiredViewGap"/> for a sheet's comfort gap, with the lanes and the
    /// result in millimetres.
    /// </summary>
    public static double RequiredViewGapMm(
        double sheetWidthMetres,
        double sheetHeightMetres,
        double firstLaneMm,
        double secondLaneMm)
    {
        // Only the lanes and result are in millimetres; the sheet size stays in metres, matching
        // ComfortViewGapFor.
        var comfort = ComfortViewGapFor(sheetWidthMetres, sheetHeightMetres);
        return UnitConvert.MetersToMm(RequiredViewGap(
            comfort,
            UnitConvert.MmToMeters(firstLaneMm),
            UnitConvert.MmToMeters(secondLaneMm)));
    }

    /// <summary>
    /// True when the view is not reference-only and its kind carries an annotation lane.
    /// </summary>
    public static bool CarriesAnnotationLane(DrawingViewSpec? spec)
        => spec is not null && !spec.ReferenceOnly && CarriesAnnotationLane(spec.Kind);

    /// <summary>
    /// <see cref="CarriesAnnotationLane(DrawingViewSpec)"/> for the wire kind string.
    /// </summary>
    public static bool CarriesAnnotationLane(string viewKind)
        => ViewDisplayModes.CarriesCenterGeometry(viewKind);

    /// <summary>
    /// The annotation lane for a view's dimensioned side: the whole side on the left and
    /// bottom, the plain-side fraction of it on the right and top. A side that is not
    /// positive gets an empty lane.
    /// </summary>
    public static AnnotationLane AnnotationLaneFor(double dimensionedSideMetres)
    {
        // Written as a negated comparison so NaN also falls into the empty branch.
        if (!(dimensionedSideMetres > 0))
        {
            // The default struct has all four sides at zero, which IsEmpty reports as empty.
            return default;
        }
        return new AnnotationLane(
            dimensionedSideMetres,
            dimensionedSideMetres,
            dimensionedSideMetres * AnnotationLanePlainSideFraction,
            dimensionedSideMetres * AnnotationLanePlainSideFraction);
    }
}
