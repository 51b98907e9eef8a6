using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Balloon settings for the plan. Both string fields keep their defaults unless set, so an empty
/// JSON object gives a square layout of circular balloons.
/// </summary>
public sealed class BalloonPlan
{
    /// Which view the item numbers balloon from.
    [JsonPropertyName("targetViewId")]
    public string? TargetViewId { get; init; }
    /// <summary>
    /// Layout and Style are free strings; nothing here checks them against the values named in the
    /// trailing notes.
    /// </summary>
    [JsonPropertyName("layout")] public string Layout { get; init; } = "square"; // circular|square
    [JsonPropertyName("style")] public string Style { get; init; } = "circular"; // circular|triangle
}
