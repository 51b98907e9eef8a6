using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>What the standard knows about one scope (the wire field names are historical).</summary>
public sealed class PartTypeReadiness
{
    /// <summary>A lower-cased label of one rule scope: `any` or a part type (the wire field name is historical).</summary>
    [JsonPropertyName("partType")] public string PartType { get; set; } = "";
    /// <summary>
    /// Status is free text here, starting as "none"; ScopeReadinessStatuses holds the shared
    /// spellings.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "none";
    /// <summary>The default the user named for greenfield sessions, or "ask" (RE2).</summary>
    [JsonPropertyName("typeDefault")] public string TypeDefault { get; set; } = TypeDefaults.Ask;
    /// <summary>
    /// References and Rules are counts from the report and default to zero.
    /// </summary>
    [JsonPropertyName("references")] public int References { get; set; }
    [JsonPropertyName("rules")] public int Rules { get; set; }

    /// <summary>
    /// True when this scope's rules were read off the retired `part` label rather than <see cref="PartType"/>
    /// (SC2).
    /// </summary>
    [JsonPropertyName("legacy")] public bool Legacy { get; set; }

    /// <summary>
    /// Null means the report carried no candidate list, which a caller should keep apart from an
    /// empty list.
    /// </summary>
    [JsonPropertyName("candidates")] public List<ReferenceCandidate>? Candidates { get; set; }

    /// <summary>Returns a copy of this entry with <see cref="Candidates"/> replaced.</summary>
    public PartTypeReadiness WithCandidates(List<ReferenceCandidate>? candidates)
    {
        // MemberwiseClone is shallow, but only Candidates is replaced here, so the original's list
        // is never changed.
        var copy = (PartTypeReadiness)MemberwiseClone();
        copy.Candidates = candidates;
        return copy;
    }
}

/// <summary>
/// How far one scope (<c>machined</c>, <c>sheet_metal</c>, <c>weldment</c>, <c>molded</c>, <c>casting</c>, <c>assembly</c>, <c>assembly/weldment</c>, <c>assembly/exploded</c>, or <c>any</c>) has got.
/// </summary>
public sealed class ScopeReadiness
{
    /// <summary>
    /// The scope's standing: <c>none</c>, <c>single</c> (one drawing learned) or <c>ready</c>
    /// (two or more). Output-only — no input may carry it.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = ScopeReadinessStatuses.None;
    /// <summary>
    /// Rules and References are plain counts; Status is meant to follow References through
    /// ScopeReadinessStatuses.For.
    /// </summary>
    [JsonPropertyName("rules")] public int Rules { get; set; }
    [JsonPropertyName("references")] public int References { get; set; }
}

/// <summary>
/// A scope's readiness states.
/// </summary>
public static class ScopeReadinessStatuses
{
    /// <summary>
    /// These spellings are the wire values of Status.
    /// </summary>
    public const string None = "none";
    public const string Single = "single";
    public const string Ready = "ready";

    /// <summary>
    /// References a scope needs before it is ready.
    /// </summary>
    public const int ReferencesForReady = 2;

    /// <summary>
    /// A scope's standing from its reference count: <c>none</c> (no reference), <c>single</c> (one)
    /// or <c>ready</c> (at least <see cref="ReferencesForReady"/>).
    /// </summary>
    public static string For(int references) => references switch
    {
        < ReferencesForReady => references == 1 ? Single : None,
        _ => Ready
    };
}
