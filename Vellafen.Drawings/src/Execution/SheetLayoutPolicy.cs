using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A lapon elhelyezett táblák és zónák elrendezési szabályai: a BOM-tábla horgonya és
/// fenntartott zónája, valamint a revíziós zónák.
/// </summary>
internal static class SheetLayoutPolicy
{
    /// <summary>
    /// A BOM-tábla alapértelmezett horgonya.
    /// </summary>
    public const swBOMConfigurationAnchorType_e DefaultTableAnchor = swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_BottomLeft;

    /// <summary>
    /// A jegyzetek távolsága méterben.
    /// </summary>
    public const double AnnotationStandoffMetres = 0.004;

    /// <summary>
    /// A táblahorgony normalizált bal határa.
    /// </summary>
    public const double TableAnchorLeftNormalized = 0.02;

    /// <summary>A táblahorgony normalizált alsó határa.</summary>
    public const double TableAnchorBottomNormalized = 0.05;

    /// <summary>A táblahorgony normalizált felső határa.</summary>
    public const double TableAnchorTopNormalized = 0.95;

    /// <summary>
    /// A formátumsáv normalizált felső határa.
    /// </summary>
    public const double FormatBandTopNormalized = 0.4;

    /// <summary>
    /// A horgony neve alapján a BOM-horgony: pontos enum-név, vagy a betűkre és számjegyekre
    /// szűkített teljes vagy rövid név (kis- és nagybetűtől függetlenül). Üres vagy ismeretlen
    /// névre a <see cref="DefaultTableAnchor"/>.
    /// </summary>
    public static swBOMConfigurationAnchorType_e ParseTableAnchor(string? name)
    {
        // Null or whitespace falls back to the default anchor.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return DefaultTableAnchor;
        }

        // Enum.TryParse also accepts numeric strings, so "2" parses as the enum value 2 if
        // defined.
        if (Enum.TryParse<swBOMConfigurationAnchorType_e>(trimmed, ignoreCase: true, out var exact))
        {
            return exact;
        }

        var compact = Compact(trimmed);
        foreach (var anchor in Enum.GetValues<swBOMConfigurationAnchorType_e>())
        {
            var fullName = anchor.ToString();
            // The short name is the part after the last underscore, e.g. "BottomLeft" from
            // "swBOMConfigurationAnchor_BottomLeft".
            var shortName = fullName[(fullName.LastIndexOf('_') + 1)..];
            // Comparing compacted forms lets "bottom-left" or "Bottom Left" match "BottomLeft".
            if (string.Equals(compact, Compact(shortName), StringComparison.OrdinalIgnoreCase)
                || string.Equals(compact, Compact(fullName), StringComparison.OrdinalIgnoreCase))
            {
                return anchor;
            }
        }

        return DefaultTableAnchor;
    }

    private static string Compact(string value)
        => new(value.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// A BOM-tábla tervezett fenntartott zónája (bal, alsó, jobb, felső); ha a terv nem ad
    /// négy elemű zónát, a <see cref="BomReservedZone"/>.
    /// </summary>
    public static SheetFormatCatalog.Zone BomZoneOf(BomTablePlan bom)
    {
        var zone = bom.ReservedZone;
        // A zone of any length other than four, or none, falls back to the default instead of
        // throwing.
        if (zone == null || zone.Length != 4)
        {
            return BomReservedZone;
        }

        // The plan's values are taken as given, in the order left, bottom, right, top, without
        // clamping.
        return new SheetFormatCatalog.Zone(zone[0], zone[1], zone[2], zone[3]);
    }

    /// <summary>A BOM-tábla alapértelmezett fenntartott zónája, normalizált lapkoordinátákban.</summary>
    public static readonly SheetFormatCatalog.Zone
        BomReservedZone = new(0d, 0d, 0.36d, 0.2d);

    /// <summary>
    /// A BOM-tábla normalizált bal alsó sarka: a táblahorgony határai, de legalább a
    /// biztonságos terület bal alsó sarka.
    /// </summary>
    public static double[] BomCorner(SheetFormatCatalog.Zone safe)
        => new[]
        {
            Math.Max(TableAnchorLeftNormalized, safe.Left),
            Math.Max(TableAnchorBottomNormalized, safe.Bottom),
        };

    /// <summary>
    /// A <see cref="BomCorner"/> a lapméretekből mért biztonságos területtel.
    /// </summary>
    public static double[] BomCornerOf(double sheetW, double sheetH)
        => BomCorner(SheetFormatCatalog.MeasuredSafeArea(sheetW, sheetH));

    /// <summary>
    /// A revíziós tábla normalizált bal felső sarka a lapméretekből mért biztonságos területen belül.
    /// </summary>
    public static double[] RevisionCornerOf(double sheetW, double sheetH)
    {
        // The corner is pulled inward to the safe area, but never above the 0.95 top limit or left
        // of the 0.02 limit.
        var safe = SheetFormatCatalog.MeasuredSafeArea(sheetW, sheetH);
        return new[]
        {
            Math.Max(TableAnchorLeftNormalized, safe.Left),
            Math.Min(TableAnchorTopNormalized, safe.Top),
        };
    }

    /// <summary>
    /// A zóna tömb-alakban: bal, alsó, jobb, felső.
    /// </summary>
    public static double[] Rect(in SheetFormatCatalog.Zone z) => new[] { z.Left, z.Bottom, z.Right, z.Top };

    /// <summary>
    /// A normalizált zóna méterben: bal, alsó, jobb, felső.
    /// </summary>
    /// <param name="z">A normalizált zóna.</param>
    /// <param name="sheetW">A lap szélessége.</param>
    /// <param name="sheetH">A lap magassága.</param>
    public static double[] MetresRect(in SheetFormatCatalog.Zone z, double sheetW, double sheetH)
        => new[] { z.Left * sheetW, z.Bottom * sheetH, z.Right * sheetW, z.Top * sheetH };

    /// <summary>
    /// A lap felső szélén húzódó revíziós sáv, normalizált lapkoordinátákban.
    /// </summary>
    public static readonly SheetFormatCatalog.Zone RevisionBandZone =
        new(0.55d, 0.93d, 1d, 1d);

    /// <summary>
    /// A lap bal alsó sarkában levő revíziós zóna, normalizált lapkoordinátákban.
    /// </summary>
    public static readonly SheetFormatCatalog.Zone RevisionCornerZone =
        new(0d, 0d, 0.36d, 0.12d);
}
