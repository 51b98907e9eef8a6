using System;
using System.Globalization;

namespace Vellafen.AddIn.Utils;

/// <summary>Tunable diagnostics read from env vars. A missing or unusable
/// value keeps the default: a typo must never fail the SolidWorks session.</summary>
internal static class EnvNumbers
{
    /// <summary>
    /// Zero is rejected as well as negatives, so a knob set to "0" keeps its fallback.
    /// </summary>
    public static int PositiveInt(string key, int fallback) =>
        TryPositive(key, out var value) ? value : fallback;

    public static TimeSpan PositiveSeconds(string key, TimeSpan fallback) =>
        TryPositive(key, out var value) ? TimeSpan.FromSeconds(value) : fallback;

    public static TimeSpan PositiveMinutes(string key, TimeSpan fallback) =>
        TryPositive(key, out var value) ? TimeSpan.FromMinutes(value) : fallback;

    // Signed, invariant: "-1" or "5e9" must not "enable" a knob that is
    // only meant to be enabled with a plain positive count.
    private static bool TryPositive(string key, out int value)
    {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign but no exponent or
        // thousands separator, so "5e9" fails parsing and "-1" fails the > 0 test.
        return int.TryParse(
            Environment.GetEnvironmentVariable(key),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out value)
            && value > 0;
    }
}
