/*
 * Data classes that mirror the `generationHints` JSON of a reference drawing, bound by
 * System.Text.Json through their `JsonPropertyName` attributes. `GenerationHints` is the root: it
 * holds sheet-wide fields and three lists, one of view hints, one of table hints and one of note
 * hints. The classes hold no logic. Defaults come from the property initialisers, and they hold
 * only where a key is missing from the JSON.
 */
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Structured placement and formatting guidance extracted from a reference drawing
/// (<c>generationHints</c> in <c>vellafen.drawings.extracted/1</c>). Absent on legacy bundles.
/// </summary>
public sealed class GenerationHints
{
    /// <summary>e.g. A4, A3.</summary>
    [JsonPropertyName("sheetSizeClass")]
    public string SheetSizeClass { get; set; }

    [JsonPropertyName("orientation")]
    public string Orientation { get; set; }

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    /// <summary>
    /// If the JSON has no key here, the list stays empty rather than null, so readers can loop over
    /// it without a null check; an explicit JSON null still sets it to null.
    /// </summary>
    [JsonPropertyName("views")]
    public List<ViewGenerationHint> Views { get; set; } = [];

    [JsonPropertyName("tables")]
    public List<TableGenerationHint> Tables { get; set; } = [];

    [JsonPropertyName("notes")]
    public List<NoteGenerationHint> Notes { get; set; } = [];
}

/// <summary>One view row from the reference sheet, expressed as an automation recipe.</summary>
public sealed class ViewGenerationHint
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    [JsonPropertyName("modelViewName")]
    public string ModelViewName { get; set; }

    /// <summary>
    /// Only this property is left out of the output when null; every other null property here is
    /// written out as JSON null.
    /// </summary>
    [JsonPropertyName("exploded")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Exploded { get; set; }

    /// <summary>
    /// No length or range is checked here, and it stays null where the key is missing.
    /// </summary>
    [JsonPropertyName("normalizedCenter")]
    public double[] NormalizedCenter { get; set; }

    [JsonPropertyName("zone")]
    public string Zone { get; set; }

    /// <summary>standard_0_8, standard_1_2, …  scaleMode automatic when unsure.</summary>
    [JsonPropertyName("scaleMode")]
    public string ScaleMode { get; set; }

    /// <summary>
    /// This is nullable, so a missing scale reads as null rather than 0.
    /// </summary>
    [JsonPropertyName("scaleDecimal")]
    public double? ScaleDecimal { get; set; }

    [JsonPropertyName("createWith")]
    public string CreateWith { get; set; } = "";

    [JsonPropertyName("displayMode")]
    public string DisplayMode { get; set; }

    [JsonPropertyName("edgesInShadedMode")]
    public bool? EdgesInShadedMode { get; set; }

    [JsonPropertyName("sectionLabelFormat")]
    public string SectionLabelFormat { get; set; }

    [JsonPropertyName("parentRole")]
    public string ParentRole { get; set; }

    [JsonPropertyName("direction")]
    public string Direction { get; set; }

    [JsonPropertyName("configName")]
    public string ConfigName { get; set; }

    [JsonPropertyName("hideBendLines")]
    public bool? HideBendLines { get; set; }

    /// <summary>
    /// This is a plain int, so a missing key reads as 0.
    /// </summary>
    [JsonPropertyName("sourceCount")]
    public int SourceCount { get; set; }

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    /// <summary>
    /// "Unknown" is the same default that `ExtractedItem.Variability` uses.
    /// </summary>
    [JsonPropertyName("variability")]
    public string Variability { get; set; } = "Unknown";
}

/// <summary>A BOM or revision table head on the reference sheet.</summary>
public sealed class TableGenerationHint
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("anchored")]
    public bool? Anchored { get; set; }

    /// <summary>BottomRight, BottomLeft, TopRight, TopLeft.</summary>
    [JsonPropertyName("anchorType")]
    public string AnchorType { get; set; }

    [JsonPropertyName("zone")]
    public string Zone { get; set; }

    [JsonPropertyName("normalizedPosition")]
    public double[] NormalizedPosition { get; set; }

    /// <summary>
    /// This is the same `TableForm` type that `EditConventions.BomForm` carries.
    /// </summary>
    [JsonPropertyName("form")]
    public TableForm Form { get; set; }

    [JsonPropertyName("columns")]
    public List<string> Columns { get; set; } = [];

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }
}

/// <summary>A sheet or per-view note observed on the reference drawing.</summary>
public sealed class NoteGenerationHint
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("appliesTo")]
    public List<string> AppliesTo { get; set; } = [];

    [JsonPropertyName("zone")]
    public string Zone { get; set; }

    [JsonPropertyName("normalizedPosition")]
    public double[] NormalizedPosition { get; set; }

    [JsonPropertyName("placementSource")]
    public string PlacementSource { get; set; }

    [JsonPropertyName("route")]
    public string Route { get; set; }

    /// <summary>
    /// This is nullable, so a missing colour stays null rather than becoming 0.
    /// </summary>
    [JsonPropertyName("color")]
    public int? Color { get; set; }

    /// <summary>
    /// This is a plain double, so a missing confidence reads as 0 and cannot be told apart from a
    /// stated 0.
    /// </summary>
    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }
}
