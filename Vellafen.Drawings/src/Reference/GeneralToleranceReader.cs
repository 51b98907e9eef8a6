using System.Globalization;

namespace Vellafen.Drawings.Reference;

using System.Text.RegularExpressions;

/// <summary>
/// Reads, out of the notes on a drawing, the general tolerance its drafting block
/// states, and the drafting standard the drawing cites.
/// </summary>
public static class GeneralToleranceReader
{
    /// <summary>The marker a drafting block's notes read under.</summary>
    private const string ToleranceBlockMarker = "TOLERANCE";

    /// <summary>The gdt table's own line opens, "INTERPRET GEOMETRIC TOLERANCING PER ...".</summary>
    private const string GdtMarker = "INTERPRET GEOMETRIC";

    /// <summary>How the note text writes a degree sign as a code.</summary>
    private const string DegreeCode = "<MOD-DEG>";

    private const string Degree = "°";

    /// <summary>
    /// Both the plus-minus sign's code (<c>&lt;MOD-PM&gt;</c>) and the Unicode sign a
    /// drafter would actually type.
    /// </summary>
    internal const string PlusMinus = @"(?:<MOD-PM>|[±])";

    /// <summary>
    /// A limit value: decimal or fractional, with an optional angular unit glued on.
    /// </summary>
    internal const string LimitValue = @"\d+/\d+|\d*[.,]?\d+(?:\s*(?:°|deg|'))?";

    /// <summary>The fewest unlabelled limits that make a block rather than a coincidence.</summary>
    public const int MinimumLimitsInAnUnlabelledBlock = 2;

    /// <summary>The tolerance equality one shared limit is taken to be.</summary>
    public const double LimitEqualityTolerance = 1e-6;

