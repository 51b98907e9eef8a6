using System.Globalization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.HoleWizard;

namespace Vellafen.FeatureEngine.Operations.HoleWizardEdit;

/// <summary>
/// The verdict for one edit, decided by measurement rather than by a flag.
/// </summary>
public enum HoleEditVerdict
{
    /// <summary>The hole now measures the target.</summary>
    Applied,

    /// <summary>An explicit size change measured unchanged — a silent failure.</summary>
    NothingChanged,

    /// <summary>Measured the same before and after, and already at the target.</summary>
    AlreadyCorrect,

    /// <summary>Measured something neither the before reading nor the target.</summary>
    Drifted,

    /// <summary>No measurement was available either side of the edit.</summary>
    Unmeasurable,
}

/// <summary>
/// Decides whether a requested Hole Wizard edit actually landed, by
/// measurement of the hole rather than by the identity of the callout.
/// </summary>
public static class HoleEditAcceptance
{
    /// <summary>
    /// Mesh chordal deviation plus floating point, on polygonal geometry.
    /// </summary>
    public const double MeasuredToleranceMeters = 5e-6;

    /// <summary>
    /// Trim a callout down to what the user wrote. Only whitespace is
    /// removed: this scrubs human typing, never rewrites units.
    /// </summary>
    public static string NormalizeCallout(string? callout) =>
        new(((callout ?? "").Where(c => !char.IsWhiteSpace(c))).ToArray());

    /// <summary>
    /// True when the resolved callout is the callout the user asked for.
    ///
    /// PIPE LENIENCE — SolidWorks does NOT echo a pipe request verbatim, so a
    /// resolved callout with the same pipe nominal as the request also
    /// satisfies it. The nominal comparison is exact (case-insensitive)
    /// string equality, so a genuinely different size is still refused.
    /// </summary>
    public static bool CalloutSatisfiesRequest(string? requested, string? actual)
    {
        // Whitespace is stripped before comparing, so "M 8" and "M8" match; a callout that is null
        // or only whitespace is never treated as satisfied.
        var want = NormalizeCallout(requested);
        if (want.Length == 0) return false;
        // Case-insensitive, so "m8" satisfies a request for "M8".
        if (string.Equals(want, NormalizeCallout(actual), StringComparison.OrdinalIgnoreCase))
            return true;

        // The nominal is taken from the raw strings rather than the normalized ones, so
        // TripletResolver sees the text exactly as given.
        var nominal = TripletResolver.PipeNominalOf(requested);
        // If the request has no pipe nominal, this returns false; two null nominals never count as
        // a match.
        return nominal != null &&
               string.Equals(nominal, TripletResolver.PipeNominalOf(actual), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For a Simple or Legacy hole the callout IS the diameter, so a bare
    /// number in millimetres is a size change regardless of whether the
    /// family tables know the size. A bare number is never tried on a tapped
    /// hole or a counterbore, where it is not a complete declaration.
    /// </summary>
    public static double? CalloutImpliedDiameterMeters(HoleFamily family, string? callout)
    {
        // Tapped, counterbore and other families return null here, so the caller must measure or
        // resolve the target some other way.
        if (family is not (HoleFamily.Simple or HoleFamily.Legacy)) return null;
        // Parsed with InvariantCulture, so "6.5" means 6.5 mm on every machine locale; "6,5" fails
        // to parse. Zero, negative and non-numeric input yield null.
        if (!double.TryParse((callout ?? "").Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var mm) || mm <= 0)
            return null;
        return UnitConvert.MmToMeters(mm);
    }

    /// <summary>
    /// Decide the verdict from the before/after measurements.
    /// </summary>
    public static HoleEditVerdict Judge(
        double? targetMeters,
        double? beforeMeters,
        double? afterMeters,
        bool calloutSatisfiesRequest,
        double toleranceMeters = MeasuredToleranceMeters)
    {
        // With no after measurement, only the callout can vouch for the edit; without it the
        // result is Unmeasurable, never NothingChanged.
        if (afterMeters is not { } after)
            return calloutSatisfiesRequest ? HoleEditVerdict.Applied : HoleEditVerdict.Unmeasurable;

        // A missing before reading counts as changed. For example, before 6.000 mm and after 6.004
        // mm is within the 5 µm tolerance, so it counts as unchanged.
        var changed = !(beforeMeters is { } before && Math.Abs(after - before) <= toleranceMeters);

        // An explicit target is judged by distance to the target; the callout flag is ignored on
        // this path.
        if (targetMeters is { } target)
        {
            // Written as a negated <= so that a NaN distance also lands in the off-target branch.
            if (!(Math.Abs(after - target) <= toleranceMeters))
                return changed ? HoleEditVerdict.Drifted : HoleEditVerdict.NothingChanged;

            // Already at the target before the edit: AlreadyCorrect, not Applied, so an edit that
            // did nothing is not reported as a change.
            return changed ? HoleEditVerdict.Applied : HoleEditVerdict.AlreadyCorrect;
        }

        // No target and no before reading means a change cannot be inferred from geometry, so the
        // decision falls back to the callout.
        if (beforeMeters is null)
            return calloutSatisfiesRequest ? HoleEditVerdict.Applied : HoleEditVerdict.Unmeasurable;

        // With no target, any measured movement counts as applied; the size or direction of the
        // move is not checked.
        if (changed) return HoleEditVerdict.Applied;

        // A relative edit that measured unchanged is still a request that did
        // not land.
        return calloutSatisfiesRequest ? HoleEditVerdict.AlreadyCorrect : HoleEditVerdict.NothingChanged;
    }

    /// <summary>
    /// Prints at most three decimals with invariant formatting, for example 0.0065 m becomes "6.5
    /// mm"; null produces a phrase instead of a number.
    /// </summary>
    public static string FormatMm(double? meters) =>
        meters is { } value
            ? $"{UnitConvert.MetersToMm(value).ToString("0.###", CultureInfo.InvariantCulture)} mm"
            : "an unmeasurable diameter";
}
