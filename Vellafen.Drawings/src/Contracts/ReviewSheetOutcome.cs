using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One sheet's slot in a completed <c>drawing_review_submit</c>. <c>status</c> is the
/// model-visible top level; past SUBMITTING the only statuses are <c>confirmed</c>
/// and <c>needs_review</c>.
/// </summary>
public sealed record ReviewSheetOutcome
{
    /// <summary>
    /// A sheet starts as needs_review with an unconfirmed verdict until a review sets otherwise.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; init; } = "needs_review";
    [JsonPropertyName("verdict")] public string Verdict { get; init; } = "unconfirmed";
    [JsonPropertyName("gaps")] public IReadOnlyList<string> Gaps { get; init; } = [];
    [JsonPropertyName("basis")] public ReviewBasis Basis { get; init; } = ReviewBasis.Sheet;
    /// <summary><c>full</c> unless set otherwise.</summary>
    [JsonPropertyName("scope")] public string Scope { get; init; } = "full";
    /// <summary>
    /// Null is still written as a JSON null, since this property carries no ignore condition.
    /// </summary>
    [JsonPropertyName("sheet")] public ReviewSheetPosition? Sheet { get; init; }
    [JsonPropertyName("revisions")] public IReadOnlyList<ReviewRevision> Revisions { get; init; } = [];
}
