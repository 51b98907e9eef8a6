namespace Vellafen.Drawings.Qa;

/// <summary>What a visual review looks for: the whole release (also read as <see cref="Full"/>) or readability alone (also read as <see cref="ReadabilityPass"/>).</summary>
public enum DrawingReviewFocus
{
    Release,
    Readability,
    Full = Release,
    ReadabilityPass = Readability,
}
