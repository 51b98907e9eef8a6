using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Operations;

/// <summary>
/// Finite upper bounds that reserve explicit units for public dimensions.
/// </summary>
public static class PlausibleInputLimits
{
    /// <summary>Public SI ceiling for thin solid and shell walls, in meters.</summary>
    public const double MaxThinWallThicknessMeters = 1;

    /// <summary>
    /// Public millimetre ceiling for a fastener-sized hole diameter.
    /// </summary>
    /// <remarks>
    /// This is not a universal structural limit; the threaded hole operation has its
    /// own catalog ceiling.
    /// </remarks>
    public const double MaxFastenerHoleDiameterMm = 100;

    /// <summary>A full revolution, in degrees.</summary>
    public const double FullRevolutionDegrees = 360;

    /// <summary>Public ceiling for a draft angle, in degrees.</summary>
    public const double MaxDraftAngleDegrees = 89;

    /// <summary>
    /// Inclusive public millimetre ceiling for every ordinary linear-dimension
    /// family: profile coordinates and diameters, feature depth, plane offset,
    /// mapping delta, and mirrored translation. Equals
    /// <see cref="MaxLinearDimensionMeters"/> scaled to the public millimetre
    /// contract; unlike that value, it is not itself an SI quantity.
    /// </summary>
    public static double MaxLinearDimensionMm => UnitConvert.MetersToMm(MaxLinearDimensionMeters);

    /// <summary>
    /// Public millimetre ceiling for a placed local feature's own diameter, width, or depth.
    /// Equals <see cref="MaxLocalFeatureSizeMeters"/> scaled to the public millimetre contract.
    /// </summary>
    public static double MaxLocalFeatureSizeMm =>
        UnitConvert.MetersToMm(MaxLocalFeatureSizeMeters);

    /// <summary>Public SI ceiling for one sketch or solid translation.</summary>
    public const double MaxLinearDimensionMeters = 10;

    /// <summary>
    /// Public SI ceiling for a placed local feature's own diameter, width, or depth — a
    /// small bounded feature, far smaller than its translation or part envelope.
    /// </summary>
    public const double MaxLocalFeatureSizeMeters = 1;

    /// <summary>
    /// Public SI ceiling for one mate translation. Equal to
    /// <see cref="MaxLinearDimensionMeters"/>: a placement offset is the same ordinary,
    /// physically plausible translation family as a plane offset, mapping delta, or
    /// mirroring translation.
    /// </summary>
    public const double MaxOffsetMeters = 10;

    /// <summary>Public millimetre ceiling for one placement translation vector component.</summary>
    public static double MaxOffsetMm => UnitConvert.MetersToMm(MaxOffsetMeters);

    /// <summary>Public ceiling for generated circular and linear instances.</summary>
    public const double MaxPatternInstances = 1000;

    /// <summary>Public SI ceiling for linear spacing and radial centre offsets.</summary>
    public const double MaxPatternSpacingMeters = 100;

    /// <summary>
    /// Public millimetre ceiling for pattern spacing and centre offsets — a linear
    /// translation family like <see cref="MaxLinearDimensionMm"/>, with its own
    /// ceiling. Equals <see cref="MaxPatternSpacingMeters"/> scaled to
    /// the public millimetre contract; unlike that value, it is not itself an SI quantity.
    /// </summary>
    public static double MaxPatternSpacingMm => UnitConvert.MetersToMm(MaxPatternSpacingMeters);

    /// <summary>Public ceiling for a scale envelope factor.</summary>
    public const double MaxScaleFactor = 1000;
}
