namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// <b>One row of a shot's <c>HitData</c> manifest</b> — the SolidWorks ray-cast enrichment
/// wire format. SolidWorks returns <c>HitData</c> as a single flat <c>double[]</c> of
/// <c>9 * NHits</c> values; <see cref="RayHitReader"/> decodes each 9-double group into one
/// of these.
/// </summary>
/// <param name="RayIndex">
/// 0-based index of the laser beam this hit belongs to, in the order the caller passed the
/// beams to the ray cast.
/// </param>
/// <param name="BodyIndex">Slot index of the struck body within SolidWorks' hit-body list.</param>
/// <param name="EntityKind">1 = body / mesh / wire, 2 = edge, 3 = vertex.</param>
/// <param name="PointM">World-space point of the hit, meters.</param>
/// <param name="NormalAtHit">Surface normal at the hit.</param>
public readonly record struct RayHit(int RayIndex, int BodyIndex, int EntityKind, double[] PointM, double[] NormalAtHit)
{
    /// <summary>Straight-line distance from an arbitrary reference point, meters.</summary>
    public double DistanceFrom(double[] originM)
    {
        // Both arrays are indexed 0..2 with no length check, so each must hold at least 3 values;
        // the result is in the same unit as the inputs, meters here.
        var d = System.Math.Sqrt(
            (PointM[0] - originM[0]) * (PointM[0] - originM[0]) +
            (PointM[1] - originM[1]) * (PointM[1] - originM[1]) +
            (PointM[2] - originM[2]) * (PointM[2] - originM[2]));

        // Always non-negative; a point (1, 2, 2) from the origin (0, 0, 0) gives 3.
        return d;
    }
}
