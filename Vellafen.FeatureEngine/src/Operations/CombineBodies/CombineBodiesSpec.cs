using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.CombineBodies;

/// <summary>
/// <c>combine_bodies</c> input.
/// </summary>
public sealed class CombineBodiesSpec
{
    /// <summary>Operation: add (union), subtract (difference), or common (intersection).</summary>
    [JsonPropertyName("operation")] public CombineOperation Operation { get; init; } = CombineOperation.Add;

    /// <summary>Optional body kept in place. Required for subtract and common. Omit for union.</summary>
    [JsonPropertyName("mainBodyName")] public string? MainBodyName { get; init; }

    /// <summary>Bodies to combine; when empty, every other body in the part is used.</summary>
    [JsonPropertyName("toolBodyNames")] public IReadOnlyList<string> ToolBodyNames { get; init; } = [];
}
