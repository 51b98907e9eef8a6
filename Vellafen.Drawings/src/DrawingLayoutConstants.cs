using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Families;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings;

/// <summary>
/// The layout numbers the drawings app shares. Each figure is read from the default
/// family table's clauses, in metres unless its name says otherwise.
/// </summary>
public static partial class DrawingLayoutConstants
{
    /// <summary>
    /// Distance within which a view's move counts as matching, in metres.
    /// </summary>
    public const double ViewMoveMatchToleranceMetres = 0.0005;

    /// <summary>
    /// Padding kept around a SolidWorks view outline, in millimetres.
    /// </summary>
    public const double SolidWorksOutlinePaddingMm = 4d;

    /// <summary>
    /// Lowest scale a reference view may take, as a fraction.
    /// </summary>
    public const double ReferenceViewScaleFloorFraction = 0.25;

    /// <summary>
    /// The default family's table the figures below are read from.
    /// </summary>
    private static readonly FamilyTable Family = FamilyTables.Default;

    /// <summary>
    /// Distance kept between any body geometry and a free sheet edge.
    /// </summary>
    public static readonly double EdgeMarginMetres =
        Family.Metres(FamilyClauses.SheetEdgeMarginMm);

    /// <summary>
    /// The smallest free gap kept between any two views.
    /// </summary>
    public static readonly double MinViewGapMetres = Family.Metres(FamilyClauses.ViewMinGapMm);

    /// <summary>
    /// The fraction of the sheet's short edge the comfort gap between views aims for.
    /// </summary>
    private static readonly double ComfortGapSheetFraction =
        Family.Number(FamilyClauses.ViewComfortGapSheetFraction);

    /// <summary>
    /// Minimum comfort gap as a multiple of <see cref="MinViewGapMetres"/>.
    /// </summary>
    private static readonly double ComfortGapFloorMultiple =
        Family.Number(FamilyClauses.ViewComfortGapFloorMultiple);

    /// <summary>
    /// Largest comfort gap between views.
    /// </summary>
    private static readonly double ComfortGapCeilingMetres =
        Family.Metres(FamilyClauses.ViewComfortGapCeilingMm);

    /// <summary>
    /// Room kept along an axis for the annotation lanes flanking a view's dimensions.
    /// </summary>
    public static readonly double AnnotationLaneReserveMetres =
        Family.Metres(FamilyClauses.AnnotationLaneReserveMm);

    /// <summary>
    /// Alias retained for callers that name the reserve as "minimum"; the same value as
    /// <see cref="AnnotationLaneReserveMetres"/>.
    /// </summary>
    public static readonly double AnnotationLaneMinReserveMetres = AnnotationLaneReserveMetres;

    /// <summary>
    /// Plain-dimension lane budget as a fraction of the view's dimensioned side.
    /// </summary>
    public static readonly double AnnotationLanePlainSideFraction =
        Family.Number(FamilyClauses.AnnotationLanePlainSideFraction);

    /// <summary>
    /// The number of equal steps a plain annotation lane is shrunk in.
    /// </summary>
    public static readonly int AnnotationLaneShrinkSteps =
        Family.Count(FamilyClauses.AnnotationLaneShrinkSteps);

    /// <summary>
    /// A part balloon's own diameter.
    /// </summary>
    public static readonly double BalloonDiameterMetres =
        Family.Metres(FamilyClauses.BalloonDiameterMm);

    /// <summary>
    /// The sheet edge margin in millimetres.
    /// </summary>
    public static readonly double EdgeMarginMm = UnitConvert.MetersToMm(EdgeMarginMetres);

    /// <summary>
    /// The minimum free gap between views in millimetres.
    /// </summary>
    public static readonly double MinViewGapMm = UnitConvert.MetersToMm(MinViewGapMetres);

    /// <summary>
    /// The annotation lane reserve in millimetres.
    /// </summary>
    public static readonly double AnnotationLaneReserveMm =
        UnitConvert.MetersToMm(AnnotationLaneReserveMetres);

    /// <summary>
    /// A client-authored leader keeps its shaft tip within this distance of the balloon
    /// it points at.
    /// </summary>
    public static readonly double MaxLeaderMetres = Family.Metres(FamilyClauses.MaxLeaderMm);

    /// <summary>
    /// The maximum leader length in millimetres.
    /// </summary>
    public static readonly double MaxLeaderMm = UnitConvert.MetersToMm(MaxLeaderMetres);

    /// <summary>
    /// Reserved margins flanking a view's dimension extent, one per side.
    /// Axes in metres, sheet frame; a zero component means no extent on that side.
    /// </summary>
    public readonly struct AnnotationLane
    {
        /// <summary>
        /// Builds a lane; pass zeros on a side the layout reserves nothing for.
        /// </summary>
        public AnnotationLane(double left, double bottom, double right, double top)
        {
            // The constructor takes any values; a negative side counts as no reserve in IsEmpty,
            // so callers need not clamp before building.
            Left = left;
            // Argument order is left, bottom, right, top, which differs from the x0,y0,x1,y1 order
            // used for rectangles, so a swapped call still compiles.
            Bottom = bottom;
            Right = right;
            Top = top;
        }

        /// <summary>
        /// Metres reserved on the left.
        /// </summary>
        public double Left { get; }

        /// <summary>
        /// Metres reserved on the bottom.
        /// </summary>
        public double Bottom { get; }

        /// <summary>
        /// Metres reserved on the right.
        /// </summary>
        public double Right { get; }

        /// <summary>
        /// Metres reserved on the top.
        /// </summary>
        public double Top { get; }

        /// <summary>
        /// True when no side carries a positive reserve.
        /// </summary>
        public bool IsEmpty => Left <= 0 && Bottom <= 0 && Right <= 0 && Top <= 0;
    }
}
