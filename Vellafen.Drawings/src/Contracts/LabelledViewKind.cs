using System.Collections.Generic;
using System.Text.Json.Serialization;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// A view's printed caption, split into the part that says what the view IS and the part that says
/// how big it is drawn: <c>TOP VIEW</c> is the kind, <c>SCALE 1:2</c> is the wording.
/// </summary>
public sealed record LabelledViewKind(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("wording"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ViewScaleWording? Wording);

/// <summary>
/// The closed kinds a view caption can name.
/// </summary>
/// <remarks>
/// "named" is every view no standard label determines.
/// </remarks>
public static class ViewLabelKinds
{
    public const string Named = "named";
    public const string Projected = "projected";
    public const string Detail = "detail";
    public const string Section = "section";
    public const string Auxiliary = "auxiliary";

    /// <summary>
    /// The order here is the order callers see when they list the kinds. Named comes first because
    /// it is also the fallback kind.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Named, Projected, Detail, Section, Auxiliary];

    // The kind the SOLIDWORKS view type code names; any other code, or none, is a named view.
    public static string Of(int? swDrawingViewType) =>
        swDrawingViewType is { } type
            ? (swDrawingViewTypes_e)type switch
            {
                swDrawingViewTypes_e.swDrawingProjectedView => Projected,
                swDrawingViewTypes_e.swDrawingDetailView => Detail,
                swDrawingViewTypes_e.swDrawingSectionView => Section,
                swDrawingViewTypes_e.swDrawingAuxiliaryView => Auxiliary,
                _ => Named,
            }
            : Named;
}

/// <summary>
/// How a scale is written on a drawing — the word written before it, and the shape of the stated ratio.
/// </summary>
/// <param name="Word">The word written before the ratio ("SCALE"), or none where nothing is written there.</param>
/// <param name="Ratio">The ratio's shape: <see cref="ColonRatio"/>, <see cref="SlashRatio"/>, either in
/// brackets, or <see cref="TimesRatio"/>.</param>
/// <param name="Tight">"1:2" rather than "1 : 2" — no space either side of the delimiter.</param>
/// <param name="Above">The label sits above the ratio.</param>
public sealed record ViewScaleWording(
    [property: JsonPropertyName("word"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Word,
    [property: JsonPropertyName("ratio")] string Ratio,
    [property: JsonPropertyName("tight")] bool Tight,
    [property: JsonPropertyName("above")] bool Above)
{
    /// <summary>The scale word, the ratio's shape when written with a colon, and when written as a fraction.</summary>
    public const string ScaleWord = "SCALE", ColonRatio = "x:x", SlashRatio = "x/x";

    /// <summary>The same shapes set inside brackets — "(1:2)".</summary>
    public const string ColonRatioInBrackets = "(x:x)", SlashRatioInBrackets = "(x/x)";

    /// <summary>"2X" for an enlargement — a number before the X.</summary>
    public const string TimesRatio = "nx";

    private const string Colon = ":";
    private const string Slash = "/";
    private const string Times = "X";
    private const string TimesFormat = "0.###";

    /// <summary>The SCALE word with the ratio colon-joined and spaced.</summary>
    public static readonly ViewScaleWording AsTheDraftingStandardsWriteIt = new("SCALE", ColonRatio, false, false);

    // An optional leading word, then a ratio "n:d" / "n/d" (optionally bracketed) or an enlargement "nX".
    private static readonly System.Text.RegularExpressions.Regex ALabel = new(
        @"^(?:(?<word>\p{L}+:?)\s*)?(?<ratio>(?<open>\()?\s*(?<n>\d+(?:[.,]\d+)?)(?<before>\s*)(?<delimiter>[:/])(?<after>\s*)(?<d>\d+(?:[.,]\d+)?)\s*(?(open)\))|(?<times>\d+(?:[.,]\d+)?)X)$",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>The label this wording writes for a view's scale: the word, then the ratio.</summary>
    public string Of(double scale)
    {
        // A wording with no word writes the ratio alone. With "SCALE", a colon ratio, not tight,
        // and a ratio of 1 and 2, the label is "SCALE 1 : 2".
        var ratio = RatioOf(scale);
        return Word is null ? ratio : Word + " " + ratio;
    }

    // The ratio's part of a label: the number, delimiter, number — in the shape this wording writes.
    private string RatioOf(double scale)
    {
        var (numerator, denominator) = Vellafen.Drawings.Execution.SheetGeometry.ToRatio(scale);
        // Tight controls only the spaces around the delimiter: "1:2" when tight, "1 : 2" when not.
        string Between(string delimiter) => Tight ? $"{numerator}{delimiter}{denominator}" : $"{numerator} {delimiter} {denominator}";
        // Any Ratio value not listed here is written as a colon ratio. The enlargement shape
        // writes the scale itself, not the numerator and denominator, with at most three decimals
        // in invariant culture: 2.5 becomes "2.5X" and 1.23456 becomes "1.235X".
        return Ratio switch
        {
            SlashRatio => Between("/"),
            ColonRatioInBrackets => "(" + Between(":") + ")",
            SlashRatioInBrackets => "(" + Between("/") + ")",
            TimesRatio => scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "X",
            _ => Between(":"),
        };
    }

    /// <summary>Whether the text is a scale label led by a word — "SCALE 1:10".</summary>
    public static bool IsALabel(string? text) => Read(text, false, true) is not null;

    /// <summary>
    /// The wording a label reads back to — refused where the text states no scale, or states one the
    /// view is not drawn at.
    /// </summary>
    public static ViewScaleWording? OfALabel(string? text, double drawnAt, bool above)
    {
        // A wording is returned only when the stated scale is the one the view is drawn at. A
        // well-formed label stating another scale still gives null.
        var read = Read(text, above, true);
        return read is null || !Execution.SheetGeometry.SameScale(read.Stated, drawnAt) ? null : read.Wording;
    }

    // The wording and stated scale of a label: an optional word, then "n:d", "n/d" or an enlargement's "nX".
    public static WrittenViewScale? Read(string? text, bool above, bool wordRequired)
    {
        // Null, or whatever Supplied.Text refuses, gives null before any matching happens.
        var trimmed = Supplied.Text(text)?.Trim();
        var match = trimmed is null ? null : ALabel.Match(trimmed);
        if (match is not { Success: true }) return null;
        // The word group keeps a trailing colon, so "SCALE: 1:2" reads back with the word
        // "SCALE:". That colon is written again when this wording writes a label.
        var word = match.Groups["word"].Success ? match.Groups["word"].Value : null;
        if (wordRequired && word is null) return null;
        // The whole ratio text is parsed again, so a zero or unreadable number is refused here
        // even though the pattern matched, as in "SCALE 1:0".
        if (WrittenScales.Of(match.Groups["ratio"].Value) is not { } stated) return null;
        // An enlargement is always recorded as tight, because the pattern allows no space between
        // the number and the X.
        if (match.Groups["times"].Success) return new(new(word, TimesRatio, Tight: true, above), stated);
        var slash = match.Groups["delimiter"].Value == "/";
        var brackets = match.Groups["open"].Success;
        // The delimiter picks slash or colon, and the opening bracket picks the bracketed form of
        // either.
        var ratio = slash ? brackets ? SlashRatioInBrackets : SlashRatio : brackets ? ColonRatioInBrackets : ColonRatio;
        // The ratio counts as tight only when there is no whitespace on either side of the
        // delimiter. Space on just one side makes it spaced.
        var tight = match.Groups["before"].Length == 0 && match.Groups["after"].Length == 0;
        return new(new(word, ratio, tight, above), stated);
    }
}

/// <summary>A label's wording together with the scale it states.</summary>
public sealed record WrittenViewScale(ViewScaleWording Wording, double Stated);

/// <summary>
/// The scale a written scale statement states.
/// </summary>
/// <remarks>
/// A number, then its delimiter, then another number; an unreadable or non-positive value is refused.
/// </remarks>
public static class WrittenScales
{
    /// <summary>
    /// Unlike a label, these ratios also accept "=" as the delimiter. Either "." or "," may mark
    /// the decimal.
    /// </summary>
    private const string Number = @"\d+(?:[.,]\d+)?", Ratio = @"(?<n>" + Number + @")\s*[:/=]\s*(?<d>" + Number + ")";

    // A value that is a scale as a whole: "n:d", "(n:d)", an enlargement's "nX", or a plain number.
    private static readonly System.Text.RegularExpressions.Regex AWholeScale = new(
        @"^(?:\(\s*(?<n>" + Number + @")\s*[:/=]\s*(?<d>" + Number + @")\s*\)|(?<n>" + Number + @")\s*[:/=]\s*(?<d>" + Number + @")|(?<times>" + Number + @")\s*X|(?<plain>" + Number + @"))$",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex AnyRatio = new(
        Ratio, System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The scale a whole value states — "1:2", "(1:2)", "2/1", "2X" or a plain number; null where the
    /// value is not a scale.
    /// </summary>
    public static double? Of(string? written)
    {
        // Only a value that is a scale from start to end (after trimming) is read. Any other text
        // around it gives null.
        var trimmed = Supplied.Text(written)?.Trim();
        var match = trimmed is null ? null : AWholeScale.Match(trimmed);
        return match is { Success: true } ? ValueOf(match) : null;
    }

    // The first ratio anywhere in the text that reads as a positive scale.
    public static double? StatedIn(string? text)
    {
        // Text that Supplied.Text does not accept is treated as stating no scale.
        if (Supplied.Text(text) is not { } words) return null;
        // Ratios that are not positive are skipped, not refused outright. "0:1 then 1:2" gives
        // 0.5.
        for (var match = AnyRatio.Match(words); match.Success; match = match.NextMatch())
            if (ValueOf(match) is { } stated) return stated;
        return null;
    }

    // A match's numbers as the scale they state; null where a number is not positive.
    private static double? ValueOf(System.Text.RegularExpressions.Match match)
    {
        // An enlargement and a plain number state the scale directly: "2X" gives 2.
        if (match.Groups["times"].Success) return Positive(match.Groups["times"].Value);
        if (match.Groups["plain"].Success) return Positive(match.Groups["plain"].Value);
        // The scale is the numerator over the denominator: "1:2" gives 0.5 and "2/1" gives 2. A
        // zero on either side gives null, so there is never a division by zero.
        if (Positive(match.Groups["n"].Value) is not { } n || Positive(match.Groups["d"].Value) is not { } d) return null;
        return n / d;
    }

    /// <summary>
    /// The comma is swapped for a point before parsing, so "1,5" reads as 1.5 in every culture.
    /// Zero and negative values give null.
    /// </summary>
    private static double? Positive(string digits) =>
        double.TryParse(digits.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : null;
}
