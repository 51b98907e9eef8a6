/*
 * Maps unit words in English, French, German, Chinese and Japanese to a dimension and a factor
 * that converts a number into kilograms for mass or millimetres for length. A lookup must match
 * the whole token, ignoring case; unknown tokens fail. Each unit also carries a flag, set only on
 * bare "g", "in" and every metre spelling.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

using System.Collections.Generic;

/// <summary>
/// ToCanonical is the multiplier into the dimension's base unit, for example 3 lb × 0.45359237 =
/// 1.36077711 kg, or 5 cm × 10 = 50 mm.
/// </summary>
internal readonly record struct ClaimUnit(ClaimDimension Dimension, double ToCanonical, bool AmbiguousWithProse);

internal static class AnswerClaimUnits
{
    /// <summary>
    /// These are the exact factors: a pound is 0.45359237 kg, and an ounce is a sixteenth of that.
    /// </summary>
    private const double KilogramsPerPound = 0.45359237;
    private const double KilogramsPerOunce = 0.028349523125;

    private static readonly ClaimUnit Kilogram = new(ClaimDimension.Mass, 1, false);
    private static readonly ClaimUnit Gram = new(ClaimDimension.Mass, 1e-3, false);
    /// <summary>
    /// This has the same factor as Gram. Only the single-letter "g" token maps here, so it is the
    /// only flagged mass unit.
    /// </summary>
    private static readonly ClaimUnit BareGram = new(ClaimDimension.Mass, 1e-3, true);
    private static readonly ClaimUnit Milligram = new(ClaimDimension.Mass, 1e-6, false);
    private static readonly ClaimUnit Tonne = new(ClaimDimension.Mass, 1000, false);
    private static readonly ClaimUnit Pound = new(ClaimDimension.Mass, KilogramsPerPound, false);
    private static readonly ClaimUnit Ounce = new(ClaimDimension.Mass, KilogramsPerOunce, false);
    /// <summary>
    /// Length is measured in millimetres, so Centimetre is 10 and Micrometre is 1e-3.
    /// </summary>
    private static readonly ClaimUnit Millimetre = new(ClaimDimension.Length, 1, false);
    private static readonly ClaimUnit Centimetre = new(ClaimDimension.Length, 10, false);
    /// <summary>
    /// All metre spellings share this flagged unit, including "meter", "米" and "メートル".
    /// </summary>
    private static readonly ClaimUnit Metre = new(ClaimDimension.Length, 1000, true);
    private static readonly ClaimUnit Micrometre = new(ClaimDimension.Length, 1e-3, false);
    /// <summary>
    /// Inch and UnambiguousInch differ only in the flag. The token "in" gets this one, and "inch"
    /// and "inches" get the other; 2 of either converts to 50.8 mm.
    /// </summary>
    private static readonly ClaimUnit Inch = new(ClaimDimension.Length, 25.4, true);
    private static readonly ClaimUnit UnambiguousInch = new(ClaimDimension.Length, 25.4, false);

    /// <summary>
    /// Because keys are compared ordinally ignoring case, "KG" or "M" match. Accented spellings
    /// need their own keys because accents are not ignored.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ClaimUnit> ByToken = new Dictionary<string, ClaimUnit>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["kg"] = Kilogram,
        ["kgs"] = Kilogram,
        ["kilogram"] = Kilogram,
        ["kilograms"] = Kilogram,
        ["kilogramme"] = Kilogram,
        ["kilogrammes"] = Kilogram,
        ["kilo"] = Kilogram,
        ["kilos"] = Kilogram,
        ["千克"] = Kilogram,
        ["公斤"] = Kilogram,
        ["キログラム"] = Kilogram,
        ["g"] = BareGram,
        ["gram"] = Gram,
        ["grams"] = Gram,
        ["gramme"] = Gram,
        ["grammes"] = Gram,
        ["gramm"] = Gram,
        ["克"] = Gram,
        ["グラム"] = Gram,
        ["mg"] = Milligram,
        ["毫克"] = Milligram,
        ["tonne"] = Tonne,
        ["tonnes"] = Tonne,
        ["tonnen"] = Tonne,
        ["吨"] = Tonne,
        ["トン"] = Tonne,
        ["lb"] = Pound,
        ["lbs"] = Pound,
        ["pound"] = Pound,
        ["pounds"] = Pound,
        ["oz"] = Ounce,
        ["ounce"] = Ounce,
        ["ounces"] = Ounce,
        ["mm"] = Millimetre,
        ["millimeter"] = Millimetre,
        ["millimeters"] = Millimetre,
        ["millimetre"] = Millimetre,
        ["millimetres"] = Millimetre,
        ["millimètre"] = Millimetre,
        ["millimètres"] = Millimetre,
        ["毫米"] = Millimetre,
        ["ミリ"] = Millimetre,
        ["ミリメートル"] = Millimetre,
        ["cm"] = Centimetre,
        ["centimeter"] = Centimetre,
        ["centimeters"] = Centimetre,
        ["centimetre"] = Centimetre,
        ["centimetres"] = Centimetre,
        ["厘米"] = Centimetre,
        ["センチ"] = Centimetre,
        ["m"] = Metre,
        ["meter"] = Metre,
        ["meters"] = Metre,
        ["metre"] = Metre,
        ["metres"] = Metre,
        ["mètre"] = Metre,
        ["mètres"] = Metre,
        ["米"] = Metre,
        ["メートル"] = Metre,
        ["µm"] = Micrometre,
        ["um"] = Micrometre,
        ["in"] = Inch,
        ["inch"] = UnambiguousInch,
        ["inches"] = UnambiguousInch,
    };

    /// <summary>
    /// The token must equal a key exactly, so surrounding spaces or punctuation make the lookup
    /// fail and leave unit at its default.
    /// </summary>
    internal static bool TryRead(string token, out ClaimUnit unit) => ByToken.TryGetValue(token, out unit);

    /// <summary>
    /// Returns the unflagged inch unit directly, without a token lookup.
    /// </summary>
    internal static ClaimUnit InchMark => UnambiguousInch;
}
