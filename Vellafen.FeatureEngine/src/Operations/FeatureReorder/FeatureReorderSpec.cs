namespace Vellafen.FeatureEngine.Operations.FeatureReorder;

using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

/// <summary>
/// Spec for reorder_feature.
/// Implements IComponentScopedSpec so that componentPath is part of the JSON-input schema.
/// </summary>
public sealed class FeatureReorderSpec : IComponentScopedSpec
{
    /// <summary>
    /// Defaults to empty, which ValidateSpec rejects, so a spec built directly without a name never
    /// reaches SolidWorks.
    /// </summary>
    [JsonPropertyName("featureName")]
    public string FeatureName { get; init; } = string.Empty;

    /// <summary>
    /// Anchor feature name used for position="before" or "after".
    /// Required when position is "before" or "after"; ignored when position is "top" or "end".
    /// </summary>
    [JsonPropertyName("targetFeatureName")]
    public string? TargetFeatureName { get; init; }

    /// <summary>Where to position featureName: "before" targetFeatureName, "after" targetFeatureName, "top", or "end".</summary>
    [JsonPropertyName("position")]
    public string Position { get; init; } = "before";

    /// <summary>Optional component path for assembly reorders (e.g. "Housing-1"). Resolved via
    /// AssemblyComponentResolver.Resolve before calling ReorderFeature so the named feature lookup
    /// happens against the right component document.</summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
