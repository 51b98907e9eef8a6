using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// ONE hole-circle callout: its reference view and its offset from that view's centre.
/// </summary>
public sealed record HoleCalloutPlacement(
    [property: JsonPropertyName("referenceView")] string ReferenceView,
    [property: JsonPropertyName("flatPattern")] bool FlatPattern,
    [property: JsonPropertyName("offsetFromViewCenter")] double[] OffsetFromViewCenter);
