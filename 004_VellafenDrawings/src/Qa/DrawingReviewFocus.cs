namespace Vellafen.Drawings.Qa;

public enum DrawingReviewFocus
{
    Release,
    Readability,
    Full,
    ReadabilityPass,
}
