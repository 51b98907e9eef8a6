/*
 * Immutable record for a sketch split request. It holds the target sketch by name or PID, a split
 * mode, one required split point and an optional second point, all in millimetres.
 */
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchSplit;

public sealed record SketchSplitSpec : IFeatureTargetedSpec
{
    /// <summary>
    /// Satisfies IFeatureTargetedSpec by reporting the sketch name as the target feature.
    /// </summary>
    public string TargetFeatureName => SketchName;

    public required string SketchName { get; init; }

    public string? SketchPid { get; init; }

    public required SketchSplitMode Mode { get; init; }

    public required double Split1XMm { get; init; }

    public required double Split1YMm { get; init; }

    public required double Split1ZMm { get; init; }

    /// <summary>
    /// Each coordinate of the second point is nullable on its own, unlike the first point, which
    /// must always be set.
    /// </summary>
    public double? Split2XMm { get; init; }

    public double? Split2YMm { get; init; }

    public double? Split2ZMm { get; init; }
}
