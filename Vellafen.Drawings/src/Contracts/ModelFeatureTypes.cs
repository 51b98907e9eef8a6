namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The SolidWorks type names the drawing modules branch on, spelled once.
///
/// <para>
/// These strings name real feature and body types.  All comparisons are ordinal.  Callers go
/// through <see cref="IsWeldment"/>, <see cref="IsWeldmentOrCutList"/> and
/// <see cref="IsSheetMetal"/>, so each set is spelled in one place.
/// </para>
/// </summary>
public static class ModelFeatureTypes
{
    /// <summary>The root feature of a weldment.</summary>
    public const string Weldment = "WeldmentFeature";

    /// <summary>One member, in a weldment's member inventory.</summary>
    public const string WeldMember = "WeldMemberFeat";

    /// <summary>One corner, in a weldment's member inventory.</summary>
    public const string WeldCorner = "WeldCornerFeat";

    /// <summary>The folder a weldment keeps its cut-list components in.</summary>
    public const string CutListFolder = "CutListFolder";

    /// <summary>The folder a part keeps its solid bodies in.</summary>
    public const string SolidBodyFolder = "SolidBodyFolder";

    /// <summary>A sheet-metal part.</summary>
    public const string SheetMetal = "SheetMetal";

    /// <summary>A sheet metal part's unfolded form.</summary>
    public const string FlatPattern = "FlatPattern";

    /// <summary>The draft feature.</summary>
    public const string Draft = "Draft";

    /// <summary>The shell feature.</summary>
    public const string Shell = "Shell";

    /// <summary>The cut-extrude feature's <c>Feat.Type</c>.</summary>
    public const string CutExtrude = "ICE";

    /// <summary>The mirror-stock feature.</summary>
    public const string MirrorStock = "MirrorStock";

    /// <summary>
    /// Added to the parent configuration's name with no separator.
    /// </summary>
    private const string DerivedFlatPatternSuffix = "SM-FLAT-PATTERN";

    /// <summary>The weldment root feature and its member and corner features.</summary>
    public static readonly IReadOnlyList<string> WeldmentNames = new[] { Weldment, WeldMember, WeldCorner };

    /// <summary>The two types the sheet-metal consumers branched on.</summary>
    public static readonly IReadOnlyList<string> SheetMetalNames = new[] { SheetMetal, FlatPattern };

    /// <summary>
    /// Both markers must appear, in any case and in any order, so a name holding only one of them
    /// is not a flat-pattern configuration.
    /// </summary>
    const string FlatConfigurationMarker = "FLAT";
    const string PatternConfigurationMarker = "PATTERN";

    /// <summary>Whether the type name is exactly this one, case included.</summary>
    public static bool Is(string? typeName, string exactName) =>
        string.Equals(typeName, exactName, StringComparison.Ordinal);

    /// <summary>Whether the node is a weldment's root feature, one of its members or one of its corners.</summary>
    public static bool IsWeldment(string? typeName) =>
        WeldmentNames.Contains(typeName, StringComparer.Ordinal);

    /// <summary>Whether the node belongs to a weldment's feature tree, by its type rather than by its position within it.</summary>
    public static bool IsWeldmentOrCutList(string? typeName) =>
        IsWeldment(typeName) || Is(typeName, CutListFolder);

    /// <summary><see cref="SheetMetalNames"/>, the check each consumer had already been making.</summary>
    public static bool IsSheetMetal(string? typeName) =>
        SheetMetalNames.Contains(typeName, StringComparer.Ordinal);

    /// <summary>The configurations SolidWorks derives for a sheet-metal body's flat form: a standard <c>FLAT-PATTERN</c>, or a user's own variants of it.</summary>
    public static bool IsFlatPatternConfiguration(string? configurationName) =>
        configurationName is not null
        && configurationName.Contains(FlatConfigurationMarker, StringComparison.OrdinalIgnoreCase)
        && configurationName.Contains(PatternConfigurationMarker, StringComparison.OrdinalIgnoreCase);

    /// <summary><c>{parent}SM-FLAT-PATTERN</c>, the name of the configuration derived for a flat pattern of the parent configuration.</summary>
    public static string DerivedFlatPattern(string parentConfiguration) =>
        parentConfiguration + DerivedFlatPatternSuffix;
}
