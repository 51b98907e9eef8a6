/*
 * Describes one vertex as a record. Equality checks Point and AdjacentEdgePRIDs by reference, so
 * equal coordinates in separate arrays do not make two vertices equal.
 */
namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

using System;
using System.Collections.Generic;

public sealed record VertexReference
{
    public int Index { get; init; }
    public string? PersistentReferenceId { get; init; }
    public double[]? Point { get; init; }
    public List<string>? AdjacentEdgePRIDs { get; init; }
    public string? ParentFeatureName { get; init; }
}
