using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.FilletCreate;

/// <summary>
/// What to declare to build a fillet: the radius, the fillet type, which edges to
/// fillet, and the propagation and selection flags. Edges are targeted two ways:
/// <see cref="EdgePids"/> holds curve-selection PIDs of edges that are still
/// standing, and <see cref="EdgeSelector"/> holds a feature-edge selector a recorded
/// body names its edges with. Targets are PIDs, not live <c>Face2</c> or <c>Edge</c>
/// objects. <see cref="FacePids"/> names the faces a face fillet blends from, and is
/// empty for the edge fillet types.
/// </summary>
public sealed record FilletCreateSpec
    : IComponentScopedSpec {
    /// <summary>The fillet radius, in meters.</summary>
    public double RadiusMeters { get; init; }

    /// <summary>Constant radius, variable radius, or face fillet.</summary>
    public FilletCreateType FilletType { get; init; } = FilletCreateType.Constant;

    /// <summary>
    /// The start radius of a VariableRadius fillet, at the edges' first vertices.
    /// Zero when not set.
    /// </summary>
    public double StartRadiusMeters { get; init; }

    /// <summary>
    /// The end radius of a VariableRadius fillet, at the edges' last
    /// vertices. Zero when not set.
    /// </summary>
    public double EndRadiusMeters { get; init; }

    /// <summary>
    /// Whether the fillet flows along connected tangent edges. Defaults to true.
    /// </summary>
    public bool TangentPropagation { get; init; } = true;

    /// <summary>
    /// Whether the fillet selects similar edges too.
    /// </summary>
    public bool SelectSimilarEdges { get; init; }

    /// <summary>
    /// The component chain to the body whose edges these are, the document's root
    /// first, e.g. <c>PNEUMATICSCYLINDERASSY-1/Sub2-1</c>.
    /// null for a loose document, where the body is found top-level.
    /// </summary>
    public string? ComponentPath { get; init; }

    /// <summary>
    /// The edges as curve-selection PIDs: the identities the selection context
    /// returns for edges that are still standing.
    /// </summary>
    public IReadOnlyList<string> EdgePids { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The edges as a feature-edge selector, the selector a recorded body names its
    /// edges with; null when the targets go in <see cref="EdgePids"/> or
    /// <see cref="FacePids"/>.
    /// </summary>
    public string? EdgeSelector { get; init; }

    /// <summary>
    /// The faces a face fillet blends between, as face scope PIDs.
    /// Empty for the edge fillet types.
    /// </summary>
    public IReadOnlyList<string> FacePids { get; init; } = Array.Empty<string>();
}
