namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The geometric datum at which a placement vector resolved.
///
/// A value type compared by value, like <see cref="Vec3"/>.
/// </summary>
/// <param name="Datum">The datum the placement refers to.</param>
/// <param name="FaceCenterModelM">Where the referenced face is, when the placement names one.</param>
public readonly record struct PlacementAnchorResolution(PlacementDatum Datum, Vec3? FaceCenterModelM)
{
    /// <summary>The point a component actually lands at, or null when no anchor can be stated for it.</summary>
    public Vec3? AnchorModelM =>
        Datum == PlacementDatum.FaceCenter ? FaceCenterModelM : null;
}
