using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// A contract's input description written as a typed object; it serialises to the same JSON-schema
/// shape the <see cref="Schema"/> builders make (<c>type</c>, <c>description</c>, <c>properties</c>,
/// <c>required</c>).
/// </summary>
public sealed record ToolInputSchema(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("description"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Description = null,
    [property: JsonPropertyName("properties")] Dictionary<string, ToolInputProperty>? Properties = null,
    [property: JsonPropertyName("required"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Required = null);

/// <summary>One property of a <see cref="ToolInputSchema"/>.</summary>
public sealed record ToolInputProperty(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("description"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Description = null,
    [property: JsonPropertyName("enum"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Enum = null);
