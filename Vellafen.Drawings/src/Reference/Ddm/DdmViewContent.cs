using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The comparison both halves of <see cref="DdmConformance"/> use to ask, for a view a
/// reference shows, whether its drawing is of that view at all: by the size of what it
/// draws, how many edges it draws, and whether it stays on the sheet.
/// </summary>
public static class DdmViewContent
{
    /// <summary>
    /// How far the width or the height of two drawings may differ, in metres, and still be
    /// read as the same view.
    /// </summary>
    public const double ExtentToleranceM = 0.002;

    /// <summary>
    /// How far, in metres, a drawing may reach past the sheet's edge before it counts as
    /// running off the sheet.
    /// </summary>
    public const double SheetEdgeToleranceM = 0.0005;

    /// <summary>
    /// How many times the other's drawn edge count one may reach before the two are read as two shapes.
    /// </summary>
    public const double EdgeCountFactor = 2.0;

    /// <summary>The reason given for a view whose drawing could not be read back.</summary>
    public const string Unread = "what it draws could not be read back, so it is not shown to match the reference";

    /// <param name="drawn">One view's readback geometry.</param>
    /// <returns>Whether the reading says where the geometry lies on the sheet; a reading without the box says nothing.</returns>
    public static bool Comparable(DdmPolylineSet? drawn)
    {
        // A missing reading and a reading without a box both give false.
        var box = drawn?.BboxSheetM;

        // Only a box of exactly four values gives a position on the sheet. Anything else leaves
        // the view uncompared.
        return box is not null && box.Length == BoxValues;
    }

    /// <summary>
    /// Whether a view's drawing carries any annotation of the kinds in <see cref="CarriedKinds"/>.
    /// </summary>
    public static bool Carries(DdmViewAnnotations drawn) =>
        CarriedKinds.Any(kind => kind.Count(drawn) > 0);

    /// <summary>
    /// Whether two drawn geometries are not one drawing of the same view, and why —
    /// <see langword="null"/> when they spread across the same extent, neither draws more than
    /// <see cref="EdgeCountFactor"/> times the other's edges, and the drawing stays on the sheet
    /// wherever the reference does.
    /// </summary>
    public static string? Difference(DdmPolylineSet reference, DdmPolylineSet drawn, double sheetWidthM, double sheetHeightM)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(drawn);

        if (reference.BboxSheetM?.Length is not BoxValues or null)
        {
            throw new ArgumentException("both views must record where on the sheet they draw");
        }

        if (drawn.BboxSheetM?.Length is not BoxValues)
        {
            throw new ArgumentException("both views must record where on the sheet they draw");
        }

        var wanted = reference.BboxSheetM;
        var got = drawn.BboxSheetM;
        var reasons = new List<string>();

        // A size miss and an edge-count miss share one reason, and that reason states both
        // numbers.
        if (OtherExtent(wanted, got) || OtherEdgeCount(reference.Entities.Count, drawn.Entities.Count))
        {
            reasons.Add(
                $"it draws {drawn.Entities.Count} edge(s) across {Size(got)} where the reference draws {reference.Entities.Count} across {Size(wanted)}");
        }

        // Running off the sheet is held against the drawing only when the reference stays on it.
        // When both overhang, no reason is given.
        if (Overhang(got, sheetWidthM, sheetHeightM) is { } off && Overhang(wanted, sheetWidthM, sheetHeightM) is null)
        {
            reasons.Add($"it runs {Millimetres(off)} mm off the sheet, where the reference stays on it");
        }

