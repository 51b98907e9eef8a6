/*
 * Translates text tokens for geometric-tolerance characteristics and material conditions into
 * SolidWorks gtol enum values. Matching ignores case and surrounding whitespace. A characteristic
 * that is not recognised is reported through a false result. A material condition that is null or
 * not recognised falls back to swMcNONE. The two vocabulary properties list the accepted tokens.
 */
using Sw = SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

public static class GtolSymbols
{
    // The characteristic vocabulary, mapped onto swGtolGeomCharSymbol_e.
    private static readonly IReadOnlyDictionary<string, Sw.swGtolGeomCharSymbol_e> Characteristics =
        new Dictionary<string, Sw.swGtolGeomCharSymbol_e>(StringComparer.OrdinalIgnoreCase)
        {
            ["position"] = Sw.swGtolGeomCharSymbol_e.swGcsPOSITION,
            ["flatness"] = Sw.swGtolGeomCharSymbol_e.swGcsFLAT,
            ["straightness"] = Sw.swGtolGeomCharSymbol_e.swGcsSTRAIGHT,
            ["circularity"] = Sw.swGtolGeomCharSymbol_e.swGcsROUND,
            ["cylindricity"] = Sw.swGtolGeomCharSymbol_e.swGcsCYL,
            ["perpendicularity"] = Sw.swGtolGeomCharSymbol_e.swGcsPERP,
            ["parallelism"] = Sw.swGtolGeomCharSymbol_e.swGcsPARALLEL,
            ["angularity"] = Sw.swGtolGeomCharSymbol_e.swGcsANG,
            ["concentricity"] = Sw.swGtolGeomCharSymbol_e.swGcsCONC,
            ["symmetry"] = Sw.swGtolGeomCharSymbol_e.swGcsSYMMETRY,
            ["profile_of_a_line"] = Sw.swGtolGeomCharSymbol_e.swGcsLINEPROF,
            ["profile_of_a_surface"] = Sw.swGtolGeomCharSymbol_e.swGcsSURFPROF,
            ["circular_runout"] = Sw.swGtolGeomCharSymbol_e.swGcsCIRCRUNOUT,
            ["total_runout"] = Sw.swGtolGeomCharSymbol_e.swGcsTOTALRUNOUT,
        };

    // The material-condition vocabulary, mapped onto
    // swGtolMatCondition_e.
    private static readonly IReadOnlyDictionary<string, Sw.swGtolMatCondition_e> Conditions =
        new Dictionary<string, Sw.swGtolMatCondition_e>(StringComparer.OrdinalIgnoreCase)
        {
            ["mmc"] = Sw.swGtolMatCondition_e.swMcMMC,
            ["lmc"] = Sw.swGtolMatCondition_e.swMcLMC,
            ["rfs"] = Sw.swGtolMatCondition_e.swMcRFS,
        };

    /// <summary>
    /// A null token is looked up as an empty string and fails. On failure, `symbol` holds the
    /// enum's default value, so callers must check the result before using it. For example, "
    /// Flatness " trims to a key that matches "flatness" regardless of case.
    /// </summary>
    public static bool TryCharacteristic(string? token,
        out Sw.swGtolGeomCharSymbol_e symbol)
        => Characteristics.TryGetValue((token ?? "").Trim(), out symbol);

    // An absent or unknown material condition means no material-condition
    // symbol: swMcNONE.
    public static Sw.swGtolMatCondition_e MaterialCondition(string? token)
        => token is not null &&
           Conditions.TryGetValue(token.Trim(), out var condition)
            ? condition
            : Sw.swGtolMatCondition_e.swMcNONE;

    /// <summary>
    /// Joins the fourteen characteristic keys with ", ", in the dictionary's key enumeration order.
    /// </summary>
    public static string CharacteristicVocabulary
        => string.Join(", ", Characteristics.Keys);

    /// <summary>
    /// Joins the three condition keys (mmc, lmc, rfs) with ", ". swMcNONE has no token because it
    /// is only the fallback.
    /// </summary>
    public static string MaterialConditionVocabulary
        => string.Join(", ", Conditions.Keys);
}
