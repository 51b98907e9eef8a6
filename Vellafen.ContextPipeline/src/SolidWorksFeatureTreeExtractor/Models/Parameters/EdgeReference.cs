/*
 * Describes one selected edge or face as a record, so two instances compare equal when all members
 * match. Arrays and lists compare by reference, so copies with equal coordinates held in separate
 * arrays are not equal.
 */
namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

using System;
using System.Collections.Generic;

public sealed record EdgeReference
{
    public int Index { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null when it is not set.
    /// </summary>
    public string EntityType { get; init; } = "";
    public string? PersistentReferenceId { get; init; }
    public string? SelectionName { get; init; }
    public string? ParentFeatureName { get; init; }
    public string? ParentFeatureType { get; init; }
    public double? LengthMeters { get; init; }
    public double? AreaSquareMeters { get; init; }
    public string? CurveType { get; init; }
    public string? SurfaceType { get; init; }
    /// <summary>
    /// Points are plain arrays, and nothing here checks their length.
    /// </summary>
    public double[]? StartPoint { get; init; }
    public double[]? EndPoint { get; init; }
    public double[]? MidPoint { get; init; }
    public double[]? CenterPoint { get; init; }
    public double? RadiusMeters { get; init; }
    public double[]? FaceNormal { get; init; }
    public double[]? FaceCentroid { get; init; }
    public List<string>? AdjacentFacePRIDs { get; init; }
    public int? LoopIndex { get; init; }
    public bool? IsTangentPropagated { get; init; }
    public double? LocalRadiusMeters { get; init; }
}
