using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// The deepest point a pull sweeps into the stock, measured along the caller-supplied pull
/// direction and bounded by the body's own bounding box.
/// </summary>
/// <remarks>
/// <para>
/// A <see cref="FaceSample.PointM"/> is carried in units of 1 m (SI), and the conversion to the
/// report's millimetres happens exactly once.
/// </para>
/// </remarks>
public static class StockDepthRule
{
    /// <summary>
    /// The assumption attached to every stock-depth number, carried rather than invented.
    /// </summary>
    public const string StockAssumption =
        "bounding box of the body, measured along the caller-supplied pull direction; correct for " +
        "bar, plate and billet, wrong for a casting or near-net forging where real stock hugs the part.";

    private const int BoxCoordinateCount = 6;
    /// <summary>
    /// These indices read the box as min X, Y, Z followed by max X, Y, Z; a box stored as corner
    /// pairs in any other order would give wrong depths.
    /// </summary>
    private const int MinX = 0, MinY = 1, MinZ = 2, MaxX = 3, MaxY = 4, MaxZ = 5;

    /// <summary>
    /// How far each face sample lies below the bounding box's farthest corner along
    /// <paramref name="pullDirection"/> - the largest such excavation over all samples. Reported
    /// in millimetres.
    /// </summary>
    /// <returns>
    /// <c>null</c> when the samples, bounding box or pull direction are missing, or when no sample
    /// carries a usable point - the depth is then <c>null</c>, not <c>0</c>, because an absent
    /// value is what an unmeasurable request produces.
    /// </returns>
    public static double? DeepestAlongPullMm(
        IReadOnlyList<FaceSample> samples,
        double[] bodyBoxM,
        double[] pullDirection)
    {
        // Only the lengths are checked, not the direction's magnitude, so a non-unit direction
        // scales every depth by its length.
        if (samples is not { Count: > 0 } ||
            bodyBoxM is not { Length: >= BoxCoordinateCount } ||
            pullDirection is not { Length: >= 3 })
        {
            return null;
        }

        // The bounding box's farthest corner along the pull bounds the deepest excavation.
        var boxReach = FarthestCornerAlong(bodyBoxM, pullDirection);

        // The depth starts as null rather than 0, so samples that all lack a point give null, not
        // a false zero.
        double? deepest = null;
        foreach (var sample in samples)
        {
            if (sample.PointM is not { Length: >= 3 })
            {
                continue;
            }

            // How far below the box's farthest corner this face lies along the pull.
            var excavation = Math.Max(0, boxReach - Along(sample.PointM, pullDirection));
            if (deepest is null || excavation > deepest)
            {
                deepest = excavation;
            }
        }

        // This is the single metre-to-millimetre conversion: 0.03 m becomes 30 mm before precision
        // rounding.
        return deepest is not { } metres
            ? null
            : MeasurementPrecision.LengthMm(UnitConvert.MetersToMm(metres));
    }

    /// <summary>
    /// The bounding box's farthest corner's signed distance along <paramref name="direction"/>,
    /// in metres - the largest of the eight corner projections.
    /// </summary>
    private static double FarthestCornerAlong(double[] boxM, double[] direction)
    {
        // Starting from MinValue instead of 0 lets a box lying wholly on the negative side of the
        // pull still give its true farthest corner.
        var farthest = double.MinValue;
        foreach (var x in new[] { boxM[MinX], boxM[MaxX] })
            foreach (var y in new[] { boxM[MinY], boxM[MaxY] })
                foreach (var z in new[] { boxM[MinZ], boxM[MaxZ] })
                {
                    var along = (x * direction[0]) + (y * direction[1]) + (z * direction[2]);
                    if (along > farthest) farthest = along;
                }

        return farthest;
    }

    /// <summary>A point's signed distance along <paramref name="direction"/>.</summary>
    private static double Along(double[] pointM, double[] direction) =>
        (pointM[0] * direction[0]) + (pointM[1] * direction[1]) + (pointM[2] * direction[2]);
}
