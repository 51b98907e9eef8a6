/*
 * Holds the parsed inputs for offsetting sketch entities: the sketch by name or PID, the entity
 * PIDs, a distance in metres, and the direction flags. Chain defaults to true, while Reverse,
 * BothDirections and CapEnds default to false.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchOffset;

public sealed record SketchOffsetSpec : IFeatureTargetedSpec
{
    public string TargetFeatureName => SketchName!;
    public string? SketchName { get; init; }
    public string? SketchPid { get; init; }
    public IReadOnlyList<string> SegmentPids { get; init; } = [];
    public double OffsetMeters { get; init; }
    public bool Reverse { get; init; }
    public bool BothDirections { get; init; }
    public bool Chain { get; init; } = true;
    public bool CapEnds { get; init; }
}
