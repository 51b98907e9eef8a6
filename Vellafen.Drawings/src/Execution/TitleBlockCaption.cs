using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a ruled title‑block cell's own wording looks like, as opposed to the
/// value that is supposed to be standing where the cell is.
///
/// A caption holds no digits and between one and <see cref="MostWordsInACaption"/>
/// words of letters. The words are matched as Unicode letters rather than as
/// ASCII, so an accented heading is a heading too.
/// </summary>
public static class TitleBlockCaption
{
    /// <summary>
    /// The longest run of words that still reads as a label. A cell whose text
    /// runs longer than this is sentence copy and is never a caption.
    /// </summary>
    private const int MostWordsInACaption = 4;

    /// <summary>Closes a caption, as it closes every heading a title block writes.</summary>
    private const char End = ':';

    /// <summary>A run of letters of any script and any case.</summary>
    private static readonly Regex Word = new(@"\p{L}+", RegexOptions.Compiled);

    /// <summary>
    /// Whether the text reads as a caption: no digits, and at least one but no
    /// more than <see cref="MostWordsInACaption"/> words of letters.
    /// </summary>
    public static bool IsCaption(string? text)
    {
        // Blank text and any text with a digit are rejected before words are counted, so "Rev 2"
        // is never a caption however short it is.
        if (string.IsNullOrWhiteSpace(text) || text.Any(char.IsDigit)) return false;

        var words = Word.Matches(text).Count;
        // Zero words means punctuation or symbols only, which is not a caption; five or more
        // letter runs read as sentence copy.
        return words > 0 && words <= MostWordsInACaption;
    }

    /// <summary>
    /// Whether the text holds a letter or digit after the colon that closes its heading.
    /// </summary>
    public static bool WritesAValueAfterIt(string? text)
    {
        // A null text gives a null index, which the pattern below rejects, so null and a text
        // without a colon both answer false.
        var colon = text?.IndexOf(End);
        // Only the first colon counts; "Drawn by: J" is true, while "Drawn by:" or "Drawn by: --"
        // is false.
        return colon is { } at && at >= 0 && text![(at + 1)..].Any(char.IsLetterOrDigit);
    }
}
