using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A lapméretek, a lapkoordináták és a méretarányok közös számításai.
/// </summary>
public static class SheetGeometry
{
    /// <summary>Az ANSI méretosztály-tokenek előtagja, amelyet a kanonikus alak elhagy.</summary>
    private const string AnsiPrefix = "ANSI_";

    /// <summary>Egy koordináta-pont tömb-alakjának mérete: ( x ; y ).</summary>
    public const int PointCoordinates = 2;

    /// <summary>Az arány szöveges alakjának elválasztója.</summary>
    private const string RatioSeparator = ":";

    /// <summary>Egy aránytag szöveges formátuma.</summary>
    private const string RatioPartFormat = "0.###";

    /// <summary>A mért lapméret és a táblázati papírméret közti tűrés méterben.</summary>
    public const double MeasuredSizeToleranceMetres = 0.002;

    /// <summary>A normalizált lapkoordináták alsó határa.</summary>
    public const double SheetStart = 0d;

    /// <summary>A normalizált lapkoordináták felső határa.</summary>
    public const double SheetEnd = 1d;

    /// <summary>A normalizált lapkoordináták kerekítésének tizedesjegyei.</summary>
    public const int NormalizedDecimals = 5;

    /// <summary>A lap méretarányának egyezési tűrése.</summary>
    public const double RatioMatchTolerance = 0.001;

    /// <summary>
    /// A <see cref="ToRatio"/> által keresett arány nevezőjének felső határa.
    /// </summary>
    public const int MaxScaleDenominator = 100;

    /// <summary>
    /// A pontos arány-egyezés tűrése a <see cref="ToRatio"/> keresésében.
    /// </summary>
    public const double RatioExactTolerance = 1e-6;

    /// <summary>
    /// Az alapértelmezett családtábla alapértelmezett lapméret-tokenje.
    /// </summary>
    public static string DefaultSizeToken =>
        FamilyTables.Default.Text(FamilyClauses.SheetDefaultSize);

    /// <summary>
    /// A token családtáblájának lapméret-sorrendje. Ha a token nem a saját méretosztálya
    /// (pl. más tájolású alak), a sorrendben a méretosztálya helyére a token kerül.
    /// </summary>
    public static IReadOnlyList<string> LadderFor(string sizeToken)
    {
        // A leading "ANSI_" and surrounding whitespace are stripped, so "ANSI_B" and "B" look up
        // the same table.
        var canonical = Canonical(sizeToken);
        var owner = FamilyTables.OwnerOf(canonical);
        var classes = owner.Texts(FamilyClauses.SheetSizeLadder);
        var named = FamilyTables.PaperSize(canonical);
        // With no other-orientation form the ladder is returned unchanged.
        if (named == null || named.IsItsOwnClass)
        {
            return classes;
        }

        var portrait = named.SizeClass;
        // Only the rung equal to the token's size class is swapped, keeping the ladder order and
        // length.
        return classes.Select(rung => string.Equals(rung, portrait, StringComparison.OrdinalIgnoreCase) ? named.Token : rung).ToList();
    }

    /// <summary>
    /// A rajzszabványhoz tartozó családtábla alapértelmezett lapméret-tokenje.
    /// </summary>
    public static string DefaultSizeTokenFor(string draftingStandard) =>
        FamilyTables.ForDraftingStandard(draftingStandard).Text(FamilyClauses.SheetDefaultSize);

    /// <summary>
    /// A token papírmérete; ismeretlen tokennél az alapértelmezett méret.
    /// </summary>
    /// <exception cref="InvalidOperationException">Az alapértelmezett méret sem ismert.</exception>
    public static FamilyPaperSize Resolve(string sizeToken) =>
        FamilyTables.PaperSize(Canonical(sizeToken))
            ?? FamilyTables.PaperSize(DefaultSizeToken)
            ?? throw new InvalidOperationException(
                $"The ASME family table declares no paper size '{DefaultSizeToken}'.");

    /// <summary>
    /// A <see cref="Resolve"/> méretei mm-ben (szélesség, magasság).
    /// </summary>
    /// <exception cref="InvalidOperationException">Lásd <see cref="Resolve"/>.</exception>
    public static (double WidthMm, double HeightMm) ResolveMm(string sizeToken)
    {
        // May throw when neither the token nor the default size is known.
        var size = Resolve(sizeToken);
        return (size.WidthMm, size.HeightMm);
    }

    /// <summary>
    /// Ismert méret-token-e.
    /// </summary>
    public static bool IsKnownToken(string sizeToken) =>
        FamilyTables.PaperSize(Canonical(sizeToken)) != null;

    /// <summary>
    /// A token méretosztálya; ismeretlen tokennél maga a token.
    /// </summary>
    public static string SizeClassOf(string sizeToken) =>
        FamilyTables.PaperSize(Canonical(sizeToken))?.SizeClass ?? sizeToken;

    /// <summary>
    /// A méretosztályok tokenjei a családtábla sorrendjében.
    /// </summary>
    public static IReadOnlyList<string> SizeClasses =>
        FamilyTables.PaperSizes.Where(size => size.IsItsOwnClass).Select(size => size.Token).ToList();

