/*
 * Immutable record that carries the normalized scale request from SketchScaleInputNormalizer to
 * SketchScaleExecutor, with the centre kept in millimetres until execution.
 */
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchScale;

public sealed record SketchScaleSpec : IFeatureTargetedSpec
{
    /// <summary>
    /// Satisfies IFeatureTargetedSpec by reporting the sketch name as the target feature.
    /// </summary>
    public string TargetFeatureName => SketchName;

    public required string SketchName { get; init; }

    public string? SketchPid { get; init; }

    public IReadOnlyList<string> SegmentPids { get; init; } = [];

    public double CenterXMm { get; init; }

    public double CenterYMm { get; init; }

    public double CenterZMm { get; init; }

    /// <summary>
    /// These initializer defaults apply only when the value is left unset. The normalizer always
    /// sets both ScaleFactor and NumCopies.
    /// </summary>
    public double ScaleFactor { get; init; } = 1.0;

    public bool Copy { get; init; }

    public int NumCopies { get; init; } = 1;
}
