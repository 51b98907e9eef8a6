using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// Where, inside a named exterior view, a recommended cut plane is drawn.
/// <see cref="SectionPlaneSolver"/> decides <i>where the cut goes</i> in model space; this
/// decides <i>how that answer is drawn</i>, which is a property of the exterior view rather
/// than of the plane.
/// </summary>
public static class SectionCutPlacer
{
    private const double MillimetresPerMetre = 1000.0;
    private const double NegligibleOffsetMm = 0.01;

    /// <param name="recommendation">The solver's answer; <c>null</c> places nothing.</param>
    /// <param name="envelope">The indexed part's envelope, whose centre is the zero the
    /// solver's offset is taken from.</param>
    /// <param name="parentViewKind">
    /// The exterior view the cut is drawn on, whose frame is looked up by this name.
    /// </param>
    public static SectionCutPlacement Place(
        SectionPlaneRecommendation recommendation,
        ExtentsMm envelope,
        string parentViewKind)
        => Place(recommendation, envelope, StandardViewAxes.For(parentViewKind), parentViewKind);

    /// <param name="frame">
    /// The frame <paramref name="parentViewKind"/> is shown in. No frame refuses to place;
    /// a frame that does not show the cut's normal, or reads no sign for it, refuses to place;
    /// otherwise the offset is taken from the part's centreline along that axis with the sign
    /// the frame reads, and the direction of cut is the axis the cut runs across.
    /// </param>
    public static SectionCutPlacement Place(
        SectionPlaneRecommendation recommendation,
        ExtentsMm envelope,
        ViewAxisFrame frame,
        string parentViewKind)
    {
        if (recommendation is null || envelope is null)
        {
            return null;
        }
        if (frame is null || !frame.ShowsPlaneNormalTo(recommendation.NormalAxis))
        {
            return null;
        }
        // The frame's sign turns a positive model offset into the screen direction the view draws
        // it in; zero means the frame cannot orient the axis, so nothing is placed.
        var sign = frame.SignFor(recommendation.NormalAxis);
        if (sign == 0)
        {
            return null;
        }
        // Relative to the envelope centre because the cut line is placed from the view centre, not
        // the model origin. For example an offset of 12 mm in an envelope centred at 10 mm gives 2
        // mm, or 0.002 model metres with sign +1.
        var offset = recommendation.OffsetMm - envelope.CenterAlong(recommendation.NormalAxis);
        // Below a hundredth of a millimetre the offset is treated as centred, so floating noise
        // does not shift a centreline cut or flip its sign.
        if (Math.Abs(offset) < NegligibleOffsetMm)
        {
            offset = 0.0;
        }
        return new SectionCutPlacement(
            Vertical: frame.CutLineIsVertical(recommendation.NormalAxis),
            OffsetModelMetres: sign * offset / MillimetresPerMetre,
            Basis: $"{GeometryAxis.Name(recommendation.NormalAxis)}={recommendation.OffsetMm:0.##} mm " +
                   $"in the {parentViewKind} view");
    }
}