    // A labelled limit: a decimal-place label (X, XX, .XXX) or a short word run,
    // followed by a plus-minus sign and its limit.
    private static readonly Regex LimitPair = new(
        @"(?<label>\.?X{1,4}|[A-Za-z][A-Za-z ():./]{2,30}?)[ \t]*" + PlusMinus + @"[ \t]*(?<limit>" + LimitValue + ")",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // An unlabelled limit as its own line, optionally followed by a qualifier.
    private static readonly Regex HeadedLimit = new(
        @"^[ \t]*" + PlusMinus + @"[ \t]*(?<limit>" + LimitValue + @")[ \t]*(?<qualifier>\p{L}[\p{L} .]*)?[ \t]*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex PlusMinusToken = new(PlusMinus, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The unit words a limit's qualifier may hold without saying anything about what
    /// the limit is for.
    /// </summary>
    private static readonly Regex UnitWord = new(
        @"^(?:mm|in|inch|inches|deg)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The standard a gdt table names — "ASME Y14.5-2018", "ASME Y14.5M", "ISO 2768".
    /// </summary>
    private static readonly Regex GdtStandard = new(
        @"(ASME\s+Y14\.5(?:M)?(?:\s*[-–]\s*\d{4})?|ISO\s+(?:1101|2768|8015)(?:\s*[-–:]\s*\d{4})?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly string[] LineBreaks = ["\r\n", "\n", "\r"];

    /// <summary>A leading "TOLERANCE"/"TOLERANCES" header, stripped from labels.</summary>
    private static readonly Regex BlockHeading = new(
        @"^\s*TOLERANCES?\s*:?\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The decimal-place dimension labels — X, XX, XXX, and the leading-dot forms.</summary>
    private static readonly Regex DecimalPlaceLabel = new(@"^\.?X{1,4}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The limits read from a drawing's notes, keyed by the dimension label each one
    /// sizes. Null when the notes state no tolerance this reader recognises.
    /// </summary>
    public static Dictionary<string, string> Limits(IEnumerable<string> noteTexts)
        => LimitsOn((noteTexts ?? []).Select(text => new ToleranceCell(text ?? "", null, null, false)));

    /// <summary>
    /// The limits read from located tolerance cells: the pairs in cells that mention a
    /// tolerance, else any cell holding at least two distinct labelled limits, then the
    /// pairs in the format's cells and the grid those cells form. Null when none are found.
    /// </summary>
    public static Dictionary<string, string> LimitsOn(IEnumerable<ToleranceCell> cells)
    {
        // First writer wins per label, compared case-insensitively, so the order of the passes
        // below sets precedence.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var all = (cells ?? Enumerable.Empty<ToleranceCell>()).ToList();

        foreach (var cell in all.Where(cell => Mentions(cell.Text, ToleranceBlockMarker)))
        {
            foreach (var (label, limit) in PairsIn(cell.Text))
            {
                found.TryAdd(label, limit);
            }
        }

        // Without a TOLERANCE cell, a cell counts only if it holds at least two distinct labels,
        // so one stray "±" note does not pass for a block.
        if (found.Count == 0)
        {
            foreach (var group in all
                         .Select(cell => Distinct(PairsIn(cell.Text)))
                         .Where(pairs => pairs.Count >= MinimumLimitsInAnUnlabelledBlock))
            {
                AddAll(found, group);
            }
        }

        // Format cells are always read, but can only add labels not already found.
        foreach (var cell in all.Where(cell => cell.InTheFormat))
        {
            AddAll(found, PairsIn(cell.Text));
        }

        AddAll(found, ToleranceGrid.Limits(all.Where(cell => cell.InTheFormat).ToList()));

        return found.Count > 0 ? found : null;
    }

    /// <summary>Whether a text holds any plus-minus sign.</summary>
    internal static bool HoldsAPlusMinus(string text)
        => PlusMinusesIn(text) > 0;

    internal static int PlusMinusesIn(string text) => PlusMinusToken.Matches(text ?? "").Count;

    /// <summary>Folds the degree code onto the real sign.</summary>
    internal static string Normalized(string text)
        => (text ?? "").Replace(DegreeCode, Degree, StringComparison.OrdinalIgnoreCase);

    internal static IEnumerable<string> Lines(string text)
        => Normalized(text).Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.Trim().Length > 0);

    internal static string Qualified(string label, string qualifier)
        => Tidy(string.Join(" ", new[] { label }.Concat(QualifierWords(qualifier))));

    /// <summary>
    /// The words of a qualifier that say something — not the bare units a limit is
    /// written in.
    /// </summary>
    private static IEnumerable<string> QualifierWords(string qualifier)
        => (qualifier ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !UnitWord.IsMatch(word.Trim('.')));

    /// <summary>
    /// The labelled limits on a note's lines. A line holding only a limit is paired with
    /// the last preceding line that held no plus-minus at all, qualified by the words
    /// after the limit.
    /// </summary>
    private static List<(string Label, string Limit)> PairsIn(string text)
    {
        var pairs = new List<(string Label, string Limit)>();
        string pending = null;

        foreach (var line in Lines(text))
        {
            // A limit-only line with no pending label is dropped, not paired.
            var headed = HeadedLimit.Match(line);
            if (headed.Success)
            {
                if (pending != null)
                {
                    pairs.Add((Qualified(pending, headed.Groups["qualifier"].Value), headed.Groups["limit"].Value.Trim()));
                }

                continue;
            }

            var matches = LimitPair.Matches(line);
            foreach (Match match in matches)
            {
                pairs.Add((Tidy(match.Groups["label"].Value), match.Groups["limit"].Value.Trim()));
            }

            // A line without any plus-minus becomes the label for a limit on a later line.
            if (matches.Count == 0 && !HoldsAPlusMinus(line))
            {
                pending = line;
            }
        }

        // Tidy can empty a label that was only a TOLERANCE heading; such pairs are dropped.
        return pairs.Where(pair => pair.Label.Length > 0 && pair.Limit.Length > 0).ToList();
    }

    private static List<(string Label, string Limit)> Distinct(List<(string Label, string Limit)> pairs)
        => pairs.DistinctBy(pair => pair.Label, StringComparer.OrdinalIgnoreCase).ToList();

    private static void AddAll(Dictionary<string, string> found, IEnumerable<(string Label, string Limit)> pairs)
    {
        foreach (var (label, limit) in pairs)
        {
            found.TryAdd(label, limit);
        }
    }

    private static bool Mentions(string text, string marker)
        => !string.IsNullOrWhiteSpace(text) && text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// The drafting standard a drawing says its limits are valid under — "ASME Y14.5..."
    /// or "ISO ..." — preferring the one a gdt table cites. Null when no note names one.
    /// </summary>
    public static string DraftingStandard(IEnumerable<string> noteTexts)
    {
        // A gdt table's citation wins over one found anywhere else in the notes.
        foreach (var note in Blocks(noteTexts, GdtMarker))
        {
            var match = GdtStandard.Match(note);
            if (match.Success)
            {
                return Tidy(match.Value);
            }
        }

        foreach (var note in noteTexts ?? Enumerable.Empty<string>())
        {
            var match = GdtStandard.Match(note ?? "");
            if (match.Success)
            {
                return Tidy(match.Value);
            }
        }

        return null;
    }

    private static IEnumerable<string> Blocks(IEnumerable<string> noteTexts, string marker)
        => (noteTexts ?? Enumerable.Empty<string>()).OfType<string>()
            .Where(text => Mentions(text, marker));

    /// <summary>
    /// Strips a leading TOLERANCE(S) heading, collapses whitespace and trims edge punctuation;
    /// "TOLERANCES: X.XX " becomes "X.XX".
    /// </summary>
    internal static string Tidy(string raw)
        => Regex.Replace(BlockHeading.Replace(raw.Trim(), ""), @"\s+", " ").Trim(' ', ':', '-', ',');

    /// <summary>
    /// The numeric magnitude a limit string carries — <c>.005</c>, <c>1/64</c>,
    /// <c>0°</c> — or null for a limit that has no magnitude to compare.
    /// </summary>
    public static double? Magnitude(string limit)
    {
        // Strips a trailing degree sign or "deg" before parsing, so "0°" yields 0 and "1/64"
        // yields 0.015625.
        var text = (limit ?? "").Trim().TrimEnd('°');
        if (text.EndsWith("deg", StringComparison.OrdinalIgnoreCase))
        {
            text = text[..^3].Trim();
        }

        if (text.Length == 0)
        {
            return null;
        }

        var slash = text.IndexOf('/');
        // A slash at index 0 is not taken as a fraction; a zero denominator yields null.
        if (slash > 0)
        {
            return double.TryParse(text[..slash], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
                   && double.TryParse(text[(slash + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var den)
                   && den != 0d
                ? num / den
                : null;
        }

        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Whether two limit strings state the same tolerance — numerically equal where
    /// both carry a magnitude, verbatim (case-folded) where one does not.
    /// </summary>
    public static bool SameLimit(string learned, string delivered)
    {
        var learnedValue = Magnitude(learned);
        var deliveredValue = Magnitude(delivered);

        // When either side has no magnitude, the trimmed strings are compared ignoring case, so
        // ".005" and "0.005" match but "0,5" and "0.5" do not.
        return learnedValue.HasValue && deliveredValue.HasValue
            ? Math.Abs(learnedValue.Value - deliveredValue.Value) <= LimitEqualityTolerance
            : string.Equals((learned ?? "").Trim(), (delivered ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsDecimalPlaceLabel(string label)
        => label is { Length: > 0 } && DecimalPlaceLabel.IsMatch(label);
}
