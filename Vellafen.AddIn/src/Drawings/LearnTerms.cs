namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// A language worth recording and whether to keep it;
/// <see cref="AsPicked"/> records nothing.
/// </summary>
internal sealed record LearnTerms(string? Language, bool Keep)
{
    /// <summary>
    /// Null language with keep false means nothing is recorded for the picked language.
    /// </summary>
    public static LearnTerms AsPicked { get; } = new(null, false);
}
