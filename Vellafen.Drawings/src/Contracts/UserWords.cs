using System.Text;

namespace Vellafen.Drawings.Contracts;

// Words quoted out of the user's own request: a quotation is accepted only when
// the user's text really contains it. Spelling is folded (case, NFC, runs of
// separators) so punctuation does not refuse genuine quotations.

public static class UserWords
{
    /// <summary>Whether the user's own text really contains the quoted word.</summary>
    public static bool Said(string? quoted, string userText)
    {
        // A quotation made only of punctuation or spaces folds to empty and is never accepted.
        string plain = Plain(quoted);
        return plain.Length > 0 && Plain(userText).Contains(plain, StringComparison.Ordinal);
    }

    /// <summary>
    /// Keep a quoted word only if <paramref name="userText"/> really contains it.
    /// </summary>
    public static string? Heard(string? quoted, string userText) =>
        quoted is not null && !Said(quoted, userText) ? null : quoted;

    /// <summary>
    /// Folds text to lowercase letters and digits with single spaces between runs, e.g.
    /// "Bend-Table, A!" becomes "bend table a".
    /// </summary>
    private static string Plain(string? text)
    {
        var sb = new StringBuilder();
        // NFC first, so a precomposed letter and its decomposed form compare equal.
        string nfc = (text ?? "").Normalize(NormalizationForm.FormC);
        for (int i = 0; i < nfc.Length; i++)
        {
            char ch = nfc[i];
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
            else if (sb.Length > 0 && sb[^1] != ' ')
            {
                // One space stands for any run of separators, and only after content, so no space
                // ever leads.
                sb.Append(' ');
            }
        }
        // Trim drops the single space a trailing separator leaves.
        return sb.ToString().Trim();
    }
}
