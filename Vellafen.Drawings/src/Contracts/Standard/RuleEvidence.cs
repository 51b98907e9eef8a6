using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>One drawing that demonstrated a learned rule, kept with the standard as its evidence trail (RE11c, RE15c).</summary>
public sealed class RuleEvidence
{
    /// <summary>
    /// A fingerprint identifies the drawing, matching RuleSetReference.Fingerprint.
    /// </summary>
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = "";
    /// <summary>
    /// Sheet is null when the evidence is not tied to one sheet; Entities may then be empty.
    /// </summary>
    [JsonPropertyName("sheet")] public string? Sheet { get; set; }

    /// <summary>What on that sheet demonstrated it — RE15c's "show me the line", where the drawing's geometry names something to point at.</summary>
    [JsonPropertyName("entities")] public List<string> Entities { get; set; } = new();
}
