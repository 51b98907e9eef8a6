namespace Vellafen.Drawings.Execution;

/// <summary>
/// The two text shapes every execution project needs: a trimmed-or-null snapshot and a call-site
/// truncation.
/// </summary>
internal static class DrawingText
{
    /// <summary>Warning-quote length shared by every execution project's warning bounding.</summary>
    public const int WarningQuoteLength = 40;

    /// <summary>Note snapshot truncation limit.</summary>
    public const int NoteSnapshotLength = 120;

    /// <summary>Dimension-display-name snapshot truncation limit.</summary>
    public const int DimensionSnapshotLength = 60;

    /// <summary>Headline-note title truncation limit.</summary>
    public const int NoteHeadlineLength = 32;

    /// <summary>Note match preview length before quoting.</summary>
    public const int NoteMatchPreviewLength = 30;

    /// <summary>The three-character ellipsis.</summary>
    public const int Ellipsis = 3;

    // Built from named escapes so no literal line break appears in this source.
    private const string WindowsNewline = "\r\n";
    /// <summary>
    /// Only CRLF is rewritten; a lone CR is left as it stands.
    /// </summary>
    private const string Newline = "\n";

    /// <summary>
    /// Null and the empty string are returned unchanged, so a caller can tell "no annotation text"
    /// apart from "text that trims to nothing".
    /// </summary>
    public static string? TruncateOrNull(string? text, int max)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null and empty pass through unchanged; whitespace-only text trims to the empty
            // string.
            return text;
        }

        var trimmed = text.Trim();
        // The cut keeps max minus 3 characters plus "...", so the result is exactly max long: 45
        // characters at max 40 become 37 plus "...". A max below 3 would make a negative range and
        // throw.
        return trimmed.Length > max ? trimmed[..(max - Ellipsis)] + "..." : trimmed;
    }

    /// <summary>
    /// Never null, defaulting an absent value to the empty string before bounding.
    /// </summary>
    public static string Truncate(string? text, int max) => TruncateOrNull(text, max) ?? "";

    /// <summary>Quoting an annotation inside a description: truncate to its warning bound.</summary>
    public static string Quote(string? text) => Truncate(text, WarningQuoteLength);

    /// <summary>
    /// Absent text becomes empty, CRLF becomes LF, and only the outer ends are trimmed so authored
    /// interior blank lines survive re-reads.
    /// </summary>
    public static string Normalized(string? text) => (text ?? "").Replace(WindowsNewline, Newline).Trim();

    /// <summary>
    /// Keep the first line of the text, trimmed and bounded to <paramref name="max"/>.
    /// </summary>
    public static string FirstLine(string? text, int max) => Truncate((text ?? "").Split('\n')[0], max);
}
