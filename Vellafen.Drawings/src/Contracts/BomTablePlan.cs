using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>The bill of materials a drawing gets: its type, columns, numbering and where it stands.</summary>
public sealed class BomTablePlan
{
    [JsonPropertyName("bomType")]
    public string BomType { get; init; } = "";

    /// <summary>Whether the table is anchored to the sheet format's anchor point.</summary>
    [JsonPropertyName("anchored")]
    public bool Anchored { get; init; }

    [JsonPropertyName("anchorType")]
    public string? AnchorType { get; init; }

    /// <summary>The table's position as fractions of the sheet's size.</summary>
    [JsonPropertyName("normalizedPosition")]
    public double[]? NormalizedPosition { get; init; }

    [JsonPropertyName("configuration")]
    public string? Configuration { get; init; }

    /// <summary>The column titles, in order.</summary>
    [JsonPropertyName("columns")]
    public List<string> Columns { get; init; } = [];

    [JsonPropertyName("form")]
    public TableForm? Form { get; init; }

    [JsonPropertyName("numbering")]
    public string? Numbering { get; init; }

    [JsonPropertyName("detailedCutList")]
    public bool? DetailedCutList { get; init; }

    [JsonPropertyName("size")]
    public TableSize? Size { get; init; }

    /// <summary>The sheet zone held for the parts list.</summary>
    [JsonPropertyName("reservedZone")]
    public double[]? ReservedZone { get; init; }
}
