using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The words an annotation is made of. Everything that compares two annotation texts reads their
/// words through here, so every comparison applies one definition of which letters are which and
/// which words make an annotation what it says.
/// </summary>
public static class AnnotationWords
{
    /// <summary>
    /// Anything but an ASCII letter or digit separates words, so accented letters also split words
    /// apart.
    /// </summary>
    private static readonly Regex Separators = new("[^A-Za-z0-9]+", RegexOptions.Compiled);
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
    private static readonly Regex AnyDigit = new(@"\d", RegexOptions.Compiled);

    /// <summary>The text on one line: surrounding whitespace gone, each interior run of whitespace one space.</summary>
    public static string OneLine(string? text)
        => text is null ? "" : Whitespace.Replace(text.Trim(), " ");

    /// <summary>Does the text carry any digit.</summary>
    public static bool HasNumber(string? text)
        => text is not null && AnyDigit.IsMatch(text);

    /// <summary>The written words in upper case, in the order written, split at every run of characters that are not ASCII letters or digits.</summary>
    public static IReadOnlyList<string> Of(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : Separators.Split(text.ToUpperInvariant()).Where(word => word.Length > 0).ToArray();

    /// <summary>Does any of the words carry a letter.</summary>
    public static bool HasLetters(IEnumerable<string> words)
        => words.Any(word => word.Any(char.IsLetter));

    /// <summary>
    /// Does the haystack carry the needle's words as one contiguous run, in the same order.
    /// Words compare ordinally; an empty needle, or one longer than the haystack, is never found.
    /// </summary>
    public static bool Contains(IReadOnlyList<string> haystack, IReadOnlyList<string> needle)
    {
        ArgumentNullException.ThrowIfNull(haystack);
        ArgumentNullException.ThrowIfNull(needle);
        // An empty needle would otherwise match at position zero. It is refused so that an
        // annotation with no words never counts as contained.
        if (needle.Count == 0 || needle.Count > haystack.Count)
        {
            return false;
        }

        // A naive scan over every start position where the needle still fits; the inner loop stops
        // at the first differing word.
        for (var start = 0; start + needle.Count <= haystack.Count; start++)
        {
            var match = true;
            for (var i = 0; i < needle.Count && match; i++)
            {
                match = string.Equals(haystack[start + i], needle[i], StringComparison.Ordinal);
            }

            if (match)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The letter case an annotation is written in, over every letter it carries: "upper" /
    /// "lower" when every letter is one, "title" when every word that begins with a letter begins
    /// with an upper-case one, "mixed" when the text carries no letters or none of those regimens.
    /// </summary>
    public static string CaseOf(string? text)
    {
        // Any Unicode letter counts here, unlike the ASCII-only word split.
        var letters = (text ?? "").Where(char.IsLetter).ToList();
        // Text with no letters, such as "12.5", counts as "mixed".
        if (letters.Count == 0)
        {
            return "mixed";
        }

        if (letters.All(char.IsUpper))
        {
            return "upper";
        }

        if (letters.All(char.IsLower))
        {
            return "lower";
        }

        // Words are split at non-ASCII-letter characters, so "Ølstand" is split at "Ø" and its
        // tail "lstand" makes the text mixed rather than title.
        return StartsEveryWordUpper(text) ? "title" : "mixed";
    }

    private static bool StartsEveryWordUpper(string? text)
        => Separators.Split((text ?? "").Trim())
            .Where(word => word.Length > 0 && char.IsLetter(word[0]))
            .All(word => char.IsUpper(word[0]));
}
