namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What a drawing review looks at.</summary>
public enum DrawingReviewFocus
{
    Full,
    Readability,
    ReadabilityPass,
    Release,
}
