namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

/// <summary>
/// Which sheet-metal features bear a bend radius, by their feature type name. The base
/// Sheet-Metal feature holds the part's default radius; the bend-bearing features either inherit
/// it or carry their own.
/// </summary>
public static class SheetMetalBendClassifier
{
    private static readonly HashSet<string> BendBearingTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "SMBaseFlange", "EdgeFlange", "SMMiteredFlange", "Hem", "Jog", "SketchBend", "LoftedBend",
        "OneBend", "UiBend", "SM3dBend", "SolidToSheetMetal",
    };

    public static bool IsBaseSheetMetal(string? typeName) =>
        string.Equals(typeName, SheetMetalBaseFlange.SheetMetalArtefact.SheetMetalTypeName, StringComparison.OrdinalIgnoreCase);

    public static bool IsBendBearing(string? typeName) => typeName is not null && BendBearingTypes.Contains(typeName);

    /// <summary>
    /// The role of a feature; <paramref name="inheritsDefault"/> is the feature's
    /// UseDefaultBendRadius, or null when it was not read (then a bend counts as carrying its own).
    /// </summary>
    public static SheetMetalBendRole Classify(string? typeName, bool? inheritsDefault)
    {
        if (IsBaseSheetMetal(typeName)) return SheetMetalBendRole.BaseDefault;
        if (!IsBendBearing(typeName)) return SheetMetalBendRole.NotBendBearing;
        return inheritsDefault == true ? SheetMetalBendRole.InheritsDefault : SheetMetalBendRole.HasOwnRadius;
    }
}
