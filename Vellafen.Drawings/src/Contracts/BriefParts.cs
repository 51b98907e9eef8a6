using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>A feature a drawing brief calls notable.</summary>
public sealed class BriefFeature
{
}

/// <summary>A callout a drawing brief suggests: its text and the feature it points at.</summary>
public sealed class BriefCallout
{
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("targetFeatureName")] public string? TargetFeatureName { get; set; }
}
