/*
 * Converts a mass held in kilograms into the unit a MetadataProfile calls for and formats it for a
 * table cell or a drawing note. Unit picks that unit: a stated MassUnit wins, the profile's linear
 * unit or unit system comes next, and the caller's unstatedUnit (pound by default) comes last.
 * Convert and FormatNumber use it for the number, FormatCellValue adds a suffix, and
 * FormatNoteText fills the label template. UnitPattern and its helpers find or strip unit words in
 * text that is already formatted.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Converts and formats a part's mass in the unit the profile states, or failing that in the
/// unit that fits the shop's measuring system.
/// </summary>
public static class MassDisplay
{
    /// <summary>
    /// Multipliers from kilograms; kilograms have no entry because Convert's default arm passes the
    /// mass through unchanged.
    /// </summary>
    private const double KgToLb = 2.2046226218;
    private const double KgToG = 1000d;
    private const double KgToOz = 35.27396194958;

    public const string Pound = "lb";
    public const string Kilogram = "kg";
    public const string Gram = "g";
    public const string Ounce = "oz";
    public const string DefaultUnit = Pound;

    /// <summary>
    /// The alias lookup ignores case, surrounding whitespace and one trailing dot, so " Lbs. "
    /// gives "lb"; an unknown word gives null.
    /// </summary>
    public static string? NormalizeUnit(string? token)
    {
        string? text = Supplied.Text(token);
        if (text is null || !UnitAliases.TryGetValue(text.Trim().TrimEnd('.'), out string? unit))
        {
            return null;
        }

        return unit;
    }

    public static double Convert(double massKg, MetadataProfile? profile, string unstatedUnit = DefaultUnit)
        => Unit(profile, unstatedUnit) switch
        {
            Pound => massKg * KgToLb,
            Gram => massKg * KgToG,
            Ounce => massKg * KgToOz,
            _ => massKg,
        };

    private static string Unit(MetadataProfile? profile, string unstatedUnit)
    {
        string? stated = Supplied.Text(profile?.MassUnit);
        if (stated is null)
        {
            return UnitOfTheShopsMeasureSystem(profile) ?? unstatedUnit;
        }

        // A stated but unrecognized unit falls back to kilograms rather than to the shop's system,
        // so "stone" leaves the mass unconverted.
        return NormalizeUnit(stated) ?? Kilogram;
    }

    /// <summary>
    /// The linear unit is tried before the unit system, so LinearUnit "swINCHES" gives lb even when
    /// UnitSystem is "MKS".
    /// </summary>
    private static string? UnitOfTheShopsMeasureSystem(MetadataProfile? profile)
        => MassUnitOf(profile?.LinearUnit) ?? MassUnitOf(profile?.UnitSystem);

    private static string? MassUnitOf(string? recordedUnit)
    {
        string? text = Supplied.Text(recordedUnit);
        if (text is null || !MassUnitOfMeasure.TryGetValue(text.Trim(), out string? unit))
        {
            return null;
        }

        return unit;
    }

    public static string LabelValue(string value, MetadataProfile? profile)
    {
        string? template = profile?.MassLabelTemplate;
        if (string.IsNullOrWhiteSpace(template) || !template.Contains("{value}"))
        {
            return "WEIGHT: " + value;
        }

        // When the template names a unit outside the placeholder, the unit is stripped from value
        // so it is not printed twice: template "MASS {value} kg" with value "2.5 kg" gives "MASS
        // 2.5 kg". If stripping leaves nothing, the original value is kept.
        string number = HasRecognizedUnit(template.Replace("{value}", " ")) ? WithoutUnit(value) : value;
        return template.Replace("{value}", number.Length > 0 ? number : value);
    }

    public static string FormatNumber(double massKg, MetadataProfile? profile, string unstatedUnit = DefaultUnit)
    {
        double mass = Convert(massKg, profile, unstatedUnit);
        // A negative MassDecimals is clamped to zero, and a missing one gives three places; 1 kg
        // in pounds then formats as "2.205". Invariant culture keeps the decimal point a dot.
        int decimals = Math.Max(0, profile?.MassDecimals ?? 3);
        string format = decimals == 0 ? "0" : "0." + new string('0', decimals);
        return mass.ToString(format, CultureInfo.InvariantCulture);
    }

    public static string FormatCellValue(double massKg, MetadataProfile? profile, string unstatedUnit = DefaultUnit)
    {
        // Pounds take the plural suffix "lbs", while grams and ounces use their symbols; any other
        // unit is labelled kg, which matches Convert leaving those masses in kilograms.
        string suffix = Unit(profile, unstatedUnit) switch
        {
            Pound => "lbs",
            Gram => Gram,
            Ounce => Ounce,
            _ => Kilogram,
        };

        return FormatNumber(massKg, profile, unstatedUnit) + " " + suffix;
    }

    public static string WithoutUnit(string value)
        => UnitPattern.Replace(value, "").Trim();

    public static string? UnitStatedIn(string? text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Returns the canonical form of the first unit word found, so "2.5 Pounds" gives "lb".
            Match match = UnitPattern.Match(text);
            if (match.Success)
            {
                return NormalizeUnit(match.Groups[1].Value);
            }
        }

        return null;
    }

    public static bool HasRecognizedUnit(string? value)
        => !string.IsNullOrWhiteSpace(value) && UnitPattern.IsMatch(value);

    public static string FormatNoteText(double massKg, MetadataProfile? profile, string unstatedUnit = DefaultUnit)
    {
        string? template = profile?.MassLabelTemplate;
        // Without a usable template the note carries the number and its unit. With a template,
        // only the bare number is substituted, so any unit has to come from the template itself.
        if (string.IsNullOrWhiteSpace(template) || !template.Contains("{value}"))
        {
            return "WEIGHT: " + FormatCellValue(massKg, profile, unstatedUnit);
        }

        return template.Replace("{value}", FormatNumber(massKg, profile, unstatedUnit));
    }

    private static readonly IReadOnlyDictionary<string, string> UnitAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["lb"] = "lb", ["lbs"] = "lb", ["lbm"] = "lb", ["pound"] = "lb", ["pounds"] = "lb",
        ["kg"] = "kg", ["kgs"] = "kg", ["kilogram"] = "kg", ["kilograms"] = "kg",
        ["g"] = "g", ["gram"] = "g", ["grams"] = "g",
        ["oz"] = "oz", ["ounce"] = "oz", ["ounces"] = "oz",
    };

    /// <summary>
    /// Aliases are tried longest first, so at any position "lbs" is preferred over "lb". An
    /// optional trailing dot is consumed with the unit, so stripping "2 lbs." leaves just "2".
    /// </summary>
    private static readonly Regex UnitPattern = new(
        @"\b(" + string.Join("|", UnitAliases.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape)) + @")\b\.?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// SOLIDWORKS length-unit and unit-system names, plus plain abbreviations, map metric lengths
    /// to kg and inch or foot lengths to lb, matched ignoring case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> MassUnitOfMeasure = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["swMM"] = "kg", ["swCM"] = "kg", ["swMETER"] = "kg", ["swMICRON"] = "kg", ["swNANOMETER"] = "kg", ["swANGSTROM"] = "kg",
        ["swINCHES"] = "lb", ["swFEET"] = "lb", ["swFEETINCHES"] = "lb", ["swMIL"] = "lb", ["swUIN"] = "lb",
        ["swUnitSystem_MMGS"] = "kg", ["swUnitSystem_CGS"] = "kg", ["swUnitSystem_MKS"] = "kg", ["swUnitSystem_IPS"] = "lb",
        ["mm"] = "kg", ["millimeter"] = "kg", ["millimeters"] = "kg",
        ["cm"] = "kg", ["centimeter"] = "kg", ["centimeters"] = "kg",
        ["m"] = "kg", ["meter"] = "kg", ["meters"] = "kg",
        ["MMGS"] = "kg", ["CGS"] = "kg", ["MKS"] = "kg",
        ["in"] = "lb", ["inch"] = "lb", ["inches"] = "lb",
        ["ft"] = "lb", ["feet"] = "lb",
        ["IPS"] = "lb",
    };
}
