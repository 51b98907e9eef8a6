using System;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The opening words of a guidance paragraph: its first sentence, read past the trap.
///
/// Cutting on ANY ". " turns "Confirms that B.Id of A.Id resolves." into
/// "Confirms that B.Id of A." — the period there closes an initialism, not the sentence.
/// </summary>
internal static class FirstSentence
{
    private const string SentenceStop = ". ";
    /// <summary>
    /// A dotted word counts as initials only when every piece is one or two letters, so "A.Id" is
    /// held as initials but "Inc." is not.
    /// </summary>
    private const int MaxInitialLetters = 2;

    /// <summary>The first sentence, or the whole collapsed text when there is no stop to cut at.</summary>
    internal static string Of(string? text)
    {
        string collapsed = (text ?? string.Empty).ReplaceLineEndings(" ").Trim();
        // Only a period followed by a space counts, so a period at the very end is kept as part of
        // the whole text.
        int stop = collapsed.IndexOf(SentenceStop, StringComparison.Ordinal);
        while (stop >= 0)
        {
            // The cut keeps the period: "Cuts it. Then more" gives "Cuts it.".
            if (!ClosesInitials(collapsed, stop)) return collapsed[..(stop + 1)];
            // The search resumes after the stop just rejected, so every later stop is tried until
            // one is not initials.
            stop = collapsed.IndexOf(SentenceStop, stop + SentenceStop.Length, StringComparison.Ordinal);
        }
        return collapsed;
    }

    private static bool ClosesInitials(string text, int period)
    {
        // The word under test runs from the last space before the period up to the period itself.
        int wordStart = text.LastIndexOf(' ', period) + 1;
        // Leading brackets and quotes are trimmed so "(A.B" is read as initials.
        string[] initials = text[wordStart..period].TrimStart('(', '[', '"', '\'').Split('.');
        return initials.Length > 1
            && initials.All(initial =>
                initial.Length > 0
                && initial.Length <= MaxInitialLetters
                && initial.All(char.IsLetter));
    }
}
