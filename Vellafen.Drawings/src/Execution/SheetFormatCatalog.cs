using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Maps paper-size tokens to sheet-relative keep-out and title-block zones and locates stock
/// .slddrt format files on disk.
/// </summary>
public static class SheetFormatCatalog
{
    /// <summary>
    /// Edges are fractions of the sheet (0..1), not metres, so one zone works for any sheet of that
    /// size.
    /// </summary>
    public readonly struct Zone
    {
        public Zone(double left, double bottom, double right, double top)
        {
            Left = left;
            Bottom = bottom;
            Right = right;
            Top = top;
        }

        public double Left { get; }
        public double Bottom { get; }
        public double Right { get; }
        public double Top { get; }
        /// <summary>
        /// Inclusive on all four edges, so a point exactly on the border counts as inside.
        /// </summary>
        public bool Contains(double x, double y) => x >= Left && x <= Right && y >= Bottom && y <= Top;
    }

    /// <summary>
    /// Uses the nominal paper dimensions for the token; MeasuredSafeArea uses the sheet's actual
    /// dimensions instead.
    /// </summary>
    public static Zone SafeArea(string sizeToken)
    {
        var size = SheetGeometry.Resolve(sizeToken);
        return SafeAreaOf(size.WidthMetres, size.HeightMetres, FamilyTables.For(size.Family));
    }

    /// Border-ring keep-out for any sheet, measured off the sheet's own dimensions, using the family
    /// that owns the size token nearest to the measured sheet.
    public static Zone MeasuredSafeArea(double widthMetres, double heightMetres)
        => SafeAreaOf(widthMetres, heightMetres, FamilyOfMeasured(widthMetres, heightMetres));

    public static Zone TitleBlockZone(string sizeToken)
    {
        var size = SheetGeometry.Resolve(sizeToken);
        // The safe area is resolved again from the token, so the band is anchored to the same
        // nominal sheet it is scaled against.
        return TitleBlockZoneOf(size.WidthMetres, size.HeightMetres, SafeArea(sizeToken), FamilyTables.For(size.Family));
    }

    public static Zone MeasuredTitleBlockZone(double widthMetres, double heightMetres)
        => TitleBlockZoneOf(widthMetres, heightMetres, MeasuredSafeArea(widthMetres, heightMetres), FamilyOfMeasured(widthMetres, heightMetres));

    private static FamilyTable FamilyOfMeasured(double widthMetres, double heightMetres)
        => FamilyTables.OwnerOf(SheetGeometry.TokenForMeasured(widthMetres, heightMetres));

    /// The keep-out <b>is</b> the border ring: SheetBorderMarginMm inset on every side of the
    /// sheet.  Fractions of the sheet, so consumers stay dimension-agnostic.
    private static Zone SafeAreaOf(double widthMetres, double heightMetres, FamilyTable family)
    {
        double inset = family.Metres(FamilyClauses.SheetBorderMarginMm);
        // Example: a 10 mm inset on a 0.420 m wide sheet gives fx = 0.010 / 0.420 ≈ 0.0238, so
        // Left ≈ 0.024 and Right ≈ 0.976.
        double fx = inset / widthMetres, fy = inset / heightMetres;
        return new Zone(fx, fy, 1 - fx, 1 - fy);
    }

    /// Title band, anchored to the bottom-right corner of the safe area: the family's title-block
    /// width and height are scaled by TitleBlockGrowthExponent against the sheet they were measured
    /// on, and each fraction is clamped to the safe area.
    private static Zone TitleBlockZoneOf(double widthMetres, double heightMetres, Zone safe, FamilyTable family)
    {
        // The family's band sizes are quoted for one reference sheet, so that sheet's dimensions
        // are the base the scaling is measured from.
        var measured = SheetGeometry.Resolve(family.Text(FamilyClauses.TitleBlockMeasuredOnSize));
        double exponent = family.Number(FamilyClauses.TitleBlockGrowthExponent);
        double width = ScaledBand(family.Metres(FamilyClauses.TitleBlockWidthMm), widthMetres, measured.WidthMetres, exponent);
        double height = ScaledBand(family.Metres(FamilyClauses.TitleBlockHeightMm), heightMetres, measured.HeightMetres, exponent);
        // Clamped so an oversized band on a small sheet never reaches past the border ring.
        double fractionWidth = Math.Min(width / widthMetres, safe.Right - safe.Left);
        double fractionHeight = Math.Min(height / heightMetres, safe.Top - safe.Bottom);
        // Right and bottom edges coincide with the safe area, so the band grows up and to the left
        // from that corner.
        return new Zone(safe.Right - fractionWidth, safe.Bottom, safe.Right, safe.Bottom + fractionHeight);
    }

