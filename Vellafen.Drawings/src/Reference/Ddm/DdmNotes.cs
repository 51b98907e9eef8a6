using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// What has to read a <see cref="DdmNote"/> - a note is its <see cref="DdmNote.Text"/>, not its
/// <see cref="DdmNote.LinkedText"/> - which is a line dictionary stores with its formatting still on it.
/// </summary>
public static class DdmNotes
{
    /// <summary>
    /// The tokens whose presence in linked text makes it a view label.
    /// </summary>
    private static readonly string[] ViewLabelTokens = ["<VLNAME>", "<VLLABEL>", "<VLSCALE>"];

    /// <summary>
    /// What prints where the view's scale is - substituted from the view, which is why a title is written
    /// as <c>&lt;VLSCALE&gt;  OVERALL VIEW</c> and not <c>1 : 20 OVERALL VIEW</c>.
    /// </summary>
    private static readonly string[] ViewScaleTokens = ["<VLSCALE>", "<VLSCALEV>"];

    public static bool IsViewLabel(DdmNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        // A note counts as a view label only by its linked text, because the tokens are gone from
        // the substituted Text.
        return IsViewLabelText(note.LinkedText);
    }

    /// <summary>
    /// Whether this linked text is a view label - it holds any of <c>&lt;VLNAME&gt;</c>,
    /// <c>&lt;VLLABEL&gt;</c> or <c>&lt;VLSCALE&gt;</c>.
    /// </summary>
    public static bool IsViewLabelText(string? linkedText)
        => linkedText is not null && ViewLabelTokens.Any(token => linkedText.Contains(token, StringComparison.Ordinal));

    /// <summary>
    /// Whether this linked text prints its view's scale.
    /// </summary>
    public static bool PrintsAViewScale(string? linkedText)
        => linkedText is not null && ViewScaleTokens.Any(token => linkedText.Contains(token, StringComparison.Ordinal));

    /// <summary>
    /// Whether this is a note the writer put on the sheet: it has text, and its format is known not to be
    /// DDM's own.
    /// </summary>
    /// <remarks>
    /// Only <see langword="false"/> is proof - <see langword="null"/> is an answer that was not attempted.
    /// </remarks>
    public static bool IsTheCustomersOwn(DdmNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        // A null FormatOwned is not treated as false; those notes are reported by
        // OwnershipIsUnknown instead.
        return note.FormatOwned is false && !string.IsNullOrWhiteSpace(note.Text);
    }

    /// <summary>
    /// Whether a note with text has no answer to who owns its format, so whether it is DDM's own is
    /// genuinely unknown.
    /// </summary>
    public static bool OwnershipIsUnknown(DdmNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        return note.FormatOwned is null && !string.IsNullOrWhiteSpace(note.Text);
    }

    /// <summary>Where the note was placed - a view's, which moves with it on a cut, or the sheet's.</summary>
    public static bool IsOwnedByAView(DdmNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        return string.Equals(note.OwnerKind, "view", StringComparison.Ordinal);
    }

    /// <summary>The view that owns a view-owned note, or the sheet.</summary>
    public static string Owner(DdmNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        return note.OwnerView ?? note.Sheet;
    }

    /// <summary>A note nothing points at: no leaders and not a balloon.</summary>
    public static bool IsLeaderless(DdmNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        // IsBalloon may be null, and null counts as not a balloon, so IsLeaderless and IsLeadered
        // are exact opposites for every note.
        return note.LeaderCount == 0 && note.IsBalloon != true;
    }

    /// <summary>A note with a leader, or a balloon.</summary>
    public static bool IsLeadered(DdmNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        return note.LeaderCount > 0 || note.IsBalloon == true;
    }

    /// <summary>
    /// What the writer wrote - the text, or the linked text where there is none, with its whitespace
    /// collapsed.
    /// </summary>
    public static string WrittenText(DdmNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        // A whitespace-only Text falls back to the linked text, so the result can still hold tags.
        return Collapse(string.IsNullOrWhiteSpace(note.Text) ? note.LinkedText : note.Text);
    }

