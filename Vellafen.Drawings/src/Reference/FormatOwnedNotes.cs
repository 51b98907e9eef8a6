using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

/// <remarks>
/// The check is <i>containment</i>, both ways — a note may have been split into two
/// annotations at its own line starts, so one annotation can be a prefix of the note
/// that was written.
/// </remarks>
public static class FormatOwnedNotes
{
    /// <summary>
    /// Normalized, non-empty, case-insensitively distinct texts of placements flagged format-owned;
    /// a null flag counts as not owned.
    /// </summary>
    public static List<string> FromStructure(DrawingStructure structure)
        => (structure?.NotePlacements ?? new List<AnnotationPlacement>())
            .Where(n => n.FormatOwned.GetValueOrDefault())
            .Select(n => Normalize(n.Text))
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Whether <paramref name="noteText"/>, modulo whitespace and case, equals one of the
    /// <paramref name="formatOwnedTexts"/>, starts with one of them, or is a prefix of one.
    /// </summary>
    public static bool Owns(IEnumerable<string> formatOwnedTexts, string noteText)
    {
        // An empty note owns nothing, since an empty prefix would otherwise match every owned
        // text.
        var candidate = Normalize(noteText);
        if (candidate.Length == 0)
        {
            return false;
        }

        foreach (var owned in formatOwnedTexts ?? Enumerable.Empty<string>())
        {
            var normalised = Normalize(owned);
            if (normalised.Length == 0)
            {
                continue;
            }

            if (candidate.Equals(normalised, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Covers an annotation holding the owned note plus trailing lines; the reverse check
            // covers one holding only the note's first lines.
            if (candidate.StartsWith(normalised, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalised.StartsWith(candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collapses every whitespace run, line breaks included, to one space so split and joined notes
    /// compare equal.
    /// </summary>
    private static string Normalize(string text)
        => Regex.Replace(text ?? "", @"\s+", " ").Trim();
}