    /// <summary>
    /// Example: a 180 mm band measured on a 0.297 m sheet, used on a 0.594 m sheet with exponent
    /// 0.5, becomes 180 × √2 ≈ 255 mm.
    /// </summary>
    private static double ScaledBand(double measuredBandM, double sheetExtentM, double measuredSheetExtentM, double exponent)
        => measuredSheetExtentM > 0 && sheetExtentM > 0
            ? measuredBandM * Math.Pow(sheetExtentM / measuredSheetExtentM, exponent)
            : measuredBandM; // keep the official band rather than scale against a degenerate sheet

    /// The stock drawing-format (.slddrt) file name that ships with a size, or null when the size
    /// has none.
    public static string? FormatFileNameFor(string sizeToken)
        => SheetGeometry.Resolve(sizeToken).StockFormatFile;

    /// True when SheetTemplateName is the empty/`*.drt` sentinel the flows carry for "no explicit
    /// format asked".
    public static bool IsMissingFormat(string? sheetTemplateName)
    {
        // Null and whitespace-only names count as missing, the same as an empty name.
        var name = (sheetTemplateName ?? "").Trim();
        return name.Length == 0 || string.Equals(name, "*.drt", StringComparison.OrdinalIgnoreCase);
    }

    /// True when a raw format string names a stock format file of any paper size (a path or a bare
    /// basename, with or without the .slddrt extension).  Blank names are not stock.
    public static bool IsStockFormatName(string? sheetTemplateName)
    {
        var name = (sheetTemplateName ?? "").Trim();
        if (name.Length == 0) return false;
        string baseName;
        // GetFileName can throw on malformed paths, so the raw string is used as the basename
        // instead.
        try { baseName = Path.GetFileName(name); } catch { baseName = name; }
        // Lets a bare basename without an extension still match the stock file names, which carry
        // .slddrt.
        if (!baseName.EndsWith(".slddrt", StringComparison.OrdinalIgnoreCase)) baseName += ".slddrt";
        return FamilyTables.PaperSizes.Any(size => string.Equals(size.StockFormatFile, baseName, StringComparison.OrdinalIgnoreCase));
    }

    /// True when a stock format name is exactly the stock format of the given size.
    public static bool StockFormatMatchesSize(string? sheetTemplateName, string sizeToken)
    {
        if (!IsStockFormatName(sheetTemplateName)) return false;
        string fileName;
        // Compares the name exactly as given, with no appended extension, so a stock basename
        // written without .slddrt never matches here.
        try { fileName = Path.GetFileName(sheetTemplateName) ?? ""; } catch { fileName = sheetTemplateName ?? ""; }
        return string.Equals(fileName, FormatFileNameFor(sizeToken), StringComparison.OrdinalIgnoreCase);
    }

    /// True when a sheet's measured width × height is within 2 mm of the size's paper.
    public static bool DimensionsMatch(double widthMetres, double heightMetres, FamilyPaperSize expected)
        => Math.Abs(widthMetres - expected.WidthMetres) <= 0.002 && Math.Abs(heightMetres - expected.HeightMetres) <= 0.002;

    /// Resolve the stock sheet-format file for a size: the first search directory that holds the
    /// size's format file by name, or null when the size has no stock format or none is found.
    public static string? FindStockFormatPath(string sizeToken, IEnumerable<string> searchDirs)
    {
        var fileName = FormatFileNameFor(sizeToken);
        if (fileName is null) return null;
        // Search order decides the winner; with DefaultSearchDirs the newest install and english
        // come first.
        return searchDirs.Select(dir => Path.Combine(dir, fileName)).FirstOrDefault(File.Exists);
    }

    /// Candidate format-search directories: every "SOLIDWORKS *" install under the common
    /// application data folder, newest first, and within each its language folders with english
    /// first.  Nonexistent folders are skipped silently.
    public static IEnumerable<string> DefaultSearchDirs()
    {
        string solidWorksRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLIDWORKS");
        if (!Directory.Exists(solidWorksRoot)) yield break;
        // This is a string sort, not a numeric one, so it is newest first only while the folder
        // names order correctly as text.
        foreach (var version in Directory.GetDirectories(solidWorksRoot, "SOLIDWORKS *").OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var langRoot = Path.Combine(version, "lang");
            if (!Directory.Exists(langRoot)) continue;
            // Key 0 puts english ahead of every other language folder; the rest follow
            // alphabetically.
            foreach (var lang in Directory.GetDirectories(langRoot).OrderBy(d => string.Equals(Path.GetFileName(d), "english", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var dir = Path.Combine(lang, "sheetformat");
                if (Directory.Exists(dir)) yield return dir;
            }
        }
    }
}
