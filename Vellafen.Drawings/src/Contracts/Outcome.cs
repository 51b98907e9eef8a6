using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// A review finding on the drawing, serialized for renderers and reviewers. Severity defaults to
/// "review" and source to "checker", so a marker built without either still carries both.
/// </summary>
public sealed record DrawingReviewMarker
{
    [JsonPropertyName("code")]
    public string Code { get; init; } = "";

    [JsonPropertyName("severity")]
    public string Severity { get; init; } = "review";

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyName("source")]
    public string Source { get; init; } = "checker";

    /// <summary>
    /// Null when the marker applies to the sheet rather than one view; always written, so readers
    /// see an explicit null.
    /// </summary>
    [JsonPropertyName("viewName")]
    public string? ViewName { get; init; }

    [JsonPropertyName("unmeasured")]
    public bool Unmeasured { get; init; }

    /// <summary>
    /// Three-state: null means no one recorded whether the marker was seen, distinct from false.
    /// </summary>
    [JsonPropertyName("seen")]
    public bool? Seen { get; init; }

    [JsonPropertyName("followsReference")]
    public bool FollowsReference { get; init; }

    /// <summary>
    /// Omitted from the JSON when null, so an absent key and an empty list mean different things to
    /// a reader.
    /// </summary>
    [JsonPropertyName("entities")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Entities { get; init; }
}

/// <summary>
/// Mutable tally of check results, counted up while checks run, unlike the init-only records around
/// it.
/// </summary>
public sealed class DrawingOutcomeChecks
{
    [JsonPropertyName("passed")]
    public int Passed { get; set; }

    [JsonPropertyName("failed")]
    public int Failed { get; set; }

    [JsonPropertyName("unmeasured")]
    public int Unmeasured { get; set; }

    [JsonPropertyName("skipped")]
    public int Skipped { get; set; }
}

public sealed record DrawingOutcome
{
    /// <summary>
    /// Defaults to "needs_review" so an outcome built without a verdict is never read as passed.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "needs_review";

    [JsonPropertyName("releaseReady")]
    public bool ReleaseReady { get; init; }

    [JsonPropertyName("checks")]
    public DrawingOutcomeChecks Checks { get; init; } = new();

    [JsonPropertyName("markers")]
    public List<DrawingReviewMarker> Markers { get; init; } = [];

    /// <summary>Named gaps in what this artifact was built on — reference that could not be read,
    /// intent that could not be understood, provider/search failures. Distinct from a drawing defect:
    /// a defect belongs in <see cref="Markers"/> with a source, a read gap says what the run never
    /// saw.</summary>
    [JsonPropertyName("readGaps")]
    public List<string> ReadGaps { get; init; } = [];

    [JsonPropertyName("opsHash")]
    public string OpsHash { get; init; } = "";

    [JsonPropertyName("replayed")]
    public bool Replayed { get; init; }

    /// <summary>
    /// Fractional credits; summing many calls in a double can drift by tiny amounts.
    /// </summary>
    [JsonPropertyName("costCredits")]
    public double CostCredits { get; init; }

    [JsonPropertyName("modelCalls")]
    public int ModelCalls { get; init; }
}
