/*
 * Carries one validated edit_chamfer request from the normalizer to the executor, with sizes
 * already in metres and radians.
 */
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.ChamferEdit;

/// <summary>
/// Marked as both component-scoped and feature-targeted; the feature-target name is supplied
/// explicitly below.
/// </summary>
public sealed record ChamferEditSpec : IComponentScopedSpec, IFeatureTargetedSpec
{
    /// <summary>Name of the chamfer feature to edit (e.g. "Chamfer1"). Required.</summary>
    public string FeatureName { get; init; } = "";

    /// <summary>
    /// An explicit implementation, so TargetFeatureName is reachable only through the interface and
    /// always mirrors FeatureName.
    /// </summary>
    string IFeatureTargetedSpec.TargetFeatureName => FeatureName;

    /// <summary>Optional: new D1 distance in meters. null = leave unchanged.</summary>
    public double? DistanceMeters { get; init; }

    /// <summary>Optional: new D2 distance in meters (distance-distance chamfer only). null = leave unchanged.</summary>
    public double? Distance2Meters { get; init; }

    /// <summary>Optional: new chamfer angle in radians (angle-distance chamfer only). null = leave unchanged.</summary>
    public double? AngleRadians { get; init; }

    /// <summary>Optional: a RELATIVE change to the chamfer distance, produced by <c>RelativeMagnitudeReader</c>. Unspecified ⇒ the chamfer is set absolutely via <see cref="DistanceMeters"/>.</summary>
    public RelativeMagnitude Relative { get; init; } = RelativeMagnitude.None;

    /// <summary>Assembly context: component instance name for components inside an Assembly document.</summary>
    public string? ComponentPath { get; init; }
}
