using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// A reusable drawing standard: the rules, references and readiness facts mined from reference
/// drawings, so a sibling sheet can inherit them.
///
/// <para><see cref="Find"/>/<see cref="InChannel"/> consult ONLY <see cref="Rules"/>. Checked
/// references live in <see cref="References"/>, not in the rule set the lookup resolves.</para>
/// </summary>
public sealed class StandardRuleSet
{
    /// <summary>
    /// Bump this when the serialized shape changes; new instances always start at the current
    /// version.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    [JsonPropertyName("standardId")] public string StandardId { get; set; } = "";
    [JsonPropertyName("orgId")] public string OrgId { get; set; } = "";
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("family")] public string? Family { get; set; }
    [JsonPropertyName("minerVersion")] public string MinerVersion { get; set; } = "";
    [JsonPropertyName("minedAtUtc")] public string MinedAtUtc { get; set; } = "";
    /// <summary>
    /// Checked references are recorded here only; Find and InChannel never look at them.
    /// </summary>
    [JsonPropertyName("references")] public List<RuleSetReference> References { get; set; } = new();

    /// <summary>
    /// Find returns the first match in list order, so when two rules share a path and scope, the
    /// earlier one hides the later.
    /// </summary>
    [JsonPropertyName("rules")] public List<StandardRule> Rules { get; set; } = new();

    /// <summary>The readiness facts the standard carries forward, keyed by scope.</summary>
    [JsonPropertyName("readiness")]
    public SortedDictionary<string, ScopeReadiness> Readiness { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Free-text notes from mining; nothing in this type reads them.
    /// </summary>
    [JsonPropertyName("diagnostics")] public List<string> Diagnostics { get; set; } = new();

    // ---- lookup ----

    /// <summary>The first rule matching (path, scope). Null when no rule carries it.</summary>
    public StandardRule? Find(string path, string scope = "any") =>
        Rules.FirstOrDefault(r => r.Path == path && r.Scope == scope);

    /// <summary>
    /// Resolves a path for a part-type scope through <see cref="StandardRuleLookup"/>;
    /// <see cref="Find"/> keeps answering exactly what it always did.
    /// </summary>
    public RuleLookup Lookup(string path, string partTypeScope) =>
        StandardRuleLookup.Find(this, path, partTypeScope);

    /// <summary>All rules of one channel, in list order.</summary>
    public IEnumerable<StandardRule> InChannel(string channel) =>
        Rules.Where(r => r.Channel == channel);
}
