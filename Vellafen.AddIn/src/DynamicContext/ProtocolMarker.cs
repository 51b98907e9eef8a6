using System.Text.RegularExpressions;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Recognizes protocol markers a model reply DECLARES — `[ANSWER]` and `[PLAN]` — so a generated macro or plan
/// that merely mentions one (an api.answer(…, "[ANSWER]") call, a note about `[PLAN]`) is never mistaken for the
/// model's own declaration.
/// </summary>
internal static class ProtocolMarker
{
    internal const string Answer = "[ANSWER]";
    internal const string Plan = "[PLAN]";

    private const string Redacted = "«code»";

    /// <summary>
    /// Lazy match pairs each ``` with the next one; an unclosed fence is left in place and its
    /// markers still count.
    /// </summary>
    private static readonly Regex FencedBlock = new("```[\\s\\S]*?```", RegexOptions.Compiled);
    /// <summary>
    /// Inline spans cannot cross a line break, so a stray backtick does not hide the rest of the
    /// reply.
    /// </summary>
    private static readonly Regex InlineSpan = new("`[^`\\r\\n]*`", RegexOptions.Compiled);

    /// <summary>
    /// True when the reply DECLARES <paramref name="marker"/>. A marker inside a fenced code block is ignored,
    /// and so is one inside an inline code span unless the span holds the marker alone; anywhere else in the
    /// reply the marker counts, case-insensitively.
    /// </summary>
    internal static bool IsDeclaredIn(string text, string marker)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        string deCoded = FencedBlock.Replace(text, Redacted);
        // Fenced blocks are redacted first so their inner backticks are not read as inline spans.
        return InlineSpan.Replace(deCoded, match => Spans(match.Value, marker) ? match.Value : Redacted)
            .Contains(marker, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether an inline span's content is the marker alone (a genuine declaration). Backticks and surrounding
    /// whitespace are trimmed before comparing.
    /// </summary>
    private static bool Spans(string inlineSpan, string marker)
    {
        // Example: "` [ANSWER] `" trims to "[ANSWER]" and counts; "`say [ANSWER]`" does not.
        return string.Equals(inlineSpan.Trim('`').Trim(), marker, StringComparison.OrdinalIgnoreCase);
    }
}
