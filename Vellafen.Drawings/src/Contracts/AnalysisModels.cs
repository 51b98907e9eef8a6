/*
 * Plain data contracts read and written with System.Text.Json under camelCase property names: a
 * per-view callout rule and a drawing brief. The brief's collections start as empty lists, so JSON
 * that lacks those keys still gives non-null collections.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

public sealed class FeatureCalloutRule
{
    [JsonPropertyName("viewRole")] public string ViewRole { get; set; } = "";
    [JsonPropertyName("observedText")] public string? ObservedText { get; set; }
    [JsonPropertyName("targetKind")] public string TargetKind { get; set; } = "unknown";
    /// <summary>
    /// Null when the key is absent. Nothing here fixes the array's length, so callers must check
    /// the element count before indexing.
    /// </summary>
    [JsonPropertyName("offsetFromViewCenter")] public double[]? OffsetFromViewCenter { get; set; }
    [JsonPropertyName("sourceCount")] public int SourceCount { get; set; }
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

public sealed class DrawingBrief
{
    [JsonPropertyName("notableFeatures")] public List<BriefFeature> NotableFeatures { get; set; } = new();
    [JsonPropertyName("suggestedCallouts")] public List<BriefCallout> SuggestedCallouts { get; set; } = new();
    [JsonPropertyName("dimensioningEmphasis")] public List<string> DimensioningEmphasis { get; set; } = new();
    [JsonPropertyName("risks")] public List<string> Risks { get; set; } = new();
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}
