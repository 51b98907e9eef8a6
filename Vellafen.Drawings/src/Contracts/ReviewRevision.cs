/*
 * Defines the JSON shape of one requested revision: four fields that are always written and have
 * defaults, and four optional fields left out of the output when they are null or zero.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One revision a sheet review asks for: what kind, what to change, where, and how much it matters.
/// </summary>
public sealed record ReviewRevision
{
    /// <summary>
    /// A payload missing these keys keeps these defaults, so a bare revision reads as a sheet
    /// blocker with no text or places.
    /// </summary>
    [JsonPropertyName("category")] public string Category { get; init; } = "sheet";
    [JsonPropertyName("text")] public string Text { get; init; } = "";
    [JsonPropertyName("where")] public IReadOnlyList<string> Where { get; init; } = [];
    [JsonPropertyName("severity")] public string Severity { get; init; } = "blocker";
    [JsonPropertyName("found")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Found { get; init; }
    [JsonPropertyName("subjects")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<ReviewSubject>? Subjects { get; init; }
    /// <summary>
    /// WhenWritingDefault leaves More out when it is 0, so a zero count is never written.
    /// </summary>
    [JsonPropertyName("more")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int More { get; init; }
    [JsonPropertyName("heightMm")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? HeightMm { get; init; }
}
