namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Resolves one distance that may arrive under a millimetre-named key, a unit-neutral
/// key with an optional unit hint, or a metre-named key.
/// </summary>
public static class NamedMagnitude
{
    /// <summary>
    /// The magnitude behind the same stored quantity under different key spellings.
    /// The millimetre-named key's value wins; otherwise the unit-neutral key's value is
    /// converted under its hint; otherwise the metre-named key's value is returned.
    /// </summary>
    /// <remarks>
    /// <paramref name="rawFromUnitNeutralKey"/> must arrive unconverted —
    /// <see cref="NeutralToMeters"/> applies the hint.
    /// </remarks>
    public static double? ResolveMeters(
        double? metersFromMmNamedKey, double? rawFromUnitNeutralKey,
        double? metersFromMetreNamedKey, System.Nullable<LinearUnit> hintUnit)
    {
        // The millimetre-named key wins even when other keys are also present.
        if (metersFromMmNamedKey is not null) return metersFromMmNamedKey;
        if (rawFromUnitNeutralKey is not null)
            return NeutralToMeters(rawFromUnitNeutralKey.Value, hintUnit);
        return metersFromMetreNamedKey;
    }

    /// <summary>
    /// A value in the hint's unit, as kernel metres. No hint → the value is millimetres.
    /// </summary>
    public static double NeutralToMeters(double value, System.Nullable<LinearUnit> hintUnit) =>
        hintUnit is { } unit ? LinearUnits.ToMeters(value, unit) : UnitConvert.MmToMeters(value);

    /// <summary>
    /// A value in the hint's unit, as millimetres. No hint → the value is already
    /// millimetres, and is returned UNCHANGED.
    /// </summary>
    public static double NeutralToMm(double value, System.Nullable<LinearUnit> hintUnit) =>
        hintUnit is { } unit ? UnitConvert.MetersToMm(LinearUnits.ToMeters(value, unit)) : value;
}
