using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Operations.LinearPattern;

/// <summary>
/// The <c>IFeatureManager</c> linear-pattern argument set derived from a
/// <see cref="LinearPatternSpec"/>: instance counts and spacings in meters for
/// both directions, each direction's reversal, and the geometry-pattern switch.
/// </summary>
public readonly record struct LinearPatternArguments(
    int Num1,
    double Spacing1M,
    int Num2,
    double Spacing2M,
    bool FlipDir1,
    bool FlipDir2,
    bool GeometryPattern)
{
    /// <summary>
    /// The second-direction count when not bidirectional; one instance means only the seed, so no
    /// copies in direction two.
    /// </summary>
    private const int SingleDirectionInstances = 1;

    /// <summary>Builds the arguments for a spec.</summary>
    public static LinearPatternArguments From(LinearPatternSpec spec)
        => new(
            Num1: spec.TotalInstances1,
            Spacing1M: UnitConvert.MmToMeters(spec.SpacingMm1),
            // A single-direction pattern has one instance and zero spacing in
            // the second direction.
            Num2: spec.Bidir ? spec.TotalInstances2 : SingleDirectionInstances,
            Spacing2M: spec.Bidir ? UnitConvert.MmToMeters(spec.SpacingMm2) : 0d,
            // Each direction's reversal is its own stated argument; a direction
            // the request did not reverse stays false.
            FlipDir1: spec.ReverseDir1,
            FlipDir2: spec.ReverseDir2,
            GeometryPattern: spec.GeometryPattern);
}
