using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// A ceiling and/or floor on the size a size tool may produce.
/// </summary>
/// <remarks>
/// <para>
/// This rides alongside <see cref="RelativeMagnitude"/>, so that one
/// request can carry a fixed ceiling, a fixed floor, or both.
/// </para>
/// <para>
/// Both bounds are in metres and optional, so a tool that has no use for
/// one simply ignores the field rather than the caller inventing a finite
/// stand-in for &quot;unbounded&quot;.
/// </para>
/// </remarks>
/// <param name="MaxMeters">Ceiling. <c>null</c> is no ceiling.</param>
/// <param name="MinMeters">Floor. <c>null</c> is no floor.</param>
public readonly record struct SizeBounds(double? MaxMeters, double? MinMeters)
{
    /// <summary>The unbounded value — clamping through it changes nothing.</summary>
    public static readonly SizeBounds None = new(null, null);

    /// <summary>True when either bound is actually given.</summary>
    public bool IsSpecified => MaxMeters is not null || MinMeters is not null;

    /// <summary>
    /// <paramref name="currentMeters"/> clamped into the bounds.
    /// </summary>
    /// <remarks>
    /// The floor is applied first and the ceiling last, so when a floor
    /// lies above the ceiling the ceiling is the hard stop.
    /// </remarks>
    public double Clamp(double currentMeters)
    {
        // Example: floor 5 mm, ceiling 3 mm, current 4 mm gives 5 then 3, so the result is 3.
        var result = currentMeters;
        if (MinMeters is { } floor) result = Math.Max(result, floor);
        if (MaxMeters is { } ceiling) result = Math.Min(result, ceiling);
        return result;
    }

    /// <summary>True when <paramref name="currentMeters"/> already sits inside the bounds.</summary>
    public bool AlreadySatisfied(double currentMeters, double toleranceMeters) =>
        Math.Abs(Clamp(currentMeters) - currentMeters) <= toleranceMeters;

    /// <summary>
    /// Null when the bounds are usable, otherwise the reason they are not.
    /// </summary>
    /// <remarks>
    /// Turns a backwards pair (floor above ceiling) from a desire that
    /// silently produces no candidates into something the caller can be
    /// told about.
    /// </remarks>
    public string? Validate(string toolName, double maxPlausibleMeters)
    {
        // Each bound is checked on its own before the pair is compared, so a non-positive or
        // implausible value is reported ahead of any ordering conflict.
        foreach (var bound in new[] { MaxMeters, MinMeters })
        {
            // A null bound means that side is unbounded, so it is skipped rather than rejected.
            if (bound is not { } value) continue;
            // The finite check also rejects NaN, which would otherwise slip past the comparison
            // because every comparison with NaN is false.
            if (!double.IsFinite(value) || value <= 0)
            {
                return $"{toolName} needs a positive bound; got " +
                       $"{UnitConvert.MetersToMm(value):0.###} mm.";
            }

            // The ceiling is checked first, so when both bounds are too large only the ceiling is
            // named.
            if (value > maxPlausibleMeters)
            {
                return $"{toolName} bound {UnitConvert.MetersToMm(value):0.###} mm is implausibly large " +
                       $"(limit {UnitConvert.MetersToMm(maxPlausibleMeters):0} mm).";
            }
        }

        // Equal floor and ceiling pass; that pins the size to one value rather than leaving
        // nothing that satisfies both.
        if (MaxMeters is { } max && MinMeters is { } min && min > max)
        {
            return $"{toolName} received a floor of {UnitConvert.MetersToMm(min):0.###} mm above its " +
                   $"ceiling of {UnitConvert.MetersToMm(max):0.###} mm; no size can satisfy both.";
        }

        return null;
    }
}
