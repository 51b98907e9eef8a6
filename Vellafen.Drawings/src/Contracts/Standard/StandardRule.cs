using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>How many of a standard's drawings demonstrated one number at learn time.</summary>
public sealed class Corroboration
{
    /// <summary>
    /// Seen is a count of drawings out of Of; nothing here enforces Seen &lt;= Of.
    /// </summary>
    [JsonPropertyName("seen")] public int Seen { get; set; }
    [JsonPropertyName("of")] public int Of { get; set; }

    /// <summary>
    /// Zero drawings gives 0 instead of dividing by zero; 3 seen of 4 gives 0.75.
    /// </summary>
    [JsonIgnore] public double Fraction => Of == 0 ? 0 : (double)Seen / Of;
}

/// <summary>
/// One rule of the active standard, as the domainStandardRules ledger returns it:
/// <c>{id, path, channel, scope, value, statement, provenance, evidence[], corroboration,
/// variability, consequence, confidence, conditionOn, standardFamily}</c>.
/// </summary>
public sealed class StandardRule
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    /// <summary>
    /// Channel and Scope default to "learn" and "any", so a record missing them reads as a learn
    /// rule for every part type.
    /// </summary>
    [JsonPropertyName("channel")] public string Channel { get; set; } = "learn";
    [JsonPropertyName("scope")] public string Scope { get; set; } = "any";

    [JsonPropertyName("value")] public System.Text.Json.Nodes.JsonNode? Value { get; set; }
    [JsonPropertyName("conditionOn")] public string? ConditionOn { get; set; }
    [JsonPropertyName("statement")] public string Statement { get; set; } = "";

    /// <summary>"learned" / "manual" / "signed" — where the rule's value came from.</summary>
    [JsonPropertyName("provenance")] public string Provenance { get; set; } = "learned";

    [JsonPropertyName("evidence")] public List<RuleEvidence> Evidence { get; set; } = new();
    [JsonPropertyName("corroboration")] public Corroboration Corroboration { get; set; } = new();

    [JsonPropertyName("variability")] public string Variability { get; set; } = "unknown";
    [JsonPropertyName("consequence")] public string Consequence { get; set; } = "";
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
    [JsonPropertyName("standardFamily")] public string? StandardFamily { get; set; }

    /// <summary>
    /// The id depends only on path and scope, so the same pair always gets the same id, and a
    /// changed scope gives a new id.
    /// </summary>
    public static string IdFor(string path, string scope)
    {
        // The "|" separator keeps the pair unambiguous unless the path itself contains "|".
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{path}|{scope}"));
        // The id keeps the first 12 hex digits, which is 48 bits of the hash, in lower case.
        return $"rule_{Convert.ToHexString(bytes)[..12].ToLowerInvariant()}";
    }
}