    /// <summary>
    /// A <paramref name="sizeClass"/> méretosztály <paramref name="orientation"/> tájolású,
    /// gyári formátumfájllal rendelkező alakja; ha nincs ilyen, az ismert token maga,
    /// ismeretlen tokennél a bemenet.
    /// </summary>
    public static string Oriented(string sizeClass, string orientation)
    {
        // An unknown token comes back as given, without the ANSI prefix being stripped.
        var named = FamilyTables.PaperSize(Canonical(sizeClass));
        if (named == null)
        {
            return sizeClass;
        }

        var portrait = SheetOrientations.IsPortrait(orientation);
        // Prefers a same-class size in the wanted orientation that has a stock format file;
        // otherwise the known token's own form.
        return FamilyTables.PaperSizes
            .FirstOrDefault(size =>
                string.Equals(size.SizeClass, named.SizeClass, StringComparison.Ordinal)
                && size.IsPortrait == portrait
                && size.StockFormatFile != null)?
            .Token ?? named.Token;
    }

    /// <summary>
    /// A papír-enum névhez tartozó méret-token, vagy null.
    /// </summary>
    public static string? TokenForPaperEnum(string paperEnum) =>
        FamilyTables.PaperSizeForEnum(paperEnum)?.Token;

    /// <summary>
    /// A méret-tokenhez tartozó papír-enum név; ismeretlen tokennél a felhasználói méret.
    /// </summary>
    public static string PaperEnumFor(string sizeToken) => FamilyTables.PaperSize(Canonical(sizeToken))?.EnumName ?? "swDwgPapersUserDefined";

    /// <summary>
    /// Ha a két token ugyanabba a méretosztályba tartozik, a <paramref name="paper"/> tokenje,
    /// egyébként a <paramref name="sizeToken"/>.
    /// </summary>
    public static string TurnedLike(string sizeToken, string paper)
    {
        var turned = FamilyTables.PaperSize(Canonical(sizeToken));
        // The second lookup is skipped when the first token is unknown, which also keeps turned
        // non-null in the test below.
        var other = turned == null ? null : FamilyTables.PaperSize(Canonical(paper));
        if (other != null && string.Equals(turned.SizeClass, other.SizeClass, StringComparison.Ordinal))
        {
            return other.Token;
        }

        return sizeToken;
    }

    /// <summary>
    /// A mért lapmérethez tűrésen belül illeszkedő méret-token, bármelyik tájolásban; különben null.
    /// </summary>
    public static string TokenForMeasured(double widthMetres, double heightMetres)
    {
        // Non-positive measurements never match any size.
        if (widthMetres <= 0 || heightMetres <= 0)
        {
            return null;
        }

        // The measured orientation is tried first over all sizes, so a size matching as given wins
        // over one matching only when rotated.
        var token = FamilyTables.PaperSizes
            .FirstOrDefault(size => Measures(size, widthMetres, heightMetres))?.Token;
        return token ?? FamilyTables.PaperSizes
            .FirstOrDefault(size => Measures(size, heightMetres, widthMetres))?.Token;
    }

    private static bool Measures(FamilyPaperSize size, double widthMetres, double heightMetres)
        => Math.Abs(size.WidthMetres - widthMetres) <= MeasuredSizeToleranceMetres
            && Math.Abs(size.HeightMetres - heightMetres) <= MeasuredSizeToleranceMetres;

    private static string Canonical(string sizeToken)
    {
        var trimmed = (sizeToken ?? "").Trim();
        return trimmed.StartsWith(AnsiPrefix, StringComparison.OrdinalIgnoreCase)
            ? trimmed.Substring(AnsiPrefix.Length)
            : trimmed;
    }

    /// <summary>
    /// Egy normalizált frakció (0..1) a lapon belül van-e, a határokat is beleértve.
    /// </summary>
    public static bool IsOnSheet(double fraction) => fraction >= SheetStart && fraction <= SheetEnd;

    /// <summary>
    /// Coordinates outside 0..1 are clamped first, so the result always lies on the sheet; an x of
    /// 1.2 becomes the full width.
    /// </summary>
    public static (double X, double Y) ToSheetMetres(double[] normalized, double sheetWidthMetres, double sheetHeightMetres)
    {
        if (normalized == null || normalized.Length < PointCoordinates)
        {
            throw new ArgumentException($"normalized position must carry [x, y]", nameof(normalized));
        }

        var x = Clamp01(normalized[0]);
        var y = Clamp01(normalized[1]);
        return (x * sheetWidthMetres, y * sheetHeightMetres);
    }

    /// <summary>
    /// Unlike ToSheetMetres, the result is not clamped, so a point off the sheet gives a fraction
    /// outside 0..1.
    /// </summary>
    public static double[] ToNormalized(double xMetres, double yMetres, double sheetWidthMetres, double sheetHeightMetres)
    {
        if (sheetWidthMetres <= 0 || sheetHeightMetres <= 0)
        {
            throw new ArgumentException("sheet dimensions must be positive");
        }

        return new[] { xMetres / sheetWidthMetres, yMetres / sheetHeightMetres };
    }

