namespace Vellafen.Drawings.Execution;

using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.swconst;

public static class LinearUnitVocabulary
{
    // The linear unit a spelled-out name stands for. Inches and feet are kept
    // apart, and so are feet and the compound feet-and-inches.
    public static LinearUnitKind Canonical(string? name)
    {
        // A null name is treated as empty, and surrounding spaces and case are dropped, so " MM "
        // and "mm" both give Millimetres; anything unlisted is Unknown.
        return (name ?? "").Trim().ToLowerInvariant() switch
        {
            "inch" or "inches" or "in" or "swinches" => LinearUnitKind.Inches,
            "mm" or "millimeter" or "millimetre" or "millimeters" or "millimetres" or "swmm" => LinearUnitKind.Millimetres,
            "cm" or "centimeter" or "centimetre" or "centimeters" or "centimetres" or "swcm" => LinearUnitKind.Centimetres,
            "metre" or "metres" or "meter" or "meters" or "m" or "swmeter" => LinearUnitKind.Metres,
            "feet" or "foot" or "ft" or "swfeet" => LinearUnitKind.Feet,
            "feet & inches" or "feet and inches" or "ft-in" or "ft in" or "swfeetinches" => LinearUnitKind.FeetInches,
            _ => LinearUnitKind.Unknown
        };
    }

    // The units a spec may declare, in report order, and the tokens they are
    // named with.
    public static readonly LinearUnitKind[] Declarable =
        { LinearUnitKind.Inches, LinearUnitKind.Millimetres, LinearUnitKind.Centimetres,
          LinearUnitKind.Metres, LinearUnitKind.Feet, LinearUnitKind.FeetInches };

    /// <summary>
    /// Built once from Declarable, so its order matches the report order and each entry is that
    /// kind's Token.
    /// </summary>
    public static readonly IReadOnlyList<string> DeclarableTokens = Declarable.Select(Token).ToArray();

    /// <summary>
    /// Unknown, or any kind not listed, gives an empty token; Stated relies on that emptiness to
    /// fall back to millimetres.
    /// </summary>
    public static string Token(LinearUnitKind kind)
    {
        return kind switch
        {
            LinearUnitKind.Inches => "inches",
            LinearUnitKind.Millimetres => "mm",
            LinearUnitKind.Centimetres => "cm",
            LinearUnitKind.Metres => "m",
            LinearUnitKind.Feet => "feet",
            LinearUnitKind.FeetInches => "feet and inches",
            _ => ""
        };
    }

    // The kind a drawing holds while it is built. Unstated is mm.
    public static LinearUnitKind Stated(LinearUnitKind kind) =>
        Token(kind).Length > 0 ? kind : LinearUnitKind.Millimetres;

    // The swLengthUnit_e a kind reads back as.
    public static int? LengthUnit(LinearUnitKind kind) => kind switch
    {
        LinearUnitKind.Inches => (int)swLengthUnit_e.swINCHES,
        LinearUnitKind.Millimetres => (int)swLengthUnit_e.swMM,
        LinearUnitKind.Centimetres => (int)swLengthUnit_e.swCM,
        LinearUnitKind.Metres => (int)swLengthUnit_e.swMETER,
        LinearUnitKind.Feet => (int)swLengthUnit_e.swFEET,
        LinearUnitKind.FeetInches => (int)swLengthUnit_e.swFEETINCHES,
        _ => null
    };

    /// <summary>
    /// An unrecognised name goes through Unknown and comes back null rather than a unit code.
    /// </summary>
    public static int? LengthUnit(string? name) => LengthUnit(Canonical(name));

    // Name a swLengthUnit_e with the vocabulary's token, or the enum's own name
    // when it has none.
    public static string Named(int lengthUnit) =>
        Declarable.Where(kind => LengthUnit(kind) == lengthUnit).Select(Token).FirstOrDefault()
        ?? ((swLengthUnit_e)lengthUnit).ToString();

    // Millimetres, centimetres and metres.
    public static bool IsMetric(LinearUnitKind kind)
    {
        // Feet and feet-and-inches are not metric, and neither is Unknown.
        return kind is LinearUnitKind.Millimetres or LinearUnitKind.Centimetres or LinearUnitKind.Metres;
    }

    // The FeatureEngine unit a kind measures in. FeetInches measures in feet.
    public static LinearUnit? Measured(LinearUnitKind kind) => kind switch
    {
        LinearUnitKind.Inches => LinearUnit.Inches,
        LinearUnitKind.Millimetres => LinearUnit.Millimeters,
        LinearUnitKind.Centimetres => LinearUnit.Centimeters,
        LinearUnitKind.Metres => LinearUnit.Meters,
        LinearUnitKind.Feet or LinearUnitKind.FeetInches => LinearUnit.Feet,
        _ => null
    };

    // The kind behind a swLengthUnit_e; Unknown for one the vocabulary does not name.
    public static LinearUnitKind Kind(int lengthUnit) => lengthUnit switch
    {
        (int)swLengthUnit_e.swINCHES => LinearUnitKind.Inches,
        (int)swLengthUnit_e.swMM => LinearUnitKind.Millimetres,
        (int)swLengthUnit_e.swCM => LinearUnitKind.Centimetres,
        (int)swLengthUnit_e.swMETER => LinearUnitKind.Metres,
        (int)swLengthUnit_e.swFEET => LinearUnitKind.Feet,
        (int)swLengthUnit_e.swFEETINCHES => LinearUnitKind.FeetInches,
        _ => LinearUnitKind.Unknown
    };

    // The sheet's unit declaration for a kind, for all six kinds.
    public static string? SheetDeclaration(LinearUnitKind kind) => kind switch
    {
        LinearUnitKind.Inches => "INCHES",
        LinearUnitKind.Millimetres => "MILLIMETERS",
        LinearUnitKind.Centimetres => "CENTIMETERS",
        LinearUnitKind.Metres => "METERS",
        LinearUnitKind.Feet => "FEET",
        LinearUnitKind.FeetInches => "FEET AND INCHES",
        _ => null
    };
}
