namespace Vellafen.Drawings.Execution.Journal;

/// <summary>
/// What a drawing op committed, or the reason it wrote nothing.
/// </summary>
/// <param name="Entry">The journal line this write concerns.</param>
/// <param name="Failure">Why the op failed; null on success.</param>
/// <param name="Notice">An optional sentence for the person; null when there is nothing to add.</param>
public sealed record OpJournalWrite(
    OpJournalEntry Entry,
    string? Failure,
    string? Notice = null);
