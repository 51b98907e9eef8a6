using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The metric ISO 261 thread designations a machined part is made to: nominal
/// diameter plus pitch.
///
/// The basic minor diameter is derived from the profile, D_1 = D − 1.25 H with the
/// fundamental triangle height H = (√3 / 2) P, rounded to the micrometre. The tap drill
/// is the ISO 2306 coarse tapping size from `Iso2306CoarseTapDrillMm`, falling back to
/// "nominal − pitch" for a fine pitch.
///
/// A designation: "M12" is the ISO 261 coarse size (12 mm, pitch 1.75 mm); "M12x1.5"
/// the fine form, which names its pitch. An unrecognised coarse size or a non-positive
/// pitch reports nothing rather than guessing.
/// </summary>
public static class MetricThread
{
    /// <summary>A designation: a nominal diameter in millimetres, optionally "x pitch".</summary>
    private static readonly Regex Designation = new(
        @"^\s*M\s*(\d+(?:\.\d+)?)\s*(?:[x×]\s*(\d+(?:\.\d+)?))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// ISO 261 coarse pitches: nominal diameter in millimetres to pitch in millimetres,
    /// M1.6 to M39. A larger size reports nothing rather than guessing.
    /// </summary>
    private static readonly IReadOnlyDictionary<double, double> CoarsePitchMm
        = new Dictionary<double, double>
        {
            [1.6] = 0.35,  [2] = 0.40,  [2.5] = 0.45, [3] = 0.50, [4] = 0.70,
            [5] = 0.80,    [6] = 1.00,  [8] = 1.25,   [10] = 1.50,
            [12] = 1.75,   [14] = 2.00, [16] = 2.00,  [18] = 2.50,
            [20] = 2.50,   [22] = 2.50, [24] = 3.00,  [27] = 3.00,
            [30] = 3.50,   [33] = 3.50, [36] = 4.00,  [39] = 4.00,
        };

    /// <summary>The fundamental triangle height per unit of pitch: H = (√3 / 2) P.</summary>
    private static readonly double FundamentalTriangleHeightPerPitch = Math.Sqrt(3d) / 2d;

    /// <summary>
    /// The basic minor diameter lies 1.25 triangle heights inside the nominal diameter:
    /// D_1 = D − 1.25 H.
    /// </summary>
    private const double MinorDiameterTruncationsPerPitch = 1.25;

    /// <summary>Tap drill and minor diameter round to the micrometre.</summary>
    private const int MillimetreDecimals = 3;

    /// <summary>
    /// ISO 2306 coarse tapping drill sizes in millimetres per nominal diameter.
    /// </summary>
    private static readonly IReadOnlyDictionary<double, double> Iso2306CoarseTapDrillMm =
        new Dictionary<double, double>
        {
            [1.6] = 1.25, [2] = 1.6,  [2.5] = 2.05, [3] = 2.5,  [4] = 3.3,
            [5] = 4.2,    [6] = 5.0,  [8] = 6.8,    [10] = 8.5,
            [12] = 10.2,  [14] = 12.0, [16] = 14.0, [18] = 15.5,
            [20] = 17.5,  [22] = 19.5, [24] = 21.0, [27] = 24.0,
            [30] = 26.5,  [33] = 29.5, [36] = 32.0, [39] = 35.0,
        };

    /// <summary>
    /// The ISO 261 coarse preferred sizes: nominal diameter in millimetres to pitch.
    /// </summary>
    public static IReadOnlyDictionary<double, double> CoarsePitchByNominalMm
        => CoarsePitchMm;

    /// <summary>The nominal diameter a designation names, in millimetres.</summary>
    public static bool TryReadNominalMm(string size, out double nominalMm)
    {
        // The out value is zero whenever the method returns false, including on a null size.
        nominalMm = 0;
        if (size is null)
        {
            return false;
        }

        // Group 1 is the nominal; a trailing "x pitch" is matched but ignored here, so "M12x1.5"
        // still reads 12.
        var m = Designation.Match(size);
        return m.Success
               && double.TryParse(
                      m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out nominalMm)
               && nominalMm > 0;
    }

    /// <summary>Whether <paramref name="size"/> is a metric M-designation.</summary>
    public static bool NamesAMetricFastener(string? size)
        => size is not null && Designation.IsMatch(size);

    /// <summary>A nominal diameter in millimetres as a designation spells it.</summary>
    public static string NominalDesignation(double nominalMm)
        => "M" + nominalMm.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The tap drill for a nominal diameter at a pitch: the ISO 2306 coarse tapping size
    /// for a coarse thread the table carries, otherwise nominal − pitch, rounded to the
    /// micrometre.
    /// </summary>
    public static double TapDrillMm(double nominalMm, double pitchMm)
        => IsCoarsePitch(nominalMm, pitchMm) && Iso2306CoarseTapDrillMm.TryGetValue(nominalMm, out var drillMm)
            ? drillMm
            : Math.Round(nominalMm - pitchMm, MillimetreDecimals);

    /// <summary>
    /// The ISO 261 basic minor diameter for a nominal and pitch, D_1 = D − 1.25 H,
    /// rounded to the micrometre.
    /// </summary>
    public static double BasicMinorDiameterMm(double nominalMm, double pitchMm)
        => Math.Round(
            nominalMm - MinorDiameterTruncationsPerPitch * FundamentalTriangleHeightPerPitch * pitchMm,
            MillimetreDecimals);

    /// <summary>A designation, parsed; <c>M8</c> takes the ISO 261 coarse pitch.</summary>
    public static bool TryParse(string size, out MetricThreadSize thread)
    {
        // A default thread is left in place whenever the method returns false.
        thread = default;
        if (size is null)
        {
            return false;
        }

        var m = Designation.Match(size);
        if (!m.Success)
        {
            return false;
        }

        // The regex only admits digits with an optional decimal part, so this parse fails only on
        // overflow; "M0" passes the regex and is rejected by the positive check.
        if (!double.TryParse(
                m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var nominalMm)
            || nominalMm <= 0)
        {
            return false;
        }

        double pitchMm;
        // A named pitch is taken as written, even when it equals the coarse pitch, so "M12x1.75"
        // parses like "M12".
        if (m.Groups[2].Success)
        {
            // The fine form names its pitch; a zero or negative pitch is no thread.
            if (!double.TryParse(
                    m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out pitchMm)
                || pitchMm <= 0)
            {
                return false;
            }
        }
        else if (!CoarsePitchMm.TryGetValue(nominalMm, out pitchMm))
        {
            // No pitch named and no coarse size to assume one for.
            return false;
        }

        thread = new MetricThreadSize(nominalMm, pitchMm);
        return true;
    }

    /// <summary>
    /// The coarse designation ("M12") for a fine one ("M12x1.5"); null for a coarse size,
    /// a nominal without a coarse pitch, or an unrecognised size.
    /// </summary>
    public static string? CoarseEquivalentOf(string size)
    {
        // A nominal outside the coarse table has no coarse equivalent, so any fine size at such a
        // nominal also yields null.
        if (!TryParse(size, out var thread) || !CoarsePitchMm.TryGetValue(thread.NominalMm, out var coarse))
        {
            return null;
        }

        // A fine designation that restates the coarse pitch counts as coarse and yields null
        // rather than echoing itself.
        return IsCoarsePitch(thread.NominalMm, thread.PitchMm)
            ? null
            : MetricThreadSize.Designation(thread.NominalMm, coarse);
    }

    /// <summary>The tap drill in metres for a designation.</summary>
    public static bool TryGetTapDrillMetres(string size, out double tapDrillMetres)
    {
        tapDrillMetres = 0;
        if (!TryParse(size, out var thread))
        {
            return false;
        }

        // Example: "M12" takes the table drill 10.2 mm; "M12x1.5" falls back to 12 − 1.5 = 10.5
        // mm.
        var drillMm = thread.TapDrillMm;
        // A pitch at or above the nominal, such as "M1x2", gives a non-positive drill and is
        // rejected.
        if (drillMm <= 0)
        {
            return false;
        }

        tapDrillMetres = UnitConvert.MmToMeters(drillMm);
        return true;
    }

    /// <summary>
    /// The tolerance absorbs parse rounding, so a pitch read as "1.75" matches the table's 1.75.
    /// </summary>
    private static bool IsCoarsePitch(double nominalMm, double pitchMm)
        => CoarsePitchMm.TryGetValue(nominalMm, out var coarse)
           && Math.Abs(coarse - pitchMm) < 1e-9;
}
