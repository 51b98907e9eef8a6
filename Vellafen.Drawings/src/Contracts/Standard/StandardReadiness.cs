/*
 * Carries the standard's readiness report, read from JSON by Parse and named for display by
 * NameOf. Parse matches property names regardless of case through one shared options instance, and
 * returns null for null, empty or whitespace input. NameOf falls back to the given id when the
 * report is null or its display name is empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>The standard's health, as getDrawingStandardReadiness returns it.</summary>
public sealed class StandardReadiness
{
    [JsonPropertyName("baseStatus")] public string BaseStatus { get; set; } = "";
    [JsonPropertyName("learningStatus")] public string LearningStatus { get; set; } = "";
    [JsonPropertyName("healthStatus")] public string HealthStatus { get; set; } = "";

    [JsonPropertyName("family")] public string? Family { get; set; }
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
    [JsonPropertyName("byPartType")] public List<PartTypeReadiness>? ByPartType { get; set; }
    [JsonPropertyName("counts")] public ReadinessCounts? Counts { get; set; } = new();
    [JsonPropertyName("activeTemplate")] public ActiveTemplateReadiness? ActiveTemplate { get; set; } = new();
    [JsonPropertyName("lastLearnedAt")] public long? LastLearnedAt { get; set; }

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The standard's display name, or its id when it carries none.</summary>
    public static string? NameOf(StandardReadiness? readiness, string standardId) =>
        readiness?.DisplayName is { Length: > 0 } value ? value : standardId;

    /// <summary>
    /// Blank input never reaches the deserializer; a JSON null literal also yields null, and
    /// malformed JSON throws JsonException.
    /// </summary>
    public static StandardReadiness? Parse(string? json)
        => string.IsNullOrWhiteSpace(json)
            ? null
            : JsonSerializer.Deserialize<StandardReadiness>(json, Options);
}
