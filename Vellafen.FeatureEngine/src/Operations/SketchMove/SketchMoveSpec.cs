using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchMove;

/// <summary>
/// Move selected sketch entities by the delta between two picked points (base → destination).
/// Selection is an explicit list of sketch segment PIDs.
/// </summary>
public sealed record SketchMoveSpec : IFeatureTargetedSpec
{
    /// <summary>
    /// The edited sketch is the feature this spec targets.
    /// </summary>
    public string TargetFeatureName => SketchName;

    public string SketchName { get; init; } = "";

    /// <summary>
    /// When set, it identifies the sketch even if the name is ambiguous.
    /// </summary>
    public string? SketchPid { get; init; }

    /// <summary>Segment PIDs of the sketch entities to move.</summary>
    public IReadOnlyList<string> SegmentPids { get; init; } = Array.Empty<string>();

    /// <summary>Base point X (mm, sketch-local).</summary>
    public double BaseXMm { get; init; }

    /// <summary>
    /// Move delta is Dest minus Base per axis, e.g. base (10,0) to dest (25,5) moves every entity
    /// by (15,5) mm.
    /// </summary>
    public double BaseYMm { get; init; }
    public double BaseZMm { get; init; }

    /// <summary>Destination point X (mm, sketch-local).</summary>
    public double DestXMm { get; init; }

    public double DestYMm { get; init; }
    public double DestZMm { get; init; }

    /// <summary>
    /// False unless the input sets keepRelations or keep_relations to true.
    /// </summary>
    public bool KeepRelations { get; init; }
}
