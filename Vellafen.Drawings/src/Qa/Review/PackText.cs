using System.Globalization;
using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Qa.Review;

/// <summary>How the review pack writes text, numbers and lengths, and what it reads in printed text.</summary>
public static class PackText
{
    private const double MillimetresPerMetre = 1000d;

    /// <summary>The characters that break a line; a pack line holds none.</summary>
    public static readonly char[] LineBreakChars = ['\r', '\n'];

    /// <summary>The hole-callout glyphs, each under the one spelling it is compared as.</summary>
    private static readonly IReadOnlyDictionary<char, string> CalloutGlyphs = new Dictionary<char, string>
    {
        ['⌀'] = "diameter", ['Ø'] = "diameter", ['ø'] = "diameter", ['∅'] = "diameter",
        ['⌴'] = "counterbore", ['⌵'] = "countersink", ['↧'] = "depth",
    };

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>A count prefix ("4X", "2 x") as hole callouts print it.</summary>
    private static readonly Regex Count = new(@"^\s*\d+\s*[xX×]", RegexOptions.Compiled);

    /// <summary>A thread designation: metric (M8, M8x1.25), unified (1/4-20 UNC, #10-32), pipe (G1/2, 1/8 NPT).</summary>
    private static readonly Regex Thread = new(
        @"(\bM\d+(\.\d+)?(\s*[xX×]\s*\d+(\.\d+)?)?\b)|(\b\d+/\d+\s*-\s*\d+\b)|(#\d+\s*-\s*\d+\b)|(\bUN(C|F|EF|S)?\b)|(\bG\s?\d+(/\d+)?\b)|(\bN?PTF?\b)",
        RegexOptions.Compiled);

    /// <summary>The text on one line, runs of white space as one space, cut to at most <paramref name="max"/> characters.</summary>
    public static string Clean(string? text, int max)
    {
        var flat = Whitespace.Replace(text ?? "", " ").Trim();
        return flat.Length <= max ? flat : flat[..max];
    }

    /// <summary>The text in double quotes.</summary>
    public static string Quoted(string text) => "\"" + text + "\"";

    /// <summary>A number with at most three decimals, in the invariant culture.</summary>
    public static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A length in metres, in millimetres.</summary>
    public static double ToMm(double metres) => metres * MillimetresPerMetre;

    /// <summary>The items joined with commas.</summary>
    public static string Joined(IEnumerable<string> items) => string.Join(", ", items);

    /// <summary>The hole-callout glyphs the text prints, by name.</summary>
    public static HashSet<string> CalloutSymbols(string? printed) =>
        (printed ?? "").Where(CalloutGlyphs.ContainsKey).Select(glyph => CalloutGlyphs[glyph]).ToHashSet(StringComparer.Ordinal);

    /// <summary>Whether the text names a thread.</summary>
    public static bool NamesAThread(string? printed) => printed is { Length: > 0 } && Thread.IsMatch(printed);

    /// <summary>Whether the text reads as a hole callout: a count, a counterbore, countersink or depth glyph, or a thread.</summary>
    public static bool ReadsAsACallout(string? printed) =>
        printed is { Length: > 0 }
        && (Count.IsMatch(printed) || CalloutSymbols(printed).Any(symbol => symbol != "diameter") || NamesAThread(printed));
}
