using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The display modes a drawing view paints with, in the policy's vocabulary.
/// </summary>
public static class DrawingDisplayModes
{
    /// <summary>
    /// These are short codes used in the policy, not the CAD system's own display-mode names.
    /// </summary>
    public const string Wireframe = "wireframe";
    public const string HiddenLinesVisible = "hlv";
    public const string HiddenLinesRemoved = "hlr";
    public const string Shaded = "shaded";
    public const string ShadedWithEdges = "shaded_edges";

    public static readonly IReadOnlyList<string> All =
        [Wireframe, HiddenLinesVisible, HiddenLinesRemoved, Shaded, ShadedWithEdges];
}

/// <summary>
/// The drafting conventions a document carries: how it dimensions, which
/// annotations it uses, its arrows, and — per view role — which dimensions tend
/// to appear.
/// </summary>
public sealed class DimensionPolicy
{
    /// <summary>
    /// A share in [0, 1]; null means no dimensions were seen to take a ratio over, which is not the
    /// same as 0.
    /// </summary>
    [JsonPropertyName("referenceDimensionRatio")] public double? ReferenceDimensionRatio { get; set; }

    /// <summary>
    /// A share over flat-pattern views; null when no flat-pattern dimension was observed.
    /// </summary>
    [JsonPropertyName("flatPatternParenthesisRatio")] public double? FlatPatternParenthesisRatio { get; set; }

    /// <summary>
    /// The share of part/assembly-view dimensions carrying parentheses around
    /// their value. Absent (rather than zero) when no part-view dimension was
    /// observed.
    /// </summary>
    [JsonPropertyName("partViewParenthesisRatio")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PartViewParenthesisRatio { get; set; }

    /// <summary>
    /// The share of part/assembly-view dimensions that mark the model rather
    /// than the drawing. Null when no such dimensions were observed.
    /// </summary>
    [JsonPropertyName("modelDimensionRatio")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ModelDimensionRatio { get; set; }

    /// <summary>
    /// The share of dimensions marked for drawing. Null when no such dimensions
    /// were observed.
    /// </summary>
    [JsonPropertyName("markedForDrawingRatio")] public double? MarkedForDrawingRatio { get; set; }

    /// <summary>Explicit model-mark policy; null when the sheets supplied no usable instance.</summary>
    [JsonPropertyName("insertMarkedModelAnnotations")] public bool? InsertMarkedModelAnnotations { get; set; }

    /// <summary>Whether the examples carry geometric-tolerance frames; null when no trusted example supplied evidence.</summary>
    [JsonPropertyName("usesGeometricTolerances")] public bool? UsesGeometricTolerances { get; set; }

    /// <summary>Whether the examples carry datum tags; null when no trusted example supplied evidence.</summary>
    [JsonPropertyName("usesDatums")] public bool? UsesDatums { get; set; }

    /// <summary>Whether the examples carry surface-finish symbols; null when no trusted example supplied evidence.</summary>
    [JsonPropertyName("usesSurfaceFinishes")] public bool? UsesSurfaceFinishes { get; set; }

    /// <summary>Whether the examples carry cosmetic-thread callouts; null when no trusted example supplied evidence.</summary>
    [JsonPropertyName("usesCosmeticThreads")] public bool? UsesCosmeticThreads { get; set; }

    /// <summary>The arrow geometry the examples drew most often; null when they decoded none.</summary>
    [JsonPropertyName("arrows")] public ArrowPolicy? Arrows { get; set; }

    /// <summary>
    /// The dimension types a view of each role carries.
    /// </summary>
    [JsonPropertyName("byViewRole")] public List<ViewDimensionRule> ByViewRole { get; set; } = new();

    /// <summary>How many distinct examples the policy was learned from — the support behind every ratio and rule.</summary>
    [JsonPropertyName("sourceCount")] public int SourceCount { get; set; }

    /// <summary>Extraction confidence in [0, 1].</summary>
    [JsonPropertyName("confidence")] public double Confidence { get; set; }

    /// <summary>Normalized text of hole-callout dimensions seen across the examples.</summary>
    [JsonPropertyName("holeCalloutExemplars")] public List<string> HoleCalloutExemplars { get; set; } = new();

    /// <summary>Whether two decodes of the same drawing agreed on these decisions: stable, conflicting, or unknown (not enough informative reads to compare).</summary>
    [JsonPropertyName("variability")] public string Variability { get; set; } = "Unknown";
}

/// <summary>The arrow geometry most common across the examples.</summary>
public sealed class ArrowPolicy
{
    /// <summary>The dominant arrow style, or null when none dominated.</summary>
    [JsonPropertyName("style")] public string? Style { get; set; }

    /// <summary>The dominant style of the second arrow, or null when the examples drew none.</summary>
    [JsonPropertyName("secondStyle")] public string? SecondStyle { get; set; }

    /// <summary>Whether dimensions carry a second arrow; null when no example told.</summary>
    [JsonPropertyName("hasSecondArrow")] public bool? HasSecondArrow { get; set; }

    /// <summary>
    /// The side arrowheads point toward — "left" or "right" — or null when the
    /// examples did not settle it.
    /// </summary>
    [JsonPropertyName("side")] public string? Side { get; set; }

    /// <summary>How many distinct example drawings were folded — the support behind every choice above.</summary>
    [JsonPropertyName("sourceCount")] public int SourceCount { get; set; }

    /// <summary>Extraction confidence in [0, 1].</summary>
    [JsonPropertyName("confidence")] public double Confidence { get; set; }

    /// <summary>Whether two decodes of the same drawing agreed on these decisions: stable, conflicting, or unknown (not enough informative reads to compare).</summary>
    [JsonPropertyName("variability")] public string Variability { get; set; } = "Unknown";
}

/// <summary>The dimension types one view role carries.</summary>
public sealed class ViewDimensionRule
{
    /// <summary>The view role the counts were observed on.</summary>
    [JsonPropertyName("role")] public string Role { get; set; } = "";

    /// <summary>How often each dimension type occurred on views of that role.</summary>
    [JsonPropertyName("typeCounts")] public Dictionary<string, int> TypeCounts { get; set; } = new();

    /// <summary>The observed mean number of dimensions a view of this role carries across the example drawings.</summary>
    [JsonPropertyName("avgCount")] public double AvgCount { get; set; }

    /// <summary>How many distinct example drawings contributed to this rule.</summary>
    [JsonPropertyName("sourceCount")] public int SourceCount { get; set; }
}
