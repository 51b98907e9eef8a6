using System.Globalization;
using System.Text.RegularExpressions;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Unified Thread Standard (UTS) designation: diameter in inches, pitch in threads per inch.
/// Pure value — no SolidWorks reads.
/// </summary>
/// <param name="MajorInches">Major diameter in inch. For numbered gauges this is the UTS fixed major (e.g. #10 → 0.190 in, #6-32 → 0.138 in).</param>
/// <param name="ThreadsPerInch">Pitch as threads per inch, the UTS unit: a 1/4-20 thread has ThreadsPerInch = 20.</param>
public readonly record struct InchThreadSize(double MajorInches, double ThreadsPerInch)
{
    /// <summary>Pitch in inch: 1 / ThreadsPerInch.</summary>
    public double PitchInches => ThreadsPerInch > 0 ? 1.0 / ThreadsPerInch : 0.0;

    /// <summary>
    /// Tap drill inch for this thread: major diameter minus pitch.
    /// </summary>
    public double TapDrillInches => MajorInches - PitchInches;
}

/// <summary>
/// Reads a trailing inch-thread designation off a hole size value.
/// </summary>
/// <remarks>
/// <para>
/// Accepted value shapes (trailing <c>UNC</c>/<c>UNF</c>/<c>UNEF</c>/<c>UN</c>
/// series suffix optional, case-insensitive):
/// </para>
/// <list type="bullet">
///   <item><description>Fraction or mixed fraction + dash + TPI: <c>1/4 - 20</c>, <c>1/8-20</c>, <c>1 1/4 - 12</c>.</description></item>
///   <item><description>Numbered gauge + dash + TPI: <c>#10 - 24</c>, <c>#4-40</c>.</description></item>
/// </list>
/// <para>
/// Rejects metric trailers (<c>M8 X 1.25</c>), threads without TPI (<c>M10</c>),
/// and bare non-inch sizes (<c>18.9558</c>). Decimal diameters
/// (<c>1.5000-6.0000</c>) do not parse.
/// </para>
/// </remarks>
public static class InchThread
{
    /// <summary>
    /// Numbered gauge major diameter: #10 → 0.060 + 10 × 0.013 = 0.190 in.
    /// </summary>
    private const double NumberedGaugeBaseInches = 0.060;    // #0 = .060 in
    private const double NumberedGaugeStepInches = 0.013;    // .013 in per gauge step (.060 + n*.013)

