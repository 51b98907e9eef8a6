using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One page's revision-date stamp. <c>date</c> is the ISO 8601 calendar date as printed;
/// <c>pattern</c> names the cell role that held it. Shared by
/// <c>vellafen.drawing.revision-dates@v1</c> and the <c>vellafen.drawing.sheet@v1</c> capsule.
/// </summary>
public sealed record RevisionDateStamp(
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("pattern")] string Pattern,
    [property: JsonPropertyName("source")] DateStampSource Source)
{
    /// <summary>Set (and only set) by <see cref="DateStampSource.Conflict"/>; null on an unsettled
    /// conflict.</summary>
    [JsonPropertyName("settledBy")]
    public DateOrderSource? SettledBy { get; init; }

    /// <summary>Set only for <see cref="DateStampSource.Unrecognized"/>.</summary>
    [JsonPropertyName("family")]
    public string? Family { get; init; }
}
