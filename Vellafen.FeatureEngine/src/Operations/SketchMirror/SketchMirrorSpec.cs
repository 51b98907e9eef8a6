/*
 * Immutable parsed input for a sketch mirror; TargetFeatureName exposes the sketch name as the
 * targeted feature.
 */
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchMirror;

public sealed record SketchMirrorSpec : IFeatureTargetedSpec
{
    public string TargetFeatureName => SketchName;

    public string SketchName { get; init; } = "";

    public string? SketchPid { get; init; }

    /// <summary>
    /// Defaults are empty so an unset spec holds no nulls.
    /// </summary>
    public IReadOnlyList<string> EntitySegmentPids { get; init; } = Array.Empty<string>();

    public string CenterlineSegmentPid { get; init; } = "";
}
