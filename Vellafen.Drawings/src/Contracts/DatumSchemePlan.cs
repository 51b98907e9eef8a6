using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>The datum features a drawing labels, in the order their labels run, and why.</summary>
public sealed class DatumSchemePlan
{
    [JsonPropertyName("features")]
    public List<DatumFeaturePlan> Features { get; init; } = [];

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";
}

/// <summary>One datum feature: its label and the model axis its face is normal to.</summary>
public sealed class DatumFeaturePlan
{
    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("normalAxis")]
    public int NormalAxis { get; init; }

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";
}
