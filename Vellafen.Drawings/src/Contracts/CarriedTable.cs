using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Contracts;

/// <summary>One table carried over from a reference: its kind, where it stands, and what it holds.</summary>
public sealed class CarriedTable
{
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    /// <summary>The noun a report names this table by.</summary>
    [JsonIgnore]
    public string Label => CarriedTableNouns.Of(Kind);

    /// <summary>The view a hole table is hosted by.</summary>
    [JsonPropertyName("hostViewId")]
    public string? HostViewId { get; init; }

    /// <summary>The model axis a hole table's holes run along.</summary>
    [JsonPropertyName("holeAxis")]
    public int? HoleAxis { get; init; }

    [JsonPropertyName("anchorType")]
    public string? AnchorType { get; init; }

    /// <summary>The table's position point as fractions of the sheet's size.</summary>
    [JsonPropertyName("normalizedAnchor")]
    public double[]? NormalizedAnchor { get; init; }

    /// <summary>The whole table as fractions of the sheet's size.</summary>
    [JsonPropertyName("normalizedZone")]
    public double[]? NormalizedZone { get; init; }

    /// <summary>A general table's cell text by row.</summary>
    [JsonPropertyName("cells")]
    public List<List<string>>? Cells { get; init; }

    [JsonPropertyName("mergedCells")]
    public List<DdmMergedCell>? MergedCells { get; init; }

    [JsonPropertyName("size")]
    public TableSize? Size { get; init; }

    /// <summary>The columns a general table leaves blank, as this part gives no value for them.</summary>
    [JsonPropertyName("leftBlank")]
    public List<string>? LeftBlank { get; init; }

    /// <summary>The blank rows a revision table carries below its header.</summary>
    [JsonPropertyName("blankRows")]
    public int BlankRows { get; init; }

    /// <summary>The release a revision table backs.</summary>
    [JsonPropertyName("release")]
    public RevisionRelease? Release { get; init; }
}
