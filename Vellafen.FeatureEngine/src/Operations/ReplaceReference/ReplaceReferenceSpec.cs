using System.Collections.Generic;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// The spec the executor receives. It is also serializable under camelCase names that match the
/// canonical aliases.
/// </summary>
public sealed record ReplaceReferenceSpec : IFeatureTargetedSpec, IComponentScopedSpec
{
    /// <summary>The feature to repair, as get_whats_wrong named it.</summary>
    [JsonPropertyName("featureName")]
    public string FeatureName { get; init; } = "";

    /// <summary>
    /// Exposed through the interface so shared dispatch code can find the target feature without
    /// knowing this record type.
    /// </summary>
    string IFeatureTargetedSpec.TargetFeatureName => FeatureName;

    /// <summary>
    /// The kind of reference being replaced; null lets the feature decide.
    /// </summary>
    [JsonPropertyName("reference")]
    public FeatureReferenceKind? Reference { get; init; }

    /// <summary>
    /// The new plane, by name.
    /// </summary>
    [JsonPropertyName("planeName")]
    public string? PlaneName { get; init; }

    /// <summary>The new face's PID string, as get_faces returned it.</summary>
    [JsonPropertyName("facePid")]
    public string? FacePid { get; init; }

    /// <summary>
    /// The new face, given as a selector rather than a PID.
    /// </summary>
    [JsonPropertyName("faceSelector")]
    public string? FaceSelector { get; init; }

    /// <summary>The new edge PIDs, as get_edges returned them.</summary>
    [JsonPropertyName("edgePids")]
    public IReadOnlyList<string> EdgePids { get; init; } = [];

    /// <summary>
    /// The new edges, given as a single selector rather than PIDs.
    /// </summary>
    [JsonPropertyName("edgeSelector")]
    public string? EdgeSelector { get; init; }

    /// <summary>Direction of the restored reference — defaults to forward.</summary>
    [JsonPropertyName("forward")]
    public bool Forward { get; init; } = true;

    /// <summary>
    /// The assembly component whose sub-model holds the feature; null addresses the top model.
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
