using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Where a sheet stands in its set: its index and the number of sheets.
/// </summary>
public sealed record ReviewSheetPosition(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("count")] int Count)
{
    /// <summary>Whether the set has more than one sheet.</summary>
    [JsonIgnore]
    public bool OneOfSeveral => Count > 1;
}
