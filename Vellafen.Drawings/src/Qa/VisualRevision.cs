using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// A revision the visual reviewer added, grounded on a mark of the brief: its category and
/// severity, the action asked for, the view it is in (null for the sheet) and its evidence.
/// </summary>
public sealed record VisualRevision(string Category, string Severity, string Action, string? View, string? Evidence);

/// <summary>A heuristic revision offered to the visual reviewer under an id, with the markers the image shows.</summary>
public sealed record VisualCandidate(string Id, DrawingRevision Revision, IReadOnlyList<DrawingReviewMarker> Visible);

/// <summary>
/// What the visual reviewer answered: the candidates' markers it saw, those it did not, and the
/// revisions it added.
/// </summary>
public sealed record DrawingVisualReview(
    IReadOnlyList<DrawingReviewMarker> Seen,
    IReadOnlyList<DrawingReviewMarker> NotSeen,
    IReadOnlyList<VisualRevision> Added)
{
    /// <summary>No review: nothing seen, nothing dismissed, nothing added.</summary>
    public static DrawingVisualReview None { get; } = new([], [], []);
}
