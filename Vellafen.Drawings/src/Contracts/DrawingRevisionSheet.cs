using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The revision sheet of a drawing, read back from the drawing rather than predicted from the model.
/// </summary>
public sealed record DrawingRevisionSheet
{
    /// <summary>What the drawing says against the model; "unconfirmed" until it has been read.</summary>
    [JsonPropertyName("verdict")]
    public string Verdict { get; init; } = "unconfirmed";

    /// <summary>The drawing's own revision history.</summary>
    [JsonPropertyName("revisions")]
    public IReadOnlyList<DrawingRevision> Revisions { get; init; } = new List<DrawingRevision>();

    /// <summary>
    /// Left out of the JSON, so this text never reaches a serialized sheet; null when there is
    /// nothing to add.
    /// </summary>
    [JsonIgnore]
    public string? Detail { get; init; }

    /// <summary>
    /// Also left out of the JSON; starts empty rather than null, like Revisions, so callers can
    /// enumerate it without a check.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<DrawingRevision> AsItsReferenceDrawsIt { get; init; } = new List<DrawingRevision>();
}
