using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.FeatureDelete;

/// <summary>
/// Input specification for the delete_feature operation.
/// The JSON name is the name that list_features returns for that node.
/// </summary>
public sealed class FeatureDeleteSpec : IFeatureTargetedSpec, IComponentScopedSpec
{
    /// <summary>
    /// The name of the feature node to remove from the tree.
    /// Feature names are shown in list_features() output; a status prefix on the name
    /// is ignored when matching.
    /// </summary>
    [JsonPropertyName("featureName")]
    public string? FeatureName { get; init; }

    /// <summary>
    /// Exposed through the shared interface only; in revert mode this is null.
    /// </summary>
    string? IFeatureTargetedSpec.TargetFeatureName => FeatureName;

    /// <summary>
    /// When true, the native layer ignores <see cref="FeatureName"/> for the lookup and
    /// deletes the last user-created feature in the feature tree. Intended for undo scenarios.
    /// </summary>
    [JsonIgnore]
    public bool RevertLast { get; init; }

    /// <summary>
    /// Optional path of the assembly component whose document holds the feature.
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
