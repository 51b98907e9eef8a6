/*
 * Holds one extrude feature's settings in init-only properties and defines the sketch and contour
 * types it points to. Depth, end condition and draft come in forward and reverse pairs. Nullable
 * members stay null when they are not set, and the two end-condition name strings default to
 * empty.
 */
namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

using System.Collections.Generic;

public sealed class ExtrudeParameters
{
    public double ForwardDepthMeters { get; init; }
    public double ReverseDepthMeters { get; init; }
    public int ForwardEndCondition { get; init; }
    public string ForwardEndConditionName { get; init; } = "";
    public int ReverseEndCondition { get; init; }
    public string ReverseEndConditionName { get; init; } = "";
    public double[]? DirectionVector { get; init; }
    public bool? ReverseDirection { get; init; }
    public bool? BothDirections { get; init; }
    /// <summary>
    /// Which side of the profile a cut removes; read on cut extrudes.
    /// </summary>
    public bool? FlipSideToCut { get; init; }
    /// <summary>
    /// How many contours the feature uses when it extrudes selected contours only.
    /// </summary>
    public int? SelectedContourCount { get; init; }
    public double? ForwardDraftAngleRadians { get; init; }
    public double? ReverseDraftAngleRadians { get; init; }
    public bool? DraftOutward { get; init; }
    public bool? MergeResult { get; init; }
    public SketchReference? Sketch { get; init; }
    /// <summary>
    /// Nothing ties this list's length to SelectedContourCount; the two are set independently.
    /// </summary>
    public List<ContourSelection>? SelectedContours { get; init; }
    public ReferenceEntity? ForwardUpToEntity { get; init; }
    public ReferenceEntity? ReverseUpToEntity { get; init; }
    public double? OffsetDistanceMeters { get; init; }
    public bool? ThinFeature { get; init; }
    public double? ThinWallThicknessMeters { get; init; }
}

/// <summary>
/// A plain class rather than a record, so two instances describing the same sketch compare by
/// identity, unlike the records beside it.
/// </summary>
public sealed class SketchReference
{
    public string? Name { get; init; }
    public int? FeatureId { get; init; }
    public string? PersistentReferenceId { get; init; }
}

/// <summary>
/// Record equality here compares Centroid by array reference, not by its coordinates.
/// </summary>
public sealed record ContourSelection
{
    public int Index { get; init; }
    public bool IsOuter { get; init; }
    public double? AreaSquareMeters { get; init; }
    public double[]? Centroid { get; init; }
    public int? SegmentCount { get; init; }
    public string? PersistentReferenceId { get; init; }
}
