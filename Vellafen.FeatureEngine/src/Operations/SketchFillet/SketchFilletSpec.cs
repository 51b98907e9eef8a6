/*
 * Holds the parsed sketch_fillet input that the executor reads: the target sketch, the segment
 * PIDs and the radius already in meters.
 */
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchFillet;

public sealed record SketchFilletSpec : IFeatureTargetedSpec
{
    public string? SketchName { get; init; }
    public string? SketchPid { get; init; }
    public IReadOnlyList<string> SegmentPids { get; init; } = Array.Empty<string>();
    public double RadiusMeters { get; init; }

    /// <summary>
    /// When only sketchPid was supplied, SketchName is null, so this is null too; the ! only
    /// silences the compiler warning.
    /// </summary>
    public string TargetFeatureName => SketchName!;
}