    /// <summary>
    /// This is stripped before Designation matches, so "1/4-20 UNC" splits as "1/4" and "20".
    /// Longer suffixes come first in the list so "UNC" is not read as "UN" followed by a stray "C".
    /// </summary>
    private static readonly Regex SeriesSuffix = new(
        @"\s*(?:UNJC|UNJF|UNEF|UNC|UNF|UNS|UN)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Diameter + dash + threads-per-inch, anchored so "18.9558"
    /// (no dash) or "M8 X 1.25" can never match.
    /// </summary>
    private static readonly Regex Designation = new(
        @"^\s*(?<diameter>.+?)\s*-\s*(?<tpi>\d+(?:\.\d+)?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only "#" followed by digits is accepted. The gauge number has no upper bound here.
    /// </summary>
    private static readonly Regex NumberedGauge = new(
        @"^#\s*(?<gauge>\d+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Optional whole part (the separator between it and the numerator is
    /// either a space or a dash — "1-1/4" reads the same as "1 1/4"),
    /// then numerator / denominator.
    /// </summary>
    private static readonly Regex Fraction = new(
        @"^(?:(?<whole>\d+)\s*[-\s]\s*)?(?<numerator>\d+)\s*/\s*(?<denominator>\d+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True when <paramref name="size"/> carries an inch-thread designation.</summary>
    public static bool DesignatesAnInchThread(string size) =>
        TryParse(size, out _) || AmbiguousWholeInchDiameter(size) is not null;

    /// <summary>
    /// The diameter of a dash-joined value whose diameter is a plain whole
    /// number, such as <c>"2 - 8"</c>, which <see cref="TryParse"/> does not read;
    /// <c>null</c> for anything else.
    /// </summary>
    public static string? AmbiguousWholeInchDiameter(string size)
    {
        // "2 - 8" splits but fails the fraction and gauge rules, so TryParse rejects it; this
        // method lets callers see it as an inch size anyway.
        if (!TrySplit(size, out var diameterText, out _)) return null;
        // NumberStyles.None rejects signs, spaces and decimals, so "2.5" or "+2" return null.
        if (!int.TryParse(diameterText, NumberStyles.None,
                CultureInfo.InvariantCulture, out _)) return null;
        return diameterText;
    }

    /// <summary>
    /// Diameter and threads-per-inch with <b>neither limb parsed</b> — purely
    /// structural, no profile knowledge applied.
    /// </summary>
    public static bool TrySplitDesignation(string size, out string diameter, out string threadsPerInch)
    {
        threadsPerInch = "";
        if (!TrySplit(size, out diameter, out var tpi)) return false;
        // The threads per inch value is shown with up to three decimals: 20 gives "20", and 11.5
        // gives "11.5".
        threadsPerInch = tpi.ToString("0.###", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// The mixed-fraction <paramref name="diameter"/> written with
    /// <paramref name="separator"/> between its whole part and its fraction,
    /// or <c>null</c> when it has no whole part.
    /// </summary>
    public static string? MixedFractionRewrittenWith(string diameter, char separator)
    {
        // The whole part must be there, so "1/4" returns null while both "1-1/4" and "1 1/4" can
        // be rewritten.
        var fraction = Fraction.Match(diameter);
        if (!fraction.Success || !fraction.Groups["whole"].Success) return null;

        return $"{fraction.Groups["whole"].Value}{separator}{fraction.Groups["numerator"].Value}" +
               $"/{fraction.Groups["denominator"].Value}";
    }

    /// <summary>
    /// Reads a trailing inch-thread designation off a size value.
    /// </summary>
    /// <returns>False for non-inch sizes, metric threads, or threads without TPI.</returns>
    public static bool TryParse(string size, out InchThreadSize thread)
    {
        thread = default;
        if (!TrySplit(size, out var diameterText, out var threadsPerInch)) return false;
        if (!TryReadDiameterInches(diameterText, out var majorInches)) return false;

        thread = new InchThreadSize(majorInches, threadsPerInch);
        return true;
    }

    /// <summary>
    /// Tap drill inch for an inch-thread designation, in metres — the unit a
    /// SolidWorks parameter reads in.
    /// <para>
    /// Pure value math: no SolidWorks reads. Returns false for anything
    /// <see cref="TryParse"/> does not recognise, or when the tap drill is not positive.
    /// </para>
    /// </summary>
    public static bool TryGetTapDrillMetres(string size, out double tapDrillMetres)
    {
        tapDrillMetres = 0;
        if (!TryParse(size, out var thread)) return false;

        // For 1/4-20: 0.25 − 0.05 = 0.20 in. For #10-24: 0.190 − 0.0417 ≈ 0.148 in.
        var tapDrillInches = thread.TapDrillInches;
        // A pitch as large as or larger than the major diameter, such as "1/8-8", gives a drill of
        // zero or less and is rejected.
        if (tapDrillInches <= 0) return false;

        // 0.20 in × 25.4 = 5.08 mm, which becomes 0.00508 m.
        tapDrillMetres = UnitConvert.MmToMeters(tapDrillInches * UnitConvert.MmPerInch);
        return true;
    }

    private static bool TrySplit(string size, out string diameter, out double threadsPerInch)
    {
        diameter = "";
        threadsPerInch = 0;
        if (string.IsNullOrWhiteSpace(size)) return false;

        // Only a suffix at the very end is removed; a series name in the middle stays and then
        // makes the diameter fail to parse.
        var profileless = SeriesSuffix.Replace(size, "");
        // The lazy diameter group splits at the last dash before a number at the end, so in
        // "1-1/4-12" the diameter is "1-1/4".
        var match = Designation.Match(profileless);
        if (!match.Success) return false;

        // Threads per inch must be positive, so PitchInches never divides by zero for a parsed
        // thread.
        if (!double.TryParse(match.Groups["tpi"].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out threadsPerInch) || threadsPerInch <= 0)
            return false;

        diameter = match.Groups["diameter"].Value.Trim();
        return diameter.Length > 0;
    }

    private static bool TryReadDiameterInches(string diameter, out double majorInches)
    {
        majorInches = 0;

        var gauge = NumberedGauge.Match(diameter);
        if (gauge.Success)
        {
            majorInches = NumberedGaugeBaseInches +
                          (NumberedGaugeStepInches * int.Parse(gauge.Groups["gauge"].Value,
                              CultureInfo.InvariantCulture));
            return true;
        }

        var fraction = Fraction.Match(diameter);
        if (!fraction.Success) return false;

        var denominator = double.Parse(fraction.Groups["denominator"].Value, CultureInfo.InvariantCulture);
        // A denominator of zero, as in "1/0", is rejected here instead of producing infinity.
        if (denominator <= 0) return false;

        var whole = fraction.Groups["whole"].Success
            ? double.Parse(fraction.Groups["whole"].Value, CultureInfo.InvariantCulture)
            : 0.0;
        var numerator = double.Parse(fraction.Groups["numerator"].Value, CultureInfo.InvariantCulture);

        majorInches = whole + numerator / denominator;
        // "0/4" parses but gives zero, so it is rejected.
        return majorInches > 0;
    }
}
