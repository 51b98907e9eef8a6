using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// What one witnessed <c>dimension_text</c> says, in the only terms a drawing observer can act on: the bare
/// measurement, its precision, and the words that follow it.
/// </summary>
public sealed record DimensionTextReading(
    string Style,
    double? Value,
    /// <summary>The denominator of a fractional mark; null for a decimal or a bare number.</summary>
    int? Denominator,
    /// <summary>Decimal places of a bare number; null for a fraction.</summary>
    int? Decimals,
    /// <summary>The inch or foot mark written after the measurement; null when there is none.</summary>
    string? UnitSymbol,
    /// <summary>Text after the measurement, e.g. <c>AT FOLDED CORNER</c>; empty when there is none.</summary>
    string Suffix,
    string SuffixClass,
    /// <summary>The abbreviations found in the suffix.</summary>
    IReadOnlyList<string> Abbreviations)
{
    /// <summary>True when a positive measurement was read.</summary>
    public bool IsReadable => Value is > 0;

    /// <summary>Nothing read: a drawing has no dimension text to learn from if every sample lands here.</summary>
    public static readonly DimensionTextReading Unreadable = new(
        Style: "unreadable", Value: null, Denominator: null, Decimals: null,
        UnitSymbol: null, Suffix: "", SuffixClass: "none", Abbreviations: Array.Empty<string>());
}

/// <summary>
/// Reads what SOLIDWORKS hands a drawing's observer about its dimension text: the measurement, and the words
/// that follow it.
/// </summary>
public static class DimensionText
{
    /// <summary>
    /// Groups: 1 a leading non-digit mark, 2 the number, 3 and 4 up to two more space-separated
    /// integers for a fraction, 5 an inch or foot mark, 6 the remaining words.
    /// </summary>
    private static readonly Regex Layout = new(
        @"^([^\d\s]*)\s*(\d+(?:\.\d+)?)(?:\s+(\d+))?(?:\s+(\d+))?\s*(""|')?\s*(.*)$",
        RegexOptions.Compiled | RegexOptions.Singleline);

    public static DimensionTextReading Read(string? displayText)
    {
        // The text is flattened to one line first, so a line break cannot split the measurement
        // from its suffix.
        string clean = AnnotationWords.OneLine(displayText);
        if (clean.Length == 0)
            return DimensionTextReading.Unreadable;

        Match match = Layout.Match(clean);
        if (!match.Success)
            return DimensionTextReading.Unreadable;

        double whole = Number(match.Groups[2].Value);
        double? first = match.Groups[3].Success ? Number(match.Groups[3].Value) : null;
        double? second = match.Groups[4].Success ? Number(match.Groups[4].Value) : null;
        // The suffix is trimmed, so trailing spaces never turn an empty suffix into prose.
        string suffix = match.Groups[6].Value.Trim();

        string style;
        double value;
        int? denominator = null;
        int? decimals = null;

        // Three numbers read as a mixed fraction, e.g. "1 3 4" gives 1 + 3/4 = 1.75 with
        // denominator 4. A null or zero second number fails this test.
        if (second > 0 && first is not null)
        {
            style = "fraction";
            value = whole + first.Value / second.Value;
            denominator = (int)second.Value;
        }
        else if (first > 0)
        {
            style = "fraction";
            value = whole / first.Value;
            denominator = (int)first.Value;
        }
        else if (match.Groups[2].Value.Contains('.', StringComparison.Ordinal))
        {
            style = "decimal";
            value = whole;
            // Decimal places are counted from the text, so trailing zeros count: "12.50" gives 2,
            // not 1.
            decimals = match.Groups[2].Value.Length
                - match.Groups[2].Value.IndexOf('.', StringComparison.Ordinal) - 1;
        }
        else
        {
            style = "integer";
            value = whole;
            decimals = 0;
        }

        return new DimensionTextReading(
            Style: style,
            Value: value,
            Denominator: denominator,
            Decimals: decimals,
            UnitSymbol: match.Groups[5].Success && match.Groups[5].Value.Length > 0 ? match.Groups[5].Value : null,
            Suffix: suffix,
            SuffixClass: ClassOf(suffix),
            Abbreviations: DraftingProse.AbbreviationsIn(suffix));
    }

    /// <summary>
    /// The measure the TEXT certifies, as millimetres: a readable mark cannot disagree with its measure by more
    /// than half its own resolution, so for a fractional mark with denominator d the tolerance is 1/(2d) of
    /// the sheet's unit, and for a decimal mark of p places it is 0.5 * 10^-p - both converted by the given
    /// factor. Zero when the factor is not positive: a certified bound in the wrong unit would be worse than
    /// none.
    /// </summary>
    public static double ToleranceMm(DimensionTextReading reading, double millimetresPerUnit)
    {
        ArgumentNullException.ThrowIfNull(reading);

        // A zero or negative factor returns zero rather than a bound in the wrong unit.
        if (millimetresPerUnit <= 0)
            return 0;

        // For example, with 25.4 mm per inch, a 1/4 mark gives 25.4 / 8 = 3.175 mm, and a 2-place
        // decimal gives 0.005 * 25.4 = 0.127 mm. An integer gives half a unit.
        return reading.Denominator is > 0
            ? millimetresPerUnit / (2 * reading.Denominator.Value)
            : 0.5 * Math.Pow(10, -(reading.Decimals ?? 0)) * millimetresPerUnit;
    }

    private static string ClassOf(string suffix)
    {
        if (suffix.Length == 0)
            return "none";

        // A suffix made only of abbreviations reads as an abbreviation; anything else is prose.
        return DraftingProse.IsOnlyAbbreviations(suffix) ? "abbreviation" : "prose";
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal point whatever the machine's locale. The
    /// pattern only passes digits and one point here.
    /// </summary>
    private static double Number(string text)
        => double.Parse(text, CultureInfo.InvariantCulture);
}
