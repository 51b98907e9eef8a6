using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One feature row of the prompt snapshot: its name, an optional persistent id, and its
/// type, which is used for filtering but not serialised.
/// </summary>
public sealed record FeatureTreeEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("pid")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Pid,
    [property: JsonIgnore] string? Type = null);
