using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchTrimCorner;

/// <summary>
/// Validated input for trimming or extending two sketch lines to a corner.
/// </summary>
public sealed record SketchTrimCornerSpec : IFeatureTargetedSpec
{
    /// <summary>The targeted feature, which is the sketch.</summary>
    public string? TargetFeatureName => SketchName;

    /// <summary>Sketch feature name.</summary>
    public string? SketchName { get; init; }

    /// <summary>Sketch persistent id.</summary>
    public string? SketchPid { get; init; }

    /// <summary>Persistent id of the first line segment.</summary>
    public string SegmentPid1 { get; init; } = "";

    /// <summary>Persistent id of the second line segment.</summary>
    public string SegmentPid2 { get; init; } = "";
}