    /// <summary>
    /// What the writer wrote in a form two renderings of the same note can be compared by.
    /// </summary>
    public static string CanonicalText(DdmNote note) => Canonical(WrittenText(note));

    /// <summary>
    /// Reduces text to the form <see cref="CanonicalText"/> compares in, for text that is not a
    /// <see cref="DdmNote"/>'s - collapsed, with markup removed where anything is left without it, and
    /// upper-cased.
    /// </summary>
    /// <remarks>
    /// Markup collapses to a space rather than to nothing, so that the two halves of a line split by a
    /// break tag do not run into one word.
    /// </remarks>
    public static string Canonical(string? text)
    {
        var collapsed = Collapse(text);
        // If removing the markup leaves nothing, the collapsed text with its tags is kept instead.
        // A note made only of tokens such as "<VLSCALE>" therefore never canonicalises to empty.
        var unformatted = Collapse(Markup.Replace(collapsed, " "));
        return (unformatted.Length > 0 ? unformatted : collapsed).ToUpperInvariant();
    }

    /// <summary>The text's lines, split on every kind of line break.</summary>
    public static IReadOnlyList<string> Lines(string? text)
        => LineBreak.Split(text ?? "");

    /// <summary>
    /// A block line's <see cref="DdmNote.LinkedText"/> with the format codes removed - but not its tokens,
    /// its breaks, or anything between them.
    /// </summary>
    public static string Unformatted(string? linkedText)
        => FormatTag.Replace(linkedText ?? "", "");

    /// <summary>
    /// Whether a note mentions a view or a term - matched on a boundary, because <c>A1</c> is not a
    /// mention of <c>A11</c> and <c>ROW 10</c> is not a mention of <c>ROW 100</c>.
    /// </summary>
    public static bool Mentions(string? text, string phrase)
    {
        var canonical = Canonical(phrase);
        // An empty phrase, or one that is only markup-free whitespace, mentions nothing. Without
        // this check the boundary pattern would match almost any text.
        return canonical.Length > 0
            && Regex.IsMatch(Canonical(text),
                @"(?<![\p{L}\p{N}])" + Regex.Escape(canonical) + @"(?![\p{L}\p{N}])");
    }

    /// <summary>Wrapped - the text has more lines than the linked text it came from.</summary>
    public static bool IsSoftWrapped(DdmNote note)
    {
        ArgumentNullException.ThrowIfNull(note);

        // A note with no linked text is never reported as wrapped.
        return note.LinkedText is { } linked && Lines(note.Text).Count > Lines(linked).Count;
    }

    /// <summary>The first line at which two pieces of text disagree, compared collapsed.</summary>
    public static int? FirstDifferingLine(string? left, string? right)
    {
        var a = Lines(left);
        var b = Lines(right);

        // Running to the longer list means an extra trailing line counts as a difference, at the
        // first index past the shorter text.
        for (var index = 0; index < Math.Max(a.Count, b.Count); index++)
        {
            if (index >= a.Count || index >= b.Count || !string.Equals(Collapse(a[index]), Collapse(b[index]), StringComparison.Ordinal))
                return index;
        }

        return null;
    }

    public static string Collapse(string? text) => Whitespace.Replace(text ?? "", " ").Trim();

    /// <summary>Any tag.</summary>
    private static readonly Regex Markup = new("<[^>]*>", RegexOptions.Compiled);

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>Every line break - <c>\r\n</c>, <c>\n</c> or <c>\r</c>.</summary>
    private static readonly Regex LineBreak = new(@"\r\n|\n|\r", RegexOptions.Compiled);

    /// <summary>
    /// One format-code tag - <c>&lt;FONT&gt;</c> and <c>&lt;PARA&gt;</c>, tags and not tokens, so the
    /// <c>&lt;VLSCALE&gt;</c> beside them is untouched. <see cref="RegexOptions.IgnoreCase"/> because
    /// they are not always written upper-case.
    /// </summary>
    private static readonly Regex FormatTag = new(@"<\s*/?\s*(?:FONT|PARA)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
