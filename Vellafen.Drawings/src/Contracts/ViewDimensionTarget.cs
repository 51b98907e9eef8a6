using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// What a view may need connected, recorded until correlation fills it: the view's
/// shown axes when that confines what is worth placing there, the dimension budget
/// for that confinement (0 when not established), the reason either was set, the
/// dimension types its examples carried, and whether its dimensions mark the model.
/// </summary>
public sealed class ViewDimensionTarget
{
    /// <summary>The view the target applies to.</summary>
    [JsonPropertyName("viewId")] public string ViewId { get; init; } = "";

    /// <summary>The view's kind.</summary>
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";

    /// <summary>
    /// The axes this view is confined to. Null when the sheet draws the part
    /// whole and so confines nothing.
    /// </summary>
    [JsonPropertyName("shown")] public ShownAxes? Shown { get; init; }

    /// <summary>How many dimensions this view should carry — its budget, not the most seen on it. 0 when not established.</summary>
    [JsonPropertyName("maxDims")] public int MaxDims { get; init; }

    /// <summary>What established the view's confinement or budget.</summary>
    [JsonPropertyName("reason")] public string? Reason { get; init; }

    /// <summary>
    /// Every type of dimension this view carries across the examples.
    /// </summary>
    [JsonPropertyName("observedTypes")] public List<string>? ObservedTypes { get; init; }

    /// <summary>
    /// Whether this view's dimensions mark the model rather than the drawing;
    /// null when its instances carry no decoded marks.
    /// </summary>
    [JsonPropertyName("markAsReference")] public bool? MarkAsReference { get; init; }
}
