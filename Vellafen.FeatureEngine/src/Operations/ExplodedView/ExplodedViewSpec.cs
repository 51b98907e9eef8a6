using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// A validated exploded-view request against the active <b>assembly</b>: how far
/// apart to pull the components, which direction to pull them, and which
/// components are in the view.
///
/// <para>
/// No <c>Name</c>: the exploded view's name is the one SolidWorks gives it.
/// </para>
///
/// <para>
/// <see cref="ComponentPaths"/> are this assembly's own top-level components.
/// Empty means every top-level component; the executor reads the assembly rather
/// than taking the caller's word.
/// </para>
/// </summary>
public sealed record ExplodedViewSpec
{
    /// <summary>
    /// The distance between explode steps, in metres.
    /// <c>null</c> when omitted — the spacing is then derived from the largest
    /// component along the explode axis.
    /// </summary>
    [JsonPropertyName("spacingMeters")]
    public double? SpacingMeters { get; init; }

    /// <summary>
    /// The explode direction, along one of the assembly's three axes, or
    /// <c>null</c> to explode along the axis the components are already stacked on.
    /// </summary>
    [JsonPropertyName("direction")]
    public Vec3? Direction { get; init; }

    /// <summary>
    /// The components to explode, by name or path. Empty means every top-level
    /// component in the assembly.
    /// </summary>
    [JsonPropertyName("componentPaths")]
    public IReadOnlyList<string> ComponentPaths { get; init; } = [];

    /// <summary>True when the caller named components rather than exploding them all.</summary>
    public bool NamesComponents => ComponentPaths.Count > 0;
}