    /// <summary>
    /// Milliméteres lappont normalizált alakja, <see cref="NormalizedDecimals"/> tizedesjegyre kerekítve.
    /// </summary>
    public static double[] NormalizedOfMm(double xMm, double yMm, double sheetWidthMm, double sheetHeightMm)
    {
        if (sheetWidthMm <= 0 || sheetHeightMm <= 0)
        {
            throw new ArgumentException("sheet dimensions must be positive");
        }

        // Example: 105 mm on a 297 mm wide sheet gives 0.35354 after rounding to five decimals.
        return new[] { Math.Round(xMm / sheetWidthMm, NormalizedDecimals), Math.Round(yMm / sheetHeightMm, NormalizedDecimals) };
    }

    /// <summary>
    /// Milliméteres lappont (x, y) normalizált alakja.
    /// </summary>
    public static double[] Normalized(double[] point, double sheetWidthMm, double sheetHeightMm)
        => NormalizedOfMm(point[0], point[1], sheetWidthMm, sheetHeightMm);

    /// <summary>
    /// A lap méretaránya a <paramref name="sheetProperties"/> 2. (számláló) és 3. (nevező)
    /// eleméből, vagy null.
    /// </summary>
    public static double? RatioOf(double[]? sheetProperties)
        => sheetProperties is { Length: > 3 } p ? Ratio(p[2], p[3]) : null;

    /// <summary>
    /// A lap méretarányának szöveges alakja (pl. <c>1:2</c>), vagy null.
    /// </summary>
    public static string? RatioText(double[]? sheetProperties)
        => sheetProperties is { Length: > 3 } p ? RatioText(p[2], p[3]) : null;

    /// <summary>
    /// <c>numerator:denominator</c> szöveges alakban, vagy null, ha bármelyik hiányzik.
    /// </summary>
    public static string? RatioText(double? numerator, double? denominator)
    {
        // No zero check here: 1:0 is still formatted, unlike Ratio.
        if (numerator is not double n || denominator is not double d)
        {
            return null;
        }

        // Example: 1 and 2.5 give "1:2.5"; invariant culture keeps the decimal a point in any
        // locale.
        return RatioPart(n) + RatioSeparator + RatioPart(d);
    }

    private static string RatioPart(double value)
        => value.ToString(RatioPartFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// <c>numerator/denominator</c>, vagy null, ha bármelyik hiányzik vagy a nevező nulla.
    /// </summary>
    public static double? Ratio(double? numerator, double? denominator)
    {
        if (numerator is not double n || denominator is not double d || d == 0)
        {
            return null;
        }

        return n / d;
    }

    /// <summary>
    /// A két méretarány relatív tűrésen belül egyezik-e.
    /// </summary>
    public static bool SameScale(double a, double b)
        => Math.Abs(a - b) <= Math.Max(a, b) * RatioMatchTolerance;

    /// <summary>
    /// A <paramref name="sheetProperties"/> méretaránya tűrésen belül egyezik-e a megadott aránnyal.
    /// </summary>
    public static bool MatchesRatio(double[]? sheetProperties, int numerator, int denominator)
        => denominator != 0
            && RatioOf(sheetProperties) is double ratio
            && Math.Abs(ratio - numerator / (double)denominator) <= RatioMatchTolerance;

    /// <summary>
    /// Tizedes méretarány egész arányként: a legkisebb pontos nevezővel, ennek hiányában
    /// kerekített <c>n:1</c> vagy <c>1:n</c> alakban; nem pozitív értékre <c>1:1</c>.
    /// </summary>
    public static (int Numerator, int Denominator) ToRatio(double scaleDecimal)
    {
        // Zero, negative and NaN-free non-positive input give 1:1 without searching.
        if (scaleDecimal <= 0)
        {
            return (1, 1);
        }

        // The smallest denominator wins: 0.5 gives 1:2 at denominator 2 before 2:4 could arise.
        for (var denominator = 1; denominator <= MaxScaleDenominator; denominator++)
        {
            var numerator = scaleDecimal * denominator;
            var rounded = (int)Math.Round(numerator);
            // rounded >= 1 skips denominators too small to give a whole numerator, e.g. 0.25 at
            // denominator 1.
            if (rounded >= 1 && Math.Abs(numerator - rounded) <= RatioExactTolerance)
            {
                return (rounded, denominator);
            }
        }

        // Fallback when no denominator up to 100 is exact: 0.0037 becomes 1:270, 3.7 becomes 4:1.
        return scaleDecimal >= 1
            ? (Math.Max((int)Math.Round(scaleDecimal), 1), 1)
            : (1, Math.Max((int)Math.Round(1.0 / scaleDecimal), 1));
    }

    private static double Clamp01(double v) => Math.Max(SheetStart, Math.Min(SheetEnd, v));
}
