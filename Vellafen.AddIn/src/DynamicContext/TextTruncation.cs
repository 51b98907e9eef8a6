using System.Diagnostics.CodeAnalysis;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Shortening of tool text and log lines, with a marker that says the cut happened.
/// </summary>
internal static class TextTruncation
{
    /// <summary>The grapheme kept when only one character of room is left — there is no room for text beside the ellipsis.</summary>
    public const string Ellipsis = "…";

    /// <summary>The widest a tool call's own name and arguments may run in the transcript the user can read.</summary>
    public const int ToolInputLogChars = 300;

    /// <summary>
    /// The <em>caller's own</em> text. Deliberately tighter than <see cref="ToolInputLogChars"/>.
    /// </summary>
    public const int RawToolInputLogChars = 200;

    /// <summary>The widest an HTTP error body may run into an exception message.</summary>
    public const int ErrorBodyLogChars = 800;

    /// <summary>Appended where text was cut, so the reader knows the end is missing.</summary>
    public const string TruncationMarker = "...[truncated]";

    /// <summary>Cut <paramref name="text"/> to <paramref name="maxChars"/> and say the cut happened — unlike <see cref="Ellipsize"/>, whose ellipsis reads as end-of-text.</summary>
    [return: NotNullIfNotNull(nameof(text))]
    public static string? MarkTruncated(string? text, int maxChars) =>
        string.IsNullOrEmpty(text) || text.Length <= maxChars
            ? text
            : text[..maxChars] + TruncationMarker;

    /// <summary>
    /// <see cref="MarkTruncated"/>, but the ends are kept and only the middle goes.
    /// </summary>
    [return: NotNullIfNotNull(nameof(text))]
    public static string? MarkTruncatedKeepingEnds(string? text, int maxChars)
    {
        // Null, empty and text already within the limit come back unchanged, so a short line is
        // never marked.
        if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
            return text;

        // Room for text once the marker is counted; e.g. 50 chars with the 14-char marker leaves
        // 36, kept as 18 from the head and 18 from the tail.
        var keep = maxChars - TruncationMarker.Length;
        // When the limit is no wider than the marker, only the marker is returned, so the result
        // can run longer than maxChars.
        if (keep <= 0)
            return TruncationMarker;

        var head = keep / 2;
        // An odd budget gives the extra character to the tail: 37 keeps 18 head and 19 tail.
        var tail = keep - head;
        return text[..head] + TruncationMarker + text[^tail..];
    }

    /// <summary>One line, trailing ellipsis — the transcript form.</summary>
    public static string Ellipsize(string text, int maxChars)
    {
        // Empty or null text becomes empty, so callers never get the ellipsis alone for nothing.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        if (text.Length <= maxChars) return text;

        // The ellipsis takes one character of the limit, so 10 keeps 9 characters plus the
        // ellipsis; a limit of 1 or less yields the ellipsis alone.
        return maxChars > Ellipsis.Length
            ? string.Concat(text.AsSpan(0, maxChars - Ellipsis.Length), Ellipsis)
            : Ellipsis;
    }

    /// <summary>A log line always reads as one: newlines become spaces before the cut.</summary>
    public static string EllipsizeSingleLine(string? text, int maxChars) =>
        Ellipsize(
            (text ?? string.Empty).Trim().Replace('\n', ' ').Replace('\r', ' '),
            maxChars);
}