        return Joined(reasons);
    }

    /// <summary>
    /// Whether the one view drew a different number of annotations of a kind than the other,
    /// and why — <see langword="null"/> when every kind in <see cref="CarriedKinds"/> counts alike.
    /// </summary>
    public static string? CarriedDifference(DdmViewAnnotations reference, DdmViewAnnotations drawn)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(drawn);

        // The reasons follow the order of CarriedKinds, and only kinds whose counts differ are
        // named.
        var reasons = CarriedKinds
            .Select(kind => (kind.Noun, Wanted: kind.Count(reference), Shown: kind.Count(drawn)))
            .Where(count => count.Wanted != count.Shown)
            .Select(count => $"it shows {count.Shown} {count.Noun} where the reference shows {count.Wanted}")
            .ToList();

        return Joined(reasons);
    }

    /// <summary>The reasons, or <see langword="null"/> when there are none.</summary>
    public static string? Joined(IEnumerable<string?> reasons)
    {
        var joined = reasons.OfType<string>().ToList();

        // No reasons gives null, which callers read as a match. Null entries are dropped before
        // joining.
        return joined.Count is 0 ? null : string.Join(Separator, joined);
    }

    /// <summary>How many symbols of a kind the view drew.</summary>
    private static int SymbolsOf(DdmViewAnnotations drawn, string kind) =>
        drawn.Symbols.Count(symbol => string.Equals(symbol.Kind, kind, StringComparison.Ordinal));

    /// <summary>
    /// The annotation kinds <see cref="CarriedDifference"/> holds each view to reaching
    /// alike, the kinds <see cref="Carries"/> weighs, in the order a miss names its counts.
    /// </summary>
    public static IReadOnlyList<DdmCarriedKind> CarriedKinds { get; } =
    [
        new("CenterMarkStyles", null, "centre mark(s)", drawn => drawn.CenterMarks.Sum(mark => mark.Count)),
        new("HatchStyles", null, "hatch(es)", drawn => drawn.Hatches.Sum(hatch => hatch.Count)),
        new("Symbols", "cosmetic_thread", "cosmetic thread(s)", drawn => SymbolsOf(drawn, "cosmetic_thread")),
        new("Symbols", "dowel_symbol", "dowel pin symbol(s)", drawn => SymbolsOf(drawn, "dowel_symbol")),
    ];

    /// <summary>
    /// Width and height are checked separately. Widths of 0.100 and 0.1025 m differ by 0.0025,
    /// which is past the 0.002 allowance.
    /// </summary>
    private static bool OtherExtent(double[] wanted, double[] got) =>
        Math.Abs(Width(got) - Width(wanted)) > ExtentToleranceM
        || Math.Abs(Height(got) - Height(wanted)) > ExtentToleranceM;

    /// <summary>
    /// The edge counts 10 and 21 differ (21 &gt; 20), while 10 and 20 do not. With a count of zero,
    /// any drawn edge at all differs, and two zero counts agree.
    /// </summary>
    private static bool OtherEdgeCount(int wanted, int got) =>
        Math.Max(wanted, got) > EdgeCountFactor * Math.Min(wanted, got);

    /// <returns>How far off the sheet the readback box reaches, <see langword="null"/> when it does not, or when the sheet is not known.</returns>
    private static double? Overhang(double[] box, double sheetWidthM, double sheetHeightM)
    {
        // A zero or negative sheet size means the sheet is not known, so no overhang is reported.
        if (sheetWidthM <= 0 || sheetHeightM <= 0)
        {
            return null;
        }

        // The largest reach past any edge, with the box as min x, min y, max x, max y. On a 0.297
        // x 0.21 m sheet, the box [-0.001, 0, 0.2, 0.1] gives 0.001 m. That is more than 0.0005,
        // so the message reads 1 mm.
        var past = new[] { -box[0], -box[1], box[2] - sheetWidthM, box[3] - sheetHeightM }.Max();

        return past > SheetEdgeToleranceM ? past : null;
    }

    private static double Width(double[] box) => box[2] - box[0];

    private static double Height(double[] box) => box[3] - box[1];

    private static string Size(double[] box) => $"{Millimetres(Width(box))} x {Millimetres(Height(box))} mm";

    /// <summary>
    /// The invariant culture keeps a point as the decimal mark. "0.#" keeps at most one decimal, so
    /// 0.00125 m reads 1.3 mm.
    /// </summary>
    private static string Millimetres(double metres) => (metres * MetresToMillimetres).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The four values of an axis-aligned box, as both readbacks carry it.</summary>
    private const int BoxValues = 4;

    /// <summary>The scale between the models' metres and a drawing's millimetres.</summary>
    private const double MetresToMillimetres = 1000d;

    /// <summary>What the reasons are joined with.</summary>
    private const string Separator = "; ";
}

/// <summary>
/// One annotation kind <see cref="DdmViewContent.CarriedDifference"/> holds a view to on its own: the
/// model line records of the kind, with the noun its miss names.
/// </summary>
public sealed record DdmCarriedKind(
    string Member,
    string? Kind,
    string Noun,
    Func<DdmViewAnnotations, int> Count);
