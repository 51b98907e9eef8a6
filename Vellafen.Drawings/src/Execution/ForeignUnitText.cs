using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Finds a print size in a block of notes that is written in a unit other than the sheet's own.
///
/// A view's title is tokens; the text substituted into it is prose, and a note may straddle both
/// unit systems. Tokens are blanked out before the figures are searched.
/// </summary>
public static class ForeignUnitText
{
    private static readonly Regex Tokens = new(@"<[^>]*>", RegexOptions.CultureInvariant);

    // A figure whose accompanying mark names it as inches: the inch mark, its doubled-quote
    // spelling, the word "in", or "inch(es)".
    private static readonly Regex InchMarked = new(
        @"(?<![\w.])(\d+(\.\d+)?|\.\d+)\s*(""|''|\bin\b|\binch(es)?\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // A decimal written without a leading zero (".375"), read as inch. The lookbehind keeps it off
    // the fraction of a figure such as "10.1875" or the wire gauge "0.0092".
    private static readonly Regex NoLeadingZero =
        new(@"(?<![\w.])\.\d+", RegexOptions.CultureInvariant);

    private static readonly Regex MillimetreMarked =
        new(@"(?<![\w.])\d+(\.\d+)?\s*mm\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The first print size in <paramref name="text"/>, by position, written in a unit other than the
    /// <paramref name="sheet"/> unit, trimmed: on a metric sheet an inch-marked figure or a decimal with
    /// no leading zero, on an inch sheet a millimetre-marked figure. Returns null when the note names
    /// no figure on the foreign side.
    /// </summary>
    public static string In(string text, LinearUnitKind sheet)
    {
        // Tokens become a space rather than nothing, so figures on either side of a token cannot
        // join into one number.
        var plain = Tokens.Replace(text ?? "", " ");
        // A sheet unit that is neither metric nor one of the inch kinds gets no patterns, and the
        // result is null.
        var candidates = LinearUnitVocabulary.IsMetric(sheet)
            ? (IReadOnlyList<Regex>)[InchMarked, NoLeadingZero]
            : sheet is LinearUnitKind.Inches or
                       LinearUnitKind.InchesDecimal or
                       LinearUnitKind.InchesFractional
                ? [MillimetreMarked]
                : [];
        // Each pattern gives only its first match; the earliest of those wins. On "3 in, .5" the
        // inch-marked "3 in" at index 0 is returned.
        return candidates.Select(pattern => pattern.Match(plain)).Where(found => found.Success)
                         .OrderBy(found => found.Index).Select(found => found.Value.Trim()).FirstOrDefault();
    }
}
