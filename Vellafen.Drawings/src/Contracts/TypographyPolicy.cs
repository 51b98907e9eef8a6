using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The typefaces a learned standard prefers for notes and dimensions.
/// </summary>
public sealed class TypographyPolicy
{
    [JsonPropertyName("noteFont")] public TextStyleRule? NoteFont { get; set; }
    [JsonPropertyName("dimensionFont")] public TextStyleRule? DimensionFont { get; set; }
    /// <summary>
    /// Counts sources at the policy level; each TextStyleRule carries its own count.
    /// </summary>
    [JsonPropertyName("sourceCount")] public int SourceCount { get; set; } // how many sources named a typeface policy at all
}

public sealed class TextStyleRule
{
    [JsonPropertyName("typeFace")] public string? TypeFace { get; set; }
    [JsonPropertyName("heightMm")] public double? HeightMm { get; set; }
    [JsonPropertyName("bold")] public bool? Bold { get; set; }
    [JsonPropertyName("sourceCount")] public int SourceCount { get; set; }
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
    [JsonPropertyName("variability")] public string Variability { get; set; } = "Unknown";
}
