using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// One sheet of a reference drawing as the learning describes it: its name, its number and
/// how many sheets there are.
/// </summary>
public sealed record LearnedSheet(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("number")] int Number,
    [property: JsonPropertyName("of")] int Of)
{
    /// <summary>
    /// Whether the sheet is this one, by name.
    /// </summary>
    public bool Names(string sheet) => string.Equals(Name, sheet, StringComparison.Ordinal);
}

/// <summary>A learned sheet and the role it plays in the drawing it was read from.</summary>
public sealed record LearnedSheetRole([property: JsonPropertyName("sheet")] LearnedSheet Sheet, [property: JsonPropertyName("exploded")] bool Exploded)
{
    /// <summary>The role of a learned sheet, exploded when its part type is; null without a sheet.</summary>
    public static LearnedSheetRole? Of(LearnedSheet? sheet, string partType) => sheet is null ? null : new LearnedSheetRole(sheet, RuleScopes.IsExploded(partType));

    /// <summary>The part type a drawing of this sheet is read as: the exploded assembly for an exploded sheet, otherwise the drawing's own.</summary>
    public string PartTypeFor(string drawingPartType) => Exploded ? "assembly/exploded" : drawingPartType;
}

/// <summary>
/// The active drawing standard in its readiness shape: what its template looks like and
/// what still needs to be learned for it.
/// </summary>
public sealed class ActiveTemplateReadiness
{
    // The identity the uploaded template had in the standard, or null for the sheet
    // of the sheet-making app.
    [JsonPropertyName("artifactId")]
    public string? ArtifactId { get; set; }

    // The template's file name, wherever it applies; null for the application default,
    // which has no file.
    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    // The older field for the same choice, as older clients send it.
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = null!;

    /// <summary>
    /// What a drawing sheet is formatted as: an uploaded sheet, a sheet of the sheet-making
    /// app, or what the reference drawings carry.
    /// </summary>
    [JsonPropertyName("choice")]
    public string? Choice { get; set; }

    /// <summary>What a drawing sheet is formatted as, whichever shape the standard came in.</summary>
    [JsonIgnore]
    public string Chosen => DrawingTemplateChoices.Read(Choice, Mode, ArtifactId is not null);
}

/// <summary>A drawing standard's readiness counters.</summary>
public sealed class ReadinessCounts
{
    /// <summary>
    /// Every reference drawing held, whether learnable or not.
    /// </summary>
    [JsonPropertyName("referenceDrawings")]
    public int ReferenceDrawings { get; set; }

    /// <summary>How many of the references can be learned from.</summary>
    [JsonPropertyName("learnableReferences")]
    public int LearnableReferences { get; set; }

    /// <summary>How many distinct source (solid/sheet metal) models have reference drawings.</summary>
    [JsonPropertyName("sourceModels")]
    public int SourceModels { get; set; }

    /// <summary>How many distinct source (solid/sheet metal) models can be paired with a reference drawing.</summary>
    [JsonPropertyName("pairableModels")]
    public int PairableModels { get; set; }

    /// <summary>
    /// How many drawing templates the standard holds.
    /// </summary>
    [JsonPropertyName("drawingTemplates")]
    public int DrawingTemplates { get; set; }

    /// <summary>
    /// How many sheet formats the standard holds.
    /// </summary>
    [JsonPropertyName("sheetFormats")]
    public int SheetFormats { get; set; }

    /// <summary>References whose part type could not be determined.</summary>
    [JsonPropertyName("untypedReferences")]
    public int UntypedReferences { get; set; }
}
