/*
 * A JSON contract for a learned sheet layout: sheet class, orientation and template, the revision
 * and BOM table forms and columns, placed zones, note anchors and view rules. Each piece carries
 * its own source count and confidence. The policy as a whole also carries a variability word, read
 * through LearnedVariability, which defaults to Unknown. Nothing here validates the strings, and
 * every absent scalar stays null.
 */
namespace Vellafen.Drawings.Contracts;

public sealed class LayoutPolicy
{
    [System.Text.Json.Serialization.JsonPropertyName("sheetSizeClass")]
    public string? SheetSizeClass { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("orientation")]
    public string? Orientation { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("templateName")]
    public string? TemplateName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("revisionTableForm")]
    public TableForm? RevisionTableForm { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("bomTableForm")]
    public TableForm? BomTableForm { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("bomTableType")]
    public string? BomTableType { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("isoCorner")]
    public string? IsoCorner { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("titleBlock")]
    public ZoneRef? TitleBlock { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("revisionTable")]
    public ZoneRef? RevisionTable { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("notesBlock")]
    public ZoneRef? NotesBlock { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("bomTable")]
    public ZoneRef? BomTable { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("dimensionDensity")]
    public string? DimensionDensity { get; set; }

    /// <summary>
    /// Nullable so that "no reading" stays distinct from an average of zero dimensions per view.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("avgDimensionsPerView")]
    public double? AvgDimensionsPerView { get; set; }

    /// <summary>
    /// The list initializers mean JSON that omits these members still deserializes to empty lists
    /// rather than null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("revisionTableColumns")]
    public List<string> RevisionTableColumns { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("bomTableColumns")]
    public List<string> BomTableColumns { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("noteAnchors")]
    public List<NoteAnchorRule> NoteAnchors { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("views")]
    public List<ViewLayoutRule> Views { get; set; } = new();

    /// <summary>
    /// These count and score the policy as a whole; each ZoneRef keeps its own pair.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("sourceCount")]
    public int SourceCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    /// <see cref="LearnedVariability"/>.
    [System.Text.Json.Serialization.JsonPropertyName("variability")]
    public string Variability { get; set; } = LearnedVariability.Unknown;
}

/// <summary>
/// One placed zone: a zone word plus optional position, box and anchoring, each of which stays null
/// when the JSON omits it.
/// </summary>
public sealed class ZoneRef
{
    [System.Text.Json.Serialization.JsonPropertyName("zone")]
    public string Zone { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("normalizedPosition")]
    public double[]? NormalizedPosition { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("anchored")]
    public bool? Anchored { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("anchorType")]
    public string? AnchorType { get; set; }

    /// <summary>Canonical: the zone's extents as <c>[minX, minY, maxX, maxY]</c> fractions of the sheet.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("normalizedBbox")]
    public double[]? NormalizedBbox { get; set; }

    /// <summary>
    /// Per-zone evidence, so one zone can be better supported than the policy it sits in.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("sourceCount")]
    public int SourceCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("confidence")]
    public double Confidence { get; set; }
}

/// <summary>
/// Plain string constants, so the JSON carries words, and both predicates compare them without
/// case. For example, IsPrescriptive("Unknown") is true and IsPrescriptive("variable") is false,
/// while Binds("Unknown") is false. A null word equals neither constant, so it counts as
/// prescriptive but does not bind.
/// </summary>
public static class LearnedVariability
{
    /// <summary>No source output established whether this property is invariant.</summary>
    public const string Unknown = "Unknown";

    /// <summary>Every source output binds this property to constant content.</summary>
    public const string Fixed = "Fixed";

    /// <summary>At least one source output contradicts a binding — the statistic is a mean over it.</summary>
    public const string Variable = "Variable";

    /// <summary>
    /// False when sources contradict, and the statistic is only a mean that no source
    /// output ever was; true otherwise.
    /// </summary>
    public static bool IsPrescriptive(string variability) =>
        !string.Equals(variability, Variable, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when generation must impose this value — the only state that binds.</summary>
    public static bool Binds(string variability) =>
        string.Equals(variability, Fixed, StringComparison.OrdinalIgnoreCase);
}
