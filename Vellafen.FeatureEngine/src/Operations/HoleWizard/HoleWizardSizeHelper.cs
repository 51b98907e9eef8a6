using System.Globalization;
using System.Text.RegularExpressions;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// The size grammar of a hole: a plain diameter ("10", "10mm", "0.25in", "6.35 mm") or a metric
/// thread designation ("M10", "M10x1.5"), read as its nominal diameter. A bare number below 0.5
/// could be mm, inch or metre, so it is not read at all.
/// </summary>
internal static class HoleWizardSizeHelper
{
    private const double AmbiguousBelow = 0.5;

    private static readonly Regex PlainDiameter = new(
        @"^\s*(?:Ø|⌀|dia\.?\s*)?(?<n>\d+(?:[.,]\d+)?|\.\d+)\s*(?<u>mm|cm|m|in|inch|inches|""|)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex MetricThread = new(
        @"^\s*M(?<n>\d+(?:\.\d+)?)(?:\s*[x×]\s*\d+(?:\.\d+)?)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True when the size is a plain diameter with or without a unit, not a thread or catalogue size.</summary>
    public static bool IsPlainDiameterDesignation(string? size) => size is not null && PlainDiameter.IsMatch(size);

    public static bool TryGetNominalDiameterMetres(string? size, out double metres)
    {
        metres = 0;
        if (string.IsNullOrWhiteSpace(size)) return false;

        var thread = MetricThread.Match(size);
        if (thread.Success)
        {
            metres = double.Parse(thread.Groups["n"].Value, CultureInfo.InvariantCulture) / 1000.0;
            return true;
        }

        var plain = PlainDiameter.Match(size);
        if (!plain.Success) return false;
        double value = double.Parse(plain.Groups["n"].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        switch (plain.Groups["u"].Value.ToLowerInvariant())
        {
            case "":
                if (value < AmbiguousBelow) return false;
                metres = value / 1000.0;
                return true;
            case "mm": metres = value / 1000.0; return true;
            case "cm": metres = value / 100.0; return true;
            case "m": metres = value; return true;
            default: metres = value * 0.0254; return true;
        }
    }
}
