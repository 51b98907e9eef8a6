/*
 * Decides whether any of several hole callouts already states a thread's callout by token
 * comparison. Both texts have markup tags replaced by spaces, are split on whitespace and have
 * trailing punctuation trimmed. Only the thread's tokens that contain a digit must all appear, in
 * any case, among one callout's tokens.
 */
using System.Text.RegularExpressions;
using static System.Linq.Enumerable;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a hole callout's text states of a thread's own callout text.
/// </summary>
internal static class ThreadDesignation
{
    /// <summary>
    /// Anything between angle brackets is replaced by a space rather than removed, so the text on
    /// either side of a tag splits into separate tokens.
    /// </summary>
    private static readonly Regex Markup = new("<[^>]*>", RegexOptions.Compiled);

    /// <summary>
    /// Only the end of a token is trimmed: "1.0." becomes "1.0", while leading punctuation stays.
    /// </summary>
    private static readonly char[] TrailingPunctuation = [',', ';', ':', '.'];

    /// <summary>
    /// <see langword="true"/> when any of the hole callouts holds every token
    /// of the thread's callout that has a digit in it, markup, spacing, case
    /// and trailing punctuation aside. <see langword="false"/> when the
    /// thread's callout has no such token.
    /// </summary>
    public static bool IsStatedByAny(string threadCallout, IEnumerable<string> holeCallouts)
    {
        // For example, thread "M6x1.0 - 6H" requires "M6x1.0" and "6H"; the hole callout
        // "<TAG>M6x1.0, 6H THRU" yields both, so the result is true.
        var specification = Specification(threadCallout);
        return specification.Count > 0
               && holeCallouts.Any(callout => specification.IsSubsetOf(Tokens(callout)));
    }

    /// <summary>
    /// The tokens of a callout that have a digit in them, compared ignoring
    /// case.
    /// </summary>
    private static HashSet<string> Specification(string calloutText) =>
        Tokens(calloutText).Where(token => token.Any(char.IsDigit)).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null text counts as empty, and splitting on a null separator array splits on any whitespace.
    /// </summary>
    private static HashSet<string> Tokens(string? text) =>
        Markup.Replace(text ?? "", " ")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.TrimEnd(TrailingPunctuation))
            .Where(token => token.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
