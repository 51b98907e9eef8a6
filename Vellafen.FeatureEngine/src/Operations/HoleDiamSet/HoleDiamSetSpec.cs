using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.HoleDiamSet;

public sealed class HoleDiamSetSpec : IComponentScopedSpec, IFeatureTargetedSpec
{
    [JsonPropertyName("featureName")]
    public string FeatureName { get; init; } = "";

    /// <summary>
    /// Stable handle of a bore face on the hole.
    /// </summary>
    [JsonPropertyName("facePid")]
    public string? FacePid { get; init; }

    /// <summary>
    /// Stable handle of the hole feature itself.
    /// </summary>
    [JsonPropertyName("featurePid")]
    public string? FeaturePid { get; init; }

    /// <summary>
    /// The targeted-feature contract sees the feature name, falling back to the target reference's
    /// owning feature; it is empty when only a face handle picked the hole.
    /// </summary>
    string IFeatureTargetedSpec.TargetFeatureName =>
        string.IsNullOrEmpty(FeatureName) ? TargetRef?.OwningFeature ?? "" : FeatureName;

    /// <summary>
    /// Used only for absolute requests; relative and bounded specs leave it at zero.
    /// </summary>
    [JsonPropertyName("radiusMeters")]
    public double RadiusMeters { get; init; }

    /// <summary>
    /// Kept out of JSON: it only names the input parameter that supplied the size, for messages.
    /// </summary>
    [JsonIgnore]
    public string SizeKey { get; init; } = "the relative change";

    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }

    /// <summary>
    /// Unified target reference. <see cref="FeatureName"/> defaults to
    /// <see cref="CadTargetRef.OwningFeature"/> when no feature name is given.
    /// </summary>
    [JsonPropertyName("targetRef")]
    public CadTargetRef? TargetRef { get; init; }

    /// <summary>
    /// Relative change, scaled against the current bore.
    /// </summary>
    [JsonPropertyName("relative")]
    public RelativeMagnitude Relative { get; init; } = RelativeMagnitude.None;

    /// <summary>
    /// Validated absolute size bounds, on the diameter.
    /// </summary>
    [JsonPropertyName("bounds")]
    public SizeBounds Bounds { get; init; } = SizeBounds.None;
}
