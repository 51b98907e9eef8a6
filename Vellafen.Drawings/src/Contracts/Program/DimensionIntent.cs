using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Program;

/// <summary>
/// One dimension a program places: what it measures (kind, feature, axis, value), the view it is
/// placed in, and where its text sits, with the step that decided it.
/// </summary>
public sealed class DimensionIntent
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";

    /// <summary>"overall", "location", "callout" and the like.</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";

    [JsonPropertyName("feature")] public string? Feature { get; set; }
    [JsonPropertyName("featureKind")] public string? FeatureKind { get; set; }

    /// <summary>The program view it is placed in.</summary>
    [JsonPropertyName("view")] public string View { get; set; } = "";

    /// <summary>The model axis it measures along (<see cref="GeometryAxis"/>); null for a size with no axis.</summary>
    [JsonPropertyName("axis")] public int? Axis { get; set; }

    [JsonPropertyName("valueMm")] public double? ValueMm { get; set; }

    /// <summary>How many features a callout stands for.</summary>
    [JsonPropertyName("count")] public int? Count { get; set; }

    /// <summary>A callout's text.</summary>
    [JsonPropertyName("text")] public string? Text { get; set; }

    /// <summary>The datum a location is measured from.</summary>
    [JsonPropertyName("datum")] public string? Datum { get; set; }

    /// <summary>The dimensioning scheme it belongs to ("baseline", ...).</summary>
    [JsonPropertyName("scheme")] public string? Scheme { get; set; }

    [JsonPropertyName("fromMm")] public double[]? FromMm { get; set; }
    [JsonPropertyName("toMm")] public double[]? ToMm { get; set; }

    /// <summary>Where a reference placed the text, in view millimetres.</summary>
    [JsonPropertyName("textAtMm")] public double[]? TextAtMm { get; set; }

    [JsonPropertyName("step")] public ProgramStep? Step { get; set; }
}
