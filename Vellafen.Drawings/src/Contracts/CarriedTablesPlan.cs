using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The tables a reference drawing carries, and the ones it leaves out.
/// </summary>
public sealed class CarriedTablesPlan
{
    [JsonPropertyName("reference")]
    public string Reference { get; init; } = "";

    /// <summary>
    /// Matching goes through DrawingTableKinds.Is rather than string equality; the first matching
    /// table wins, and null comes back when none matches.
    /// </summary>
    public CarriedTable? Of(string kind) => Tables.FirstOrDefault(table => DrawingTableKinds.Is(table.Kind, kind));

    [JsonPropertyName("tables")]
    public List<CarriedTable> Tables { get; init; } = [];

    [JsonPropertyName("leftOut")]
    public List<TableLeftOut> LeftOut { get; init; } = [];
}

/// <summary>The noun a report uses for each table kind VELLAFEN writes.</summary>
public static class CarriedTableNouns
{
    /// <summary>
    /// Throws for any kind outside these five rather than falling back to the raw kind, so a new
    /// table kind needs its noun added here.
    /// </summary>
    public static string Of(string kind) => kind switch
    {
        "weldment" => "cut list",
        "bom" => "BOM",
        "hole" => "hole table",
        "revision" => "revision table",
        "general" => "general table",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "only a table kind VELLAFEN writes has a name"),
    };
}
