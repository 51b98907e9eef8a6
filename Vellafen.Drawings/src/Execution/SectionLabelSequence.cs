using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The A, B, C … letters section views wear.
/// </summary>
internal static class SectionLabelSequence
{
    /// <summary>
    /// A letter for a zero-based index, counting from A and clamped at Z.
    /// </summary>
    public static string LabelForIndex(int index) =>
        ((char)('A' + Math.Min(index, 25))).ToString();

    /// <summary>
    /// The first letter from A onward that no existing view already wears.
    /// </summary>
    /// <remarks>
    /// When every letter is taken, A is returned.
    /// </remarks>
    public static string NextFreeLetter(IEnumerable<string?> viewNames)
    {
        // Case-insensitive, so "a-a" and "A-A" both use up A.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        foreach (string? name in viewNames ?? [])
        {
            if (ParseLetter(name) is { } letter)
            {
                used.Add(letter);
            }
        }

        // Only A to Z are handed out; names beyond Z are never produced, so a 27th section reuses
        // A.
        for (char letter = 'A'; letter <= 'Z'; letter++)
        {
            string candidate = letter.ToString();
            if (!used.Contains(candidate))
            {
                return candidate;
            }
        }

        return "A";
    }

    /// <summary>
    /// The letter a view name wears, or <c>null</c> when it carries none.
    /// </summary>
    /// <remarks>
    /// A section is lettered <c>X-X</c>; <c>Detail1</c> and a bare <c>Section1</c> name carry no
    /// letter. Word boundaries keep neighbouring characters from inventing one.
    /// </remarks>
    public static string? ParseLetter(string? viewName)
    {
        if (string.IsNullOrWhiteSpace(viewName))
        {
            return null;
        }

        // The back-reference \1 needs the same letter on both sides of the dash, so "A-B" carries
        // no letter; IgnoreCase also lets "a-A" match, reported as "A".
        Match match = Regex.Match(viewName, @"\b([A-Za-z])\s*-\s*\1\b", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
    }
}
