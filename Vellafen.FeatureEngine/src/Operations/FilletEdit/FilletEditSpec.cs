using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// Typed tool input shared by the validator and the executor.
/// </summary>
public sealed record FilletEditSpec : IComponentScopedSpec, IFeatureTargetedSpec
{
    /// <summary>
    /// Feature name as it appears in the SolidWorks feature tree. Case-insensitive.
    /// </summary>
    public required string FeatureName { get; init; } = "";

    /// <summary>
    /// Explicit implementation keeps TargetFeatureName off the public record surface while shared
    /// code can still find the target.
    /// </summary>
    string IFeatureTargetedSpec.TargetFeatureName => FeatureName;

    /// <summary>
    /// New fillet radius in <b>metres</b> (canonical SW API unit). The wrapper normalizes
    /// common alias keys (<c>radiusMm</c>, <c>radiusInMm</c>, <c>radius_mm</c>, …) into metres.
    /// </summary>
    public double Radius { get; init; }

    /// <summary>
    /// A relative change instead of an absolute <see cref="Radius"/>. Resolved by the
    /// executor against the fillet's CURRENT radius, inside its definition lease.
    /// Exactly one of <see cref="Radius"/> / <see cref="Relative"/> is expected; supplying both refuses.
    /// </summary>
    public RelativeMagnitude Relative { get; init; } = RelativeMagnitude.None;

    /// <summary>
    /// Optional. When the active document is an Assembly, the component name to resolve
    /// before walking the feature tree (e.g. 'Shaft-1').
    /// </summary>
    public string? ComponentPath { get; init; }
}
