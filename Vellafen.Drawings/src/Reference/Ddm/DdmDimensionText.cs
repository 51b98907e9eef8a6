using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using System.Globalization;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The rendered value of a dimension, and the facts a check of it compares, derived from the DDM facts.
/// </summary>
/// <remarks>
/// Not an <see cref="IDdmReader"/>: what these accessors return is a derived comparison quantity, never a
/// claim the format carries it.
/// </remarks>
public static class DdmDimensionText
{
    /// <summary>Signs, ties and bars a value's own text is spelled with, besides digits.</summary>
    private const string ValueSymbols = "\"'.,/-+()°⌀ØΦ±×R";

    /// <summary>The bar between numerator and denominator of a stacked fraction.</summary>
    private const string FractionBar = "/";

    /// <summary>How far, in text heights, a numerator sits above its denominator at least.</summary>
    private const double StackedRiseOfTextHeight = 0.5;

    /// <summary>The number's own centre line.</summary>
    private const double LevelText = 0.0;

    /// <summary>The separator between joined words.</summary>
    private const string WordSeparator = " ";

    /// <summary>
    /// The dimension's display text, normalised; null where it has none.
    /// </summary>
    public static string? Rendered(DdmDimension dimension)
    {
        ArgumentNullException.ThrowIfNull(dimension);
        return string.IsNullOrWhiteSpace(dimension.DisplayText)
            ? null
            : PrintedText.Normalised(dimension.DisplayText);
    }

    /// <summary>The words of the dimension's display runs, joined; the rendered value when there are none.</summary>
    public static string? Written(DdmDimension dimension)
    {
        ArgumentNullException.ThrowIfNull(dimension);
        // Words from stacked fraction runs are rejoined with their bar before normalising; with no
        // runs, or all blank, the rendered text stands in.
        var whole = PrintedText.Normalised(string.Join(WordSeparator, Words(dimension.DisplayData?.Texts ?? new())));
        return whole.Length > 0 ? whole : Rendered(dimension);
    }

    /// <summary>
    /// The dimension's own words: the callouts above and below its value, its prefix, its suffix and its
    /// lower text.
    /// </summary>
    public static string? OwnWords(DdmDimension dimension)
    {
        ArgumentNullException.ThrowIfNull(dimension);
        return Joined(dimension.CalloutAbove, dimension.Prefix, dimension.Suffix, dimension.CalloutBelow, dimension.LowerText);
    }

    /// <summary>
    /// The dimension's own words other than its suffix.
    /// </summary>
    public static string? WordsBesideTheSuffix(DdmDimension dimension)
    {
        ArgumentNullException.ThrowIfNull(dimension);
        return Joined(dimension.CalloutAbove, dimension.Prefix, dimension.CalloutBelow, dimension.LowerText);
    }

    /// <summary>Non-empty parts joined as one spelled string, or null when there are none.</summary>
    private static string? Joined(params string?[] parts)
    {
        // Each part is normalised before the empty test, so a null or whitespace part drops out
        // rather than leaving a double space.
        var nonEmpty = parts.Select(PrintedText.Normalised).Where(part => part.Length > 0).ToList();
        return nonEmpty.Count > 0 ? string.Join(WordSeparator, nonEmpty) : null;
    }

    /// <summary>
    /// The dimension's rendered value, labelled by class for a listing.
    /// </summary>
    public static string RenderedAs(DdmDimension dimension)
    {
        ArgumentNullException.ThrowIfNull(dimension);
        // Labels a missing rendering as "computed value" so a listing always gets a string.
        return (dimension.IsHoleCallout == true ? "hole callout " : "") + (Rendered(dimension) ?? "computed value");
    }

    /// <summary>
    /// The written form, with its glyphs as printed; null when there is no written form.
    /// </summary>
    public static string? Printed(DdmDimension dimension)
    {
        // Null checking of the dimension is left to Written.
        var written = Written(dimension);
        return written == null ? null : PrintedGlyphs.Of(written);
    }

    /// <summary>True unless neither dimension has rendered text and neither says whether it is a hole callout.</summary>
    public static bool RenderingIsComparable(DdmDimension a, DdmDimension b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Two dimensions with no rendering and no hole-callout flag give nothing to compare, so
        // only that case returns false.
        return !(Rendered(a) is null && Rendered(b) is null && a.IsHoleCallout == null && b.IsHoleCallout == null);
    }

