namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Reads single sections out of a system-prompt document by matching a section's verbatim heading text.
/// </summary>
internal static class PromptSections
{
    private const string ParagraphBreak = "\n\n";

    /// <summary>The full paragraph starting with <paramref name="heading"/> ("" if the heading is absent).</summary>
    internal static string ParagraphAt(string document, string heading)
    {
        // Normalize line endings before locating paragraphs so CRLF blank lines are matched too.
        string normalized = document.ReplaceLineEndings("\n");
        // Only the first occurrence of the heading is used, and matching is ordinal and
        // case-sensitive.
        int start = normalized.IndexOf(heading, StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        // The paragraph runs to the next blank line or the end of the document; the result is
        // trimmed.
        int end = normalized.IndexOf(ParagraphBreak, start, StringComparison.Ordinal);
        return (end < 0 ? normalized[start..] : normalized[start..end]).Trim();
    }

    /// <summary>The non-empty paragraphs at these headings, blank-line separated, with framing break lines.</summary>
    internal static string Paragraphs(string document, IReadOnlyList<string> headings)
    {
        var paragraphs = headings
            .Select(heading => ParagraphAt(document, heading))
            .Where(paragraph => paragraph.Length > 0)
            .ToList();
        // Example: paragraphs "A" and "B" give "\n\nA\n\nB\n". Missing headings are dropped
        // silently.
        return paragraphs.Count == 0 ? string.Empty : ParagraphBreak + string.Join(ParagraphBreak, paragraphs) + "\n";
    }

    /// <summary>
    /// Cuts the section starting with <paramref name="heading"/> from the document: from its start up to the next
    /// <paramref name="headingMarker"/>; when none follows, everything from the heading on, with the whitespace
    /// before it trimmed.
    /// </summary>
    internal static string Without(string document, string heading, string headingMarker)
    {
        // Normalize line endings before locating section boundaries so CRLF documents are handled too.
        string normalized = document.ReplaceLineEndings("\n");
        int start = normalized.IndexOf(heading, StringComparison.Ordinal);
        if (start < 0)
        {
            // When the heading is absent the original document is returned with its line endings
            // untouched; other paths return "\n"-normalized text.
            return document;
        }

        // The search starts past the heading itself so the heading's own marker is not taken as
        // the next section.
        int nextHeading = normalized.IndexOf(headingMarker, start + heading.Length, StringComparison.Ordinal);
        if (nextHeading >= 0)
        {
            // Removes from the heading up to, but not including, the next marker, so that next
            // heading survives.
            return normalized.Remove(start, nextHeading - start);
        }

        // With no following section the tail is dropped and trailing whitespace before the heading
        // trimmed.
        return normalized.Substring(0, start).TrimEnd();
    }
}
