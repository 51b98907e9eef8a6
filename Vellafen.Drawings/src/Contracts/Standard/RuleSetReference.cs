using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// One standards reference a rule set was built from — the model and drawing pair, its fingerprint,
/// and the document's own verdict, recorded beside each rule set (SC1c).
/// </summary>
public sealed class RuleSetReference
{
    [JsonPropertyName("modelFileName")] public string? ModelFileName { get; set; }

    /// <summary>The label this document learned under: machined, sheet_metal, weldment, molded, casting, assembly, assembly/weldment or assembly/exploded.</summary>
    [JsonPropertyName("scope")] public string? Scope { get; set; }

    /// <summary>
    /// Fingerprint and DrawingFileName default to empty strings, while the model name and pair id
    /// may be null.
    /// </summary>
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = "";
    [JsonPropertyName("drawingFileName")] public string DrawingFileName { get; set; } = "";

    [JsonPropertyName("partTypeConfidence")] public double PartTypeConfidence { get; set; }
    [JsonPropertyName("pairId")] public string? PairId { get; set; }
    [JsonPropertyName("sheets")] public int Sheets { get; set; }

    /// <summary>Set when this document says which standard it regards as its own but is not counted for it.</summary>
    [JsonPropertyName("refused")] public string? Refused { get; set; }
}