    /// <summary>The suffix the dimension carries, or the words after the value when it carries none.</summary>
    public static string SuffixClass(DdmDimension dimension)
    {
        ArgumentNullException.ThrowIfNull(dimension);
        // An explicit non-blank suffix wins over any prose found in the rendered text.
        var suffix = (dimension.Suffix ?? "").Trim();
        return suffix.Length > 0 ? suffix : string.Join(WordSeparator, ProseAfterTheValue(Rendered(dimension)));
    }

    /// <summary>
    /// The words a dimension's rendered value is followed by: whatever part of the value is prose.
    /// </summary>
    private static IEnumerable<string> ProseAfterTheValue(string? rendered) =>
        PrintedText.WithoutMarkup(rendered).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SkipWhile(token => IsValueToken(token));

    /// <summary>
    /// A token of digits and value symbols only, e.g. "Ø12.5" or "1/4\""; empty gives false, so it
    /// ends the leading run of value tokens.
    /// </summary>
    private static bool IsValueToken(string token)
    {
        foreach (var c in token)
            if (!char.IsDigit(c) && !ValueSymbols.Contains(c))
                return false;
        return token.Length > 0;
    }

    /// <summary>
    /// The words of the runs, taking two adjacent runs that form a stacked fraction as one word, bar restored.
    /// </summary>
    private static IEnumerable<string> Words(IReadOnlyList<DdmDisplayText> runs)
    {
        for (var i = 0; i < runs.Count; i++)
        {
            // Trimmed here, but emptiness is only tested after the fraction check, so a blank run
            // can still not start a fraction since it parses as no count.
            var word = runs[i].Text.Trim();
            if (i + 1 < runs.Count && IsStackedFraction(runs[i], runs[i + 1]))
            {
                // The pre-increment consumes the denominator run so it is not emitted again as a
                // word of its own; e.g. runs "3" over "8" give "3/8".
                yield return word + FractionBar + runs[++i].Text.Trim();
                continue;
            }
            if (word.Length > 0)
                yield return word;
        }
    }

    /// <summary>True only for a stacked fraction: both proper one-line halves, the denominator placed below.</summary>
    private static bool IsStackedFraction(DdmDisplayText numerator, DdmDisplayText denominator) =>
        IsProperFraction(numerator.Text, denominator.Text)
        && Placed(numerator) is var a
        && Placed(denominator) is var b
        && a is not null && b is not null
        && a.Value.X < b.Value.X + b.Value.W && b.Value.X < a.Value.X + a.Value.W
        // The halves overlap along the line and the numerator sits at least half its height above the denominator.
        && (a.Value.Y - b.Value.Y) >= StackedRiseOfTextHeight * a.Value.H;

    /// <summary>
    /// The run's position with its rotation undone, so the axes are lengths along and across a line of text,
    /// with its width and height.
    /// </summary>
    private static (double X, double Y, double W, double H)? Placed(DdmDisplayText run)
    {
        // A run with fewer than two coordinates, or without width or height, has no placement and
        // so never forms a fraction.
        if (run.PositionM is not { Length: >= 2 } p || run.BoxWidthM is not double w || run.HeightM is not double h)
            return null;
        var cos = Math.Cos(run.AngleRad ?? 0);
        var sin = Math.Sin(run.AngleRad ?? 0);
        // Rotates the point by the negative run angle so X lies along the text line and Y across
        // it; a missing angle is taken as 0.
        return (p[0] * cos + p[1] * sin, p[1] * cos - p[0] * sin, w, h);
    }

    /// <summary>
    /// Numerator must be less than denominator, so "3" over "8" qualifies but "8" over "3" and "4"
    /// over "4" do not.
    /// </summary>
    private static bool IsProperFraction(string numerator, string denominator) =>
        Count(numerator) is { } n && Count(denominator) is { } d && n < d;

    /// <summary>An unsigned count: a plain digit string, which neither a date's slashes nor a value's sign are.</summary>
    /// <remarks><paramref name="text"/> is one run's characters.</remarks>
    private static long? Count(string text) =>
        long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var count) ? count : null;
}
