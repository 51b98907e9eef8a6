namespace Vellafen.FeatureEngine.Operations.ChamferCreate;

using Vellafen.FeatureEngine.Contracts;

/// <summary>
/// Request settings for one chamfer feature; ComponentPath carries the assembly component scope
/// required by IComponentScopedSpec.
/// </summary>
public sealed record ChamferCreateSpec : IComponentScopedSpec
{
    public ChamferCreateType ChamferType { get; init; }
    public double DistanceMeters { get; init; }
    public double Distance2Meters { get; init; }
    public double AngleRadians { get; init; }
    public bool Flip { get; init; }
    public bool SelectFaceEdges { get; init; }
    public bool SelectSimilarEdges { get; init; }
    public string? ComponentPath { get; init; }
    /// <summary>
    /// Both lists default to empty rather than null, so an unset request reads as "no explicit
    /// edges" and falls through to EdgeSelector.
    /// </summary>
    public IReadOnlyList<string> EdgePids { get; init; } = [];
    public IReadOnlyList<string> VertexPids { get; init; } = [];
    /// <summary>Autonomous edge selection when no persistentIds are supplied:
    /// same-shape (all four sides of a rectangle), OD (the rim), or face:&lt;token&gt;
    /// (edges of a named face). Resolved fresh on every execute().</summary>
    public string? EdgeSelector { get; init; }
}
