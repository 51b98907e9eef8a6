namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// What the samples of one face said about whether it is trapped against the pull direction.
/// <c>Trapped</c> is <c>null</c> when no sample said anything about it.
/// </summary>
public readonly record struct UndercutReading(
    bool? Trapped,
    int TrappedSamples,
    int ReleasedSamples,
    int SamplesAlongTheWall)
{
    /// <summary>Nothing asked, or nothing answered legibly.</summary>
    public static UndercutReading Unreadable => new(null, 0, 0, 0);

    /// <summary>Samples that said something about grip at all.</summary>
    public int TestedSamples => TrappedSamples + ReleasedSamples;
}

/// <summary>
/// Whether a sample has a way off the part along the pull direction.
/// </summary>
public static class UndercutRule
{
    /// <summary>
    /// The band, in degrees either side of perpendicular to the pull, in which a sample lies
    /// along the wall rather than with or against the pull.
    /// </summary>
    public const double WallBandDeg = 5.0;

    /// <summary>
    /// This is a bound on the dot product, not an angle. A unit normal within 5 degrees of
    /// perpendicular to the pull has |cos| &lt;= sin(5°), about 0.0872.
    /// </summary>
    public static double WallBandDot { get; } = Math.Sin(
        Vellafen.FeatureEngine.Base.UnitConvert.DegreesToRadians(WallBandDeg));

    public static SampleRelease Classify(double[] outwardNormal, double[] pullDirection)
    {
        // Vectors shorter than three components yield Unreadable instead of throwing in Dot3.
        if (outwardNormal is not { Length: >= 3 } || pullDirection is not { Length: >= 3 })
        {
            return SampleRelease.Unreadable;
        }

        var cos = SurfaceClassificationReader.Dot3(outwardNormal, pullDirection);
        // Samples inside the band are neither trapped nor released. Read counts them separately,
        // and they never count as tested.
        if (Math.Abs(cos) <= WallBandDot)
        {
            return SampleRelease.AlongTheWall;
        }

        // A positive cosine means the outward normal leans with the pull, so the sample releases
        // along the pull direction.
        return cos > 0 ? SampleRelease.WithThePull : SampleRelease.AgainstThePull;
    }

    /// <summary>
    /// The direction a sample is released along: the pull for a sample with the pull, its
    /// opposite for one against it, and <c>null</c> for anything else.
    /// </summary>
    public static double[]? DirectionOf(SampleRelease release, double[] pullDirection) => release switch
    {
        SampleRelease.WithThePull => [pullDirection[0], pullDirection[1], pullDirection[2]],
        SampleRelease.AgainstThePull => [-pullDirection[0], -pullDirection[1], -pullDirection[2]],
        _ => null,
    };

    /// <summary>
    /// Whether the ray from this sample hits the part at all.
    /// </summary>
    public static bool IsTrapped(IReadOnlyList<RayHit> hits, double[] originM, int rayIndex)
        => RayHitReader.OrderedDistancesMm(hits, originM, rayIndex).Count > 0;

    /// <summary>
    /// A face whose samples all lie along the wall has no trapped verdict (Trapped is null), but it
    /// keeps its along-the-wall count. One trapped sample makes the whole face trapped, whatever
    /// the released count.
    /// </summary>
    public static UndercutReading Read(int trappedSamples, int releasedSamples, int samplesAlongTheWall)
        => trappedSamples + releasedSamples == 0
            ? UndercutReading.Unreadable with { SamplesAlongTheWall = samplesAlongTheWall }
            : new(trappedSamples > 0, trappedSamples, releasedSamples, samplesAlongTheWall);
}

/// <summary>
/// The dependent thickness reading. Returns the smallest local wall
/// thickness among <c>samples</c> as a measured positive magnitude, or <c>null</c> when no
/// sample recorded one.
/// </summary>
public static class WallThicknessRule
{
    /// <summary>
    /// A wall is spanned by the entry hit and the exit hit. One hit gives no thickness.
    /// </summary>
    private const int HitsThatSpanAWall = 2;

    /// <summary>
    /// The wall the ray is in: the distance from the nearest hit to the second one.
    /// </summary>
    public static double? LocalWallThicknessMm(
        IReadOnlyList<RayHit> hits, double[] originM, int rayIndex)
    {
        var ordered = RayHitReader.OrderedDistancesMm(hits, originM, rayIndex);
        // Example: hits at 4.0 mm and 6.5 mm along the ray give a 2.5 mm wall.
        return ordered.Count >= HitsThatSpanAWall
            ? Vellafen.FeatureEngine.Base.MeasurementPrecision.LengthMm(ordered[1] - ordered[0])
            : null;
    }

    public static double? ThinnestOf(IEnumerable<double?> thicknesses)
    {
        // Null readings are skipped rather than treated as zero, so a missing reading never
        // becomes the thinnest wall.
        var measured = thicknesses.Where(t => t.HasValue).Select(t => t!.Value).ToList();
        return measured.Count == 0 ? null : measured.Min();
    }
}
