namespace Vellafen.Shared;

/// <summary>
/// The refusal text raised when a protected-path verdict stops a save, and the sentence that names
/// what to do about it instead.
/// </summary>
public static class ProtectedPathRefusal
{
    /// <summary>
    /// The error type every protected-path refusal message starts with.
    /// </summary>
    public const string ErrorType = "PROTECTED_PATH_NOT_APPROVED";

    /// <summary>The sentence to put after the reason when nothing more specific is known.</summary>
    public const string Resolution =
        "Ask an organisation administrator to approve the change, or work on a document outside the protected paths.";

    /// <summary>The resolution for a turn that could not read the rules at all: not a choice
    /// about the document but advice on the condition, which clears on its own.</summary>
    public const string ResolutionWhenUnreadable =
        "VELLAFEN reads the rules again on your next message. If this keeps happening, check that you are signed in and that VELLAFEN can reach the internet.";

    /// <summary>The sentence to print after the reason for this verdict — approval or the stated
    /// condition, never both.</summary>
    public static string ResolutionFor(ProtectedPathOutcome outcome) =>
        outcome == ProtectedPathOutcome.Undecidable ? ResolutionWhenUnreadable : Resolution;

    /// <summary>
    /// The refusal text for a verdict, or <see langword="null"/> when the verdict raises none.
    /// </summary>
    public static string? Explain(ProtectedPathVerdict verdict, string? documentPath)
    {
        // An Allowed verdict raises no text at all, so a caller can tell "nothing to report" from
        // an empty message.
        if (!verdict.Refuses) return null;

        // The resolution depends on the outcome, so an unreadable rule set never tells the user to
        // ask for approval.
        return Message(verdict, documentPath) + " " + ResolutionFor(verdict.Outcome);
    }

    /// <summary>
    /// Just the reason half of <see cref="Explain"/>, for a renderer that prints the
    /// resolution itself. An Undecidable verdict reports the unreadable rules, never pretending one was found.
    /// </summary>
    public static string Message(ProtectedPathVerdict verdict, string? documentPath) => verdict.Outcome switch
    {
        ProtectedPathOutcome.ApprovalRequired =>
            $"{ErrorType} — '{Describe(documentPath)}' is covered by the protected-path rule " +
            $"'{verdict.Pattern}'{Because(verdict.Reason)}. Changing it needs a person to approve this turn, " +
            "and no approval was given.",

        ProtectedPathOutcome.Undecidable =>
            $"{ErrorType} — '{Describe(documentPath)}' was not changed because {verdict.Reason}. " +
            "Until the rules can be read, every saved document is treated as protected.",

        _ => "",
    };

    /// <summary>
    /// A blank path names the active document, so the message never quotes empty quotes.
    /// </summary>
    private static string Describe(string? documentPath) =>
        string.IsNullOrWhiteSpace(documentPath) ? "the active document" : documentPath;

    /// <summary>
    /// A blank note adds nothing; a note that holds text is trimmed and wrapped in brackets after
    /// the pattern.
    /// </summary>
    private static string Because(string note) =>
        string.IsNullOrWhiteSpace(note) ? "" : " (" + note.Trim() + ")";
}
