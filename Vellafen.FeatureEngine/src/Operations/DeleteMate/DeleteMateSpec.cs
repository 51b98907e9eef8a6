using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.DeleteMate;

/// <summary>
/// Inputs for the <c>delete_mate</c> tool.
/// </summary>
public sealed record DeleteMateSpec
{
    /// <summary>
    /// Name of the mate to delete, exactly as the tree names it: <c>Concentric1</c>, <c>Coincident4</c>.
    /// </summary>
    [JsonPropertyName("mateName")]
    public required string MateName { get; init; }
}
