namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where an annotation sits, the feature points its leader reaches back to, and the
/// outline it stood on before any move.
/// </summary>
/// <param name="FeatureOrigins">Every place the annotation's leader must reach back to — a
/// dimension's definition points.</param>
/// <param name="CanonicalBox">The annotation's box before the move, in sheet metres.</param>
/// <param name="OwnOutline">The outline the annotation stood on before any move.</param>
internal sealed record AnnotationSeat(
    IReadOnlyList<double[]> FeatureOrigins,
    double[] CanonicalBox,
    double[] OwnOutline);

/// <summary>
/// The leader rules a proposed move is checked against, in sheet metres. Kept apart from
/// the adapter so the decision is arithmetic that can be tested without a SolidWorks
/// session.
/// </summary>
internal static class AnnotationSeatRules
{
    /// <summary>
    /// How far a box may end beyond the depth of its feature inside its own outline and
    /// still reach it: one lane band at the default text height.
    /// </summary>
    public static readonly double ReachBeyondTheViewMetres = AnnotationLaneSolver.BandDepthMetres(AnnotationLaneSolver.DefaultTextHeightMetres);

    /// <summary>
    /// How close two sheet distances must be to count as the same distance — a micrometre.
    /// </summary>
    private const double SameDistanceMetres = 1e-6;

    /// <summary>
    /// How much intrusion area a move may add to what its box already had before it counts
    /// as landing on another view — a square micrometre.
    /// </summary>
    private const double SameAreaSquareMetres = 1e-9;

    /// <summary>
    /// The shortest distance from the box to any of the feature origins, or zero when there
    /// are none.
    /// </summary>
    public static double OffsetFromFeature(IReadOnlyList<double[]> origins, double[] box) =>
        origins.Count == 0 ? 0 : origins.Min(origin => RectGeometry.DistanceTo(box, origin));

    /// <summary>
    /// Whether the move intrudes into other views by more than the box already did.
    /// </summary>
    public static bool LandsOnAnotherView(double[] from, double[] to, IReadOnlyList<double[]> otherViews) =>
        AnnotationLaneSolver.IntrusionArea(to, otherViews) > AnnotationLaneSolver.IntrusionArea(from, otherViews) + SameAreaSquareMetres;

    /// <summary>
    /// Whether a move to <paramref name="proposedBox"/> is allowed:
    ///
    /// — A move that brings a box from off the drawable area back onto it is always allowed.
    /// — Otherwise a move that lands on another view is refused.
    /// — An annotation with no feature origins may then go anywhere.
    /// — Otherwise its box must reach a feature, or be no farther from its features than
    ///   before, and its leader must not newly cross a view.
    /// </summary>
    public static bool Allows(AnnotationSeat seat, double[] proposedBox, IReadOnlyList<double[]> otherViews, double[]? drawable) =>
        ComesBackOntoTheSheet(seat.CanonicalBox, proposedBox, drawable)
        || (!LandsOnAnotherView(seat.CanonicalBox, proposedBox, otherViews)
            && (seat.FeatureOrigins.Count == 0
                || ((ReachesAny(seat.FeatureOrigins, proposedBox, seat.OwnOutline)
                     || OffsetFromFeature(seat.FeatureOrigins, proposedBox) <= OffsetFromFeature(seat.FeatureOrigins, seat.CanonicalBox) + SameDistanceMetres)
                    && (!LeaderCrossesAView(seat.FeatureOrigins, proposedBox, otherViews)
                        || LeaderCrossesAView(seat.FeatureOrigins, seat.CanonicalBox, otherViews)))));

    /// <summary>
    /// Whether some leg of the proposed box reaches its feature; true when there are no
    /// features.
    /// </summary>
    public static bool ReachesAny(IReadOnlyList<double[]> origins, double[] box, double[] ownOutline) => origins.Count == 0
        || origins.Any(origin => Reaches(origin, box, ownOutline));

    /// <summary>
    /// Whether one leg reaches its feature: the box's distance to the feature is no more
    /// than the feature's depth inside its own outline plus the allowed reach.
    /// </summary>
    public static bool Reaches(double[] origin, double[] box, double[] ownOutline) => RectGeometry.DistanceTo(box, origin) <= RectGeometry.DepthInside(ownOutline, origin) + ReachBeyondTheViewMetres;

    /// <summary>
    /// Whether the box was outside the drawable area before the move and is inside it after.
    /// </summary>
    private static bool ComesBackOntoTheSheet(double[] canonicalBox, double[] proposedBox, double[]? drawable) =>
        drawable is { Length: >= 4 } && !RectGeometry.Contains(drawable, canonicalBox) && RectGeometry.Contains(drawable, proposedBox);

    /// <summary>
    /// A view holding the feature origin is skipped, so a leader leaving its own view is not
    /// counted as crossing. The segment runs from the origin to the nearest point of the box, so a
    /// box with several origins is checked once per origin, and one crossing origin is enough.
    /// </summary>
    public static bool LeaderCrossesAView(IReadOnlyList<double[]> origins, double[] box, IReadOnlyList<double[]> views) =>
        origins.Any(origin => views.Any(view => view is { Length: >= 4 } &&
                                                !RectGeometry.ContainsPoint(view, origin) &&
                                                RectGeometry.SegmentEnters(view, origin, RectGeometry.NearestPoint(box, origin))));
}
