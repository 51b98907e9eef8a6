namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// How a face's wall faces against its part's own pull direction.
/// </summary>
public enum DraftVerdict
{
    /// <summary>
    /// Every sample was unreadable. This is deliberately not the same as straddling: a
    /// sample loop that never read anything has not shown the wall straddling anything.
    /// </summary>
    Unknown,
    /// <summary>
    /// Verdicts for samples that were read. Straddles means samples disagreed, never that none were
    /// read.
    /// </summary>
    Positive,
    Negative,
    InsufficientDraft,
    Straddles,
    PerpendicularToPull,
}
