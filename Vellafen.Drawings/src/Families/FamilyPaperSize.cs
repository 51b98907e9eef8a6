namespace Vellafen.Drawings.Families;

/// <summary>
/// One paper size a family table guarantees, resolved for the family it is seen
/// from.
/// </summary>
public sealed class FamilyPaperSize
{
    /// <summary>
    /// Exact by definition: 11 in reads as 0.2794 m.
    /// </summary>
    private const double MetresPerInch = 0.0254;
    private const double MmPerMetre = 1000.0;

    /// <summary>
    /// SolidWorks' label for a size whose dimensions are stated rather than
    /// chosen.
    /// </summary>
    public const string UserDefinedEnumName = "swDwgPapersUserDefined";

    /// <summary>
    /// Pass the landscape counterpart for a size that duplicates another in the other orientation,
    /// or null for a size that stands as its own class.
    /// </summary>
    public FamilyPaperSize(
        string family,
        string token,
        FamilyPaperSizeEntry entry,
        FamilyPaperSize? landscape)
    {
        Family = family;
        Token = token;
        // A duplicate is classed under its counterpart's token, so both orientations group as one
        // size.
        SizeClass = landscape?.Token ?? token;
        PaperSizeValue = entry.PaperSizeValue;
        EnumName = entry.EnumName;
        StockFormatFile = entry.StockFormatFile;
        // Width and height are swapped from the counterpart, and the entry's own dimensions are
        // ignored. A 420 × 297 mm landscape gives 297 × 420 mm here.
        WidthMetres = landscape?.HeightMetres
            ?? Metres(family, token, "width", entry.WidthIn, entry.WidthMm);
        HeightMetres = landscape?.WidthMetres
            ?? Metres(family, token, "height", entry.HeightIn, entry.HeightMm);
    }

    public string Family { get; }

    /// <summary>The token the table names the size by.</summary>
    public string Token { get; }

    /// <summary>
    /// The token of the size this one duplicates in the other orientation, or its
    /// own token when it duplicates none.
    /// </summary>
    public string SizeClass { get; }

    /// <summary>
    /// Copied from the table entry unchanged, even for a duplicate.
    /// </summary>
    public int PaperSizeValue { get; }

    public string EnumName { get; }

    public string StockFormatFile { get; }

    /// <summary>
    /// In the resolved orientation: a duplicate takes its counterpart's values,
    /// swapped.
    /// </summary>
    public double WidthMetres { get; }

    public double HeightMetres { get; }

    public double WidthMm => WidthMetres * MmPerMetre;

    public double HeightMm => HeightMetres * MmPerMetre;

    /// <summary>
    /// True in the length-above-width orientation.
    /// </summary>
    public bool IsPortrait => HeightMetres > WidthMetres;

    /// <summary>False for the duplicates that stand in for another token's size.</summary>
    public bool IsItsOwnClass => string.Equals(SizeClass, Token, StringComparison.Ordinal);

    /// <summary>
    /// Ordinal and case-sensitive, so only the exact UserDefinedEnumName matches.
    /// </summary>
    public bool IsUserDefined => string.Equals(EnumName, UserDefinedEnumName, StringComparison.Ordinal);

    /// <summary>
    /// Inches win when an entry states both units. Millimetres are used only when inches are
    /// absent.
    /// </summary>
    private static double Metres(string family, string token, string side, double? inches, double? mm)
    {
        if (inches is double value)
            return value * MetresPerInch;
        if (mm is double millimetres)
            return millimetres / MmPerMetre;
        // A size with neither unit fails at construction, so every instance has both dimensions.
        throw new InvalidOperationException(
            $"Paper size '{token}' in the {family} family table states neither {side}In nor {side}Mm.");
    }
}
