using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// One vocabulary for linear units. It accepts the spellings users actually write, and a
/// unit added to the enum without a converter case fails loudly
/// (<see cref="ToMeters" />) instead of being matched to a neighbour's scale.
/// </summary>
public static class LinearUnits
{
    /// <summary>
    /// The unit the engine's native tools take lengths in.
    /// </summary>
    public const LinearUnit NativeToolUnit = LinearUnit.Millimeters;

    /// <summary>
    /// The canonical token of every unit in the enum.
    /// </summary>
    public static readonly IReadOnlyList<string> CanonicalTokens =
        Enum.GetValues<LinearUnit>().Select(CanonicalToken).ToArray();

    /// <summary>
    /// Quoted, comma-separated list of canonical tokens for error messages, e.g. "'mm', 'cm', 'm',
    /// 'in', 'ft'".
    /// </summary>
    public static readonly string SupportedHints =
        string.Join(", ", CanonicalTokens.Select(t => $"'{t}'"));

    /// <summary>
    /// Keys whose value is a unit hint, matched case-insensitively.
    /// </summary>
    public static readonly IReadOnlyCollection<string> HintKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "unit", "units",
            "depthUnit", "depth_unit", "depthUnits",
            "valueUnit", "valueUnits",
            "dimUnit", "dimUnits", "coordUnit", "coordUnits",
            "lengthUnit", "lengthUnits", "radiusUnit", "diameterUnit",
        };

    public static bool IsHintKey(string? key) => key is not null && HintKeys.Contains(key);

    /// <summary>The one canonical name for a unit.</summary>
    public static string CanonicalToken(LinearUnit unit) =>
        unit switch
        {
            LinearUnit.Millimeters => "mm",
            LinearUnit.Centimeters => "cm",
            LinearUnit.Meters => "m",
            LinearUnit.Inches => "in",
            LinearUnit.Feet => "ft",
            _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null),
        };

    /// <summary>
    /// No hint → <c>null</c> and true (the caller assumes its native unit). An
    /// unrecognised spelling → <c>null</c> and false.
    /// </summary>
    public static bool TryParse(string? hint, out LinearUnit? unit)
    {
        if (string.IsNullOrWhiteSpace(hint))
        {
            unit = null;
            return true;
        }

        // Matching is on the trimmed lower-case hint, so " MM " and "Millimetres" both parse.
        switch (hint.Trim().ToLowerInvariant())
        {
            case "mm" or "millimeter" or "millimetre" or "millimeters" or "millimetres":
                unit = LinearUnit.Millimeters;
                return true;
            case "cm" or "centimeter" or "centimetre" or "centimeters" or "centimetres":
                unit = LinearUnit.Centimeters;
                return true;
            case "m" or "meter" or "metre" or "meters" or "metres":
                unit = LinearUnit.Meters;
                return true;
            // A bare double quote mark is accepted as inches and a single quote as feet.
            case "in" or "inch" or "inches" or "\"":
                unit = LinearUnit.Inches;
                return true;
            case "ft" or "foot" or "feet" or "'":
                unit = LinearUnit.Feet;
                return true;
            default:
                unit = null;
                return false;
        }
    }

    /// <summary>
    /// Throws for any enum value with no case, instead of guessing a scale.
    /// </summary>
    public static double ToMeters(double value, LinearUnit unit) =>
        unit switch
        {
            LinearUnit.Millimeters => UnitConvert.MmToMeters(value),
            LinearUnit.Centimeters => UnitConvert.MmToMeters(UnitConvert.CentimetersToMm(value)),
            LinearUnit.Meters => value,
            // Imperial travels through millimetres.
            LinearUnit.Inches => UnitConvert.MmToMeters(UnitConvert.InchesToMm(value)),
            LinearUnit.Feet => UnitConvert.MmToMeters(UnitConvert.InchesToMm(value * 12.0)),
            _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null),
        };

    /// <summary>
    /// The value in metres under a unit hint. No hint → the value is millimetres; an
    /// unrecognised hint → null.
    /// </summary>
    public static double? TryResolveToMeters(double value, string? unitHint)
    {
        if (!TryParse(unitHint, out var unit)) return null;
        // An absent hint means millimetres: 25 with no hint gives 0.025 m.
        return unit is { } parsed ? ToMeters(value, parsed) : UnitConvert.MmToMeters(value);
    }
}
