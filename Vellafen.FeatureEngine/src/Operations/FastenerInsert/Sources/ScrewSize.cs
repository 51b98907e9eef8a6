using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;

/// <summary>Nominal screw sizes and hole-diameter matching for fastener insertion.</summary>
/// <param name="NominalMm">Nominal thread diameter.</param>
/// <param name="ClearanceNormalMm">ISO 273 "normal" clearance-hole diameter for this nominal size.</param>
/// <param name="HeadDiameterMm">Head diameter, used when the generator builds a screw.</param>
/// <param name="HeadHeightMm">Head height, used when the generator builds a screw.</param>
public sealed record ScrewSize(
    double NominalMm,
    double ClearanceNormalMm,
    double HeadDiameterMm,
    double HeadHeightMm)
{
    /// <summary>
    /// Whole nominals print without a decimal and others with one digit: 5.0 gives "M5", 2.5 gives
    /// "M2.5". The label also forms the file name.
    /// </summary>
    public string Label => $"M{(NominalMm == Math.Floor(NominalMm) ? ((int)NominalMm).ToString(CultureInfo.InvariantCulture) : NominalMm.ToString("0.#", CultureInfo.InvariantCulture))}";
}

public static class StandardScrewSizes
{
    /// <summary>Allowance of a nominal above the hole diameter still judged "fits".</summary>
    public const double FitToleranceMm = 0.35;

    private const double Epsilon = 1e-9;

    public static ScrewSize NearestByHoleDiameter(double holeDiameterMm)
    {
        if (holeDiameterMm <= 0 || double.IsNaN(holeDiameterMm))
            return Catalog[0];

        // A nominal up to 0.35 mm above the hole still counts; a 5.3 mm hole admits M5 but not M6.
        var candidates = Catalog.Where(s => s.NominalMm <= holeDiameterMm + FitToleranceMm).ToList();
        // A hole narrower than M2 less the tolerance falls back to the smallest size instead of
        // failing.
        if (candidates.Count == 0)
            return Catalog[0];

        var best = candidates[0];
        // Matched on clearance diameter, not nominal: a 5.5 mm hole matches M5, whose clearance is
        // 5.5.
        double bestDelta = Math.Abs(candidates[0].ClearanceNormalMm - holeDiameterMm);
        foreach (var c in candidates.Skip(1))
        {
            double delta = Math.Abs(c.ClearanceNormalMm - holeDiameterMm);
            // On an equal delta within Epsilon, the larger nominal wins.
            if (delta < bestDelta - Epsilon ||
                (Math.Abs(delta - bestDelta) <= Epsilon && c.NominalMm > best.NominalMm))
            {
                best = c;
                bestDelta = delta;
            }
        }

        return best;
    }

    public static double? NearestAvailableNominal(double holeDiameterMm, IReadOnlyList<double>? availableNominalsMm)
    {
        if (availableNominalsMm == null || availableNominalsMm.Count == 0)
            return null;

        // The target is the catalog's pick, and the nearest available nominal to it wins, ties
        // going to the larger one.
        double target = NearestByHoleDiameter(holeDiameterMm).NominalMm;
        var candidates = availableNominalsMm
            .Where(n => n > 0 && n <= holeDiameterMm + FitToleranceMm)
            .ToList();
        if (candidates.Count == 0)
            return null;

        double best = candidates[0];
        double bestDelta = Math.Abs(candidates[0] - target);
        foreach (double n in candidates.Skip(1))
        {
            double delta = Math.Abs(n - target);
            if (delta < bestDelta - Epsilon || (Math.Abs(delta - bestDelta) <= Epsilon && n > best))
            {
                best = n;
                bestDelta = delta;
            }
        }

        return best;
    }

    /// <summary>
    /// Read the nominal from an <c>M&lt;number&gt;</c> token in a file name, or <see langword="null"/> when there is none.
    /// </summary>
    /// <remarks>
    /// Digits, the decimal separator, and the leading <c>M</c> are structural here, not localisation.
    /// Localization-false-positive-ok
    /// </remarks>
    public static double? TryParseNominalFromFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return null;

        var name = fileName.ToLowerInvariant();
        // The loop stops one short of the end, since an "m" needs at least one character after it.
        for (int i = 0; i < name.Length - 1; i++)
        {
            if (name[i] != 'm')
                continue;

            // The "m" must start a token, so "M5" in "bolt_M5" matches but the "m" in "item5" does
            // not.
            if (i > 0 && char.IsLetterOrDigit(name[i - 1]))
                continue;

            int j = i + 1;
            int start = j;
            while (j < name.Length && (char.IsDigit(name[j]) || name[j] == '.'))
                j++;

            if (j == start)
                continue;

            // A trailing dot is trimmed, so "m5." parses as 5; values outside 0 to 100 are ignored
            // and the scan moves on.
            if (double.TryParse(
                    name.Substring(start, j - start).TrimEnd('.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double nominal) && nominal > 0 && nominal <= 100)
            {
                return nominal;
            }
        }

        return null;
    }

    /// <summary>
    /// The shank length the generator builds when nothing asks for one.
    /// </summary>
    /// <remarks>
    /// The hole depth plus one and a half nominal diameters, or three diameters when the depth is unknown, clamped to
    /// [2d, 12d] so a pathological depth cannot tie up the host.
    /// </remarks>
    public static double RecommendShankLengthMm(double holeDepthMm, double nominalMm)
    {
        // For an M5 in a 10 mm hole: 10 + 7.5 = 17.5, within [10, 60]. With depth unknown or zero:
        // 15.
        double ideal = holeDepthMm > 0
            ? holeDepthMm + 1.5 * nominalMm
            : 3.0 * nominalMm;

        double min = 2.0 * nominalMm;
        double max = 12.0 * nominalMm;
        return Math.Clamp(ideal, min, max);
    }

    /// <summary>
    /// Ordered by ascending nominal; NearestByHoleDiameter falls back to entry 0 as the smallest
    /// size.
    /// </summary>
    public static readonly IReadOnlyList<ScrewSize> Catalog =
    [
        new(2.0, 2.4, 3.8, 2.0),
        new(2.5, 2.9, 4.5, 2.5),
        new(3.0, 3.4, 5.5, 3.0),
        new(4.0, 4.5, 7.0, 4.0),
        new(5.0, 5.5, 8.5, 5.0),
        new(6.0, 6.6, 10.0, 6.0),
        new(8.0, 9.0, 13.0, 8.0),
        new(10.0, 11.0, 16.0, 10.0),
        new(12.0, 13.5, 18.0, 12.0),
        new(16.0, 17.5, 24.0, 16.0),
        new(20.0, 22.0, 30.0, 20.0),
    ];
}
