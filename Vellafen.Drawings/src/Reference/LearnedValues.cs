using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Which values found on a reference's drawings mean that nothing was in the place the drawing
/// expected something, rather than that someone put something there that it is so.
/// </summary>
/// <remarks>
/// A drawing shows placeholders such as "not shown" or "TBD" where there is nothing more telling
/// to show. All of it is true of the page, and none of it is a fact about the part.
/// </remarks>
public static class LearnedValues
{
    /// <summary>
    /// Whether a note learning has read off a drawing names a choice that was made of a part
    /// rather than the absence of one.
    /// </summary>
    public static bool IsUsable(string value)
    {
        // Null, empty and whitespace-only input is never usable.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Punctuation and spaces are removed before the lookup, so "N/A", "n.a." and "N A" all
        // reduce to "na", and "T.B.D." reduces to "tbd".
        string letters = new(value.Where(char.IsLetterOrDigit).ToArray());
        // A value made only of symbols, such as "-" or "?", is left with no letters and is treated
        // as empty. The list holds lower-case keys, so the value is lowered before the lookup.
        return letters.Length > 0
               && !NonValues.Contains(letters.ToLowerInvariant());
    }

    /// <summary>
    /// Of the values learning has read off a drawing, those that name something.
    /// </summary>
    public static IEnumerable<string> Usable(IEnumerable<string> values)
        => (values ?? Enumerable.Empty<string>()).Where(IsUsable);

    // Letters and digits only, in lower case.
    private static readonly HashSet<string> NonValues = new(StringComparer.Ordinal)
    {
        "notshown", "notstated", "notspecified", "notgiven", "notlisted", "notapplicable",
        "notavailable", "unspecified", "unknown", "undefined", "none", "na", "nil", "null",
        "tbd", "tobedetermined", "seenote", "seenotes", "seedrawing", "seeabove", "asnoted",
        "asshown", "blank", "empty", "no", "x", "xx", "xxx"
    };
}
