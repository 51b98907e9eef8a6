using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The studio's resolution policy in one place: what the synthesized formats publish as the
/// drawable area and the title block, and what an ingested drawing's own notes make the truth.
/// ONE implementation, used by both the interop path and the generation path — a per-path relocation the
/// drawing's own format overruled, which is exactly why the initial
/// implementation never saw the two paths share one policy.
/// </summary>
/// <remarks>
/// Resolution order. A generated drawing is its format made authoritative and nothing else,
/// even where the synthesized format and the learned profile agree — the two come from the
/// same measurements, so agreement proves nothing and disagreement is the studio's own
/// invention:
///   1. the drawing's own format-owned boxes, when its own notes measure it;
///   2. the stock format's own published geometry — the authored A3 drawable area, published
///      by the formats from the real template — when the drawing carries none OF ITS OWN;
///   3. the learned studio keep-outs the planner actually resolved, never the raw plan meters,
///      and only where nothing authored stands;
///   4. the metre-derived generation safe area for a non-stock sheet, which no format knows.
/// A drawn FORMAT ruling is one more measurement that returns its border too: when the drawing's
/// notes carry no coordinates, the ruled border is the reference's own drawing area, which is what
/// keeps a glossary, BOM or title on a MiniDrawingFormat from landing where it overlaps that drawing
/// — measured on cli-M test assembly3, whose 100 mm sheet tested the handoff three millimetres away
/// from the line it stops at. Its blocks sit
/// INSIDE the border — the block bands live in the reference's own coordinate window — and the
/// drawing-area computation measures the box extent rather than assuming the corner is the
/// origin. In inches a box at (0.25,0.29) through (10.00,2.75) is a 9.75 x 2.46 in block that
/// a left/bottom assumption placed 1.95 in ABOVE the sheet.
/// </remarks>
public static class DrawableAreaResolver
{
    public const string TitleBlockKind = "title_block";

    /// <summary>
    /// Everything the two generation paths used to resolve separately. The stock format's
    /// own published geometry (A3 drawable area, title block) rides before the learned
    /// studio keep-outs on BOTH paths now: the same change the interop path got for A3,
    /// and what kept an A2 glossary straight from overlapping the non-stock title block.
    /// </summary>
    public readonly struct Result
    {
        /// <summary>True when the sheet format is a STOCK format this studio publishes.</summary>
        public bool StockFormat { get; init; }
        /// <summary>
        /// The stock format's dimensioning safe area; null when the format is not a stock one.
        /// </summary>
        public SheetFormatCatalog.Zone? StockSafeArea { get; init; }
        /// <summary>The issued title-block note zone — the stock format's own, else the learned band.</summary>
        public SheetFormatCatalog.Zone? TitleBlockNoteZone { get; init; }
        /// <summary>The drawing's own format-note boxes, normalized, for the measured fallback.</summary>
        public List<double[]>? FormatBandBoxes { get; init; }
        /// <summary>
        /// The authored format-owned footprint — title zone plus border bands — in sheet
        /// fractions. This is the drawing's OWN authored chrome — the structural occupied block
        /// reserved out of the drawable area.
        /// </summary>
        public SheetFormatCatalog.Zone? TitleBlockUnion { get; init; }
        /// <summary>Where new views and notes may draw, in sheet fractions.</summary>
        public SheetFormatCatalog.Zone DrawableArea { get; init; }
        /// <summary>True when the drawable area came from AUTHORED truth (a stock format's
        /// safe area, the drawing's own format boxes, or a drawn format ruling), not a
        /// caller fallback.</summary>
        public bool HasBorderTruth { get; init; }
        /// <summary>The paper-size token the drawable area was resolved for ("A3", …).</summary>
        public string SizeToken { get; init; }
        /// <summary>The drawn FORMAT ruling the drawable area was read from, normalized to sheet
        /// fractions with the margin line as those lines actually lie — the authority the
        /// ruling-derived placement test measures occupied bands against, so it and this
        /// resolver cannot disagree about where the drawing area ends. Null when the sheet
        /// carries no format ruling, which is every synthesized format and any sheet whose notes
        /// and geometry were both refused as metadata.</summary>
        public FormatRuling? Ruling { get; init; }

        /// <summary>
        /// Every sheet-format occupied region in normalized, left-to-right, bottom-to-top bounds —
        /// the shared ContentClassifier's format-region input, carrying the title block and
        /// the non-overlapping right-hand restrictions boxes the drawn ruling exposed.
        /// </summary>
        public IReadOnlyList<double[]> FormatRegions => (TitleBlockUnion is { } z
                ? [new[] { z.Left, z.Bottom, z.Right, z.Top }]
                : Array.Empty<double[]>()).Concat(Ruling?.Blocks ?? Array.Empty<double[]>()).ToList();
    }

    /// <summary>
    /// Resolves the drawable area, the title-block band and the format's own boxes for a
    /// drawing's layout snapshot, stock format first.
    /// </summary>
    public static Result Resolve(DrawingLayoutSnapshot snapshot, DrawingPlan? plan)
    {
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
        // A format counts as stock only when the sheet came from the generic fallback tier and its
        // format name is a stock one; either alone is not enough.
        var stockFormat = string.Equals(snapshot.Sheet.TemplateTier, "vellafen_generic_fallback",
                              StringComparison.OrdinalIgnoreCase)
                          && SheetFormatCatalog.IsStockFormatName(snapshot.Sheet.FormatTemplateName);
        // The plan's first sheet size wins over the measured sheet size; the measured size is used
        // only when the plan has no sheets or no size.
        var sizeToken = plan?.Sheets.FirstOrDefault()?.Size
                        ?? SheetGeometry.TokenForMeasured(snapshot.Sheet.WidthMetres, snapshot.Sheet.HeightMetres);
        SheetFormatCatalog.Zone? stockSafeArea = stockFormat ? SheetFormatCatalog.SafeArea(sizeToken) : null;
        var issued = LearnedOrStockBand(stockFormat, sizeToken, plan);
        // The format's own note boxes are gathered only when no stock or learned band was issued;
        // otherwise FormatBandBoxes stays null and no longer counts toward border truth.
        var formatBandBoxes = issued == null
            ? FormatBandBoxes(snapshot, sizeToken, MayBelongToTheFormat)
            : null;
        // On a stock sheet, only notes positively marked as sheet-format notes are measured, and
        // that measured band takes precedence over the stock title zone.
        var ownBand = stockFormat
            ? MeasuredBand(FormatBandBoxes(snapshot, sizeToken, BelongsToTheFormat), sizeToken)
            : null;
        // Union order: the stock sheet's measured band, then the issued band, then the band
        // measured from notes that may belong to the format.
        var titleBlockUnion = ownBand ?? issued ?? MeasuredBand(formatBandBoxes, sizeToken);
        var ruling = FormatRuling.Of(snapshot.Sheet.FormatRulesM, snapshot.Sheet.WidthMetres,
            snapshot.Sheet.HeightMetres)?.Normalized();
        // Any one source of authored geometry is enough; a ruling alone counts even on a sheet
        // with no format notes.
        var hasBorderTruth = stockFormat
                             || formatBandBoxes is { Count: > 0 }
                             || issued.HasValue
                             || ruling != null;
        return new Result
        {
            StockFormat = stockFormat,
            StockSafeArea = stockSafeArea,
            TitleBlockNoteZone = issued,
            FormatBandBoxes = formatBandBoxes,
            TitleBlockUnion = titleBlockUnion,
            DrawableArea = ruling is { Border: var border }
                ? new SheetFormatCatalog.Zone(border[0], border[1], border[2], border[3])
                : SheetFormatCatalog.SafeArea(sizeToken),
            HasBorderTruth = hasBorderTruth,
            SizeToken = sizeToken,
            Ruling = ruling,
        };
    }

    /// <summary>
    /// Resolves the title-block keep-out, stock format first. This is why PLANE generation no
    /// longer stops short of interop's A3 geometry: neither the debug_assembly plan nor the
    /// precedent (for a drawing of a FILE, none at all) carries a keep-out, so the generation
    /// path volunteered <paramref name="formatNoteBoxesNormalized"/> instead and an A2 title
    /// block ended up embedded in the GA view.
    /// </summary>
    public static SheetFormatCatalog.Zone? TitleBlockBand(
        bool stockFormat,
        string sizeToken,
        DrawingPlan? plan,
        IReadOnlyList<double[]>? formatNoteBoxesNormalized)
    {
        // A stock or learned band is returned as is, without filtering against the safe area; only
        // caller-supplied boxes go through the filter.
        if (LearnedOrStockBand(stockFormat, sizeToken, plan) is { } issued) return issued;
        var own = NoteLayoutRepair.FilterBandBoxes(
            formatNoteBoxesNormalized ?? [], SheetFormatCatalog.SafeArea(sizeToken), bandTopNormalized: 0.4);
        return MeasuredBand(own, sizeToken);
    }

    private static SheetFormatCatalog.Zone? LearnedOrStockBand(
        bool stockFormat, string sizeToken, DrawingPlan? plan)
        => stockFormat
            ? SheetFormatCatalog.TitleBlockZone(sizeToken)
            : LearnedKeepOutZone(plan, TitleBlockKind);

    /// <summary>The drawing's own kept-out boxes folded into one band, the planner's
    /// way of measuring it.</summary>
    private static SheetFormatCatalog.Zone? MeasuredBand(
        IReadOnlyList<double[]>? bandBoxes, string sizeToken)
        => bandBoxes is not { Count: > 0 }
            ? null
            : NoteLayoutRepair.MeasureFormatContentBand(
                bandBoxes, SheetFormatCatalog.SafeArea(sizeToken), bandTopNormalized: 0.4);

    /// <summary>
    /// The STOCK format's dimensioning safe area — the one place the generation path
    /// used to fall back to the metre-derived margin FiveSheet.Generate would not pass
    /// through, so a reduced-sheet candidate's truth gate measured a different frame than the
    /// one it was built in (5 findings on the widest F-size candidates this host ever emits).
    /// </summary>
    public static SheetFormatCatalog.Zone GenerationDrawableArea(string sizeToken)
        => SheetFormatCatalog.SafeArea(sizeToken);

    /// <summary>
    /// <see cref="GenerationDrawableArea"/> in millimetres as left, bottom, right, top — the
    /// shape every generation call carries — so none of them can disagree with the format's
    /// own border.
    /// </summary>
    public static double[] GenerationDrawableRectMm(string sizeToken)
    {
        var area = GenerationDrawableArea(sizeToken);
        var (sheetW, sheetH) = SheetGeometry.ResolveMm(sizeToken);
        // Fractions scale by each axis separately: a left of 0.05 on a 420 mm wide sheet is 21 mm.
        return [area.Left * sheetW, area.Bottom * sheetH, area.Right * sheetW, area.Top * sheetH];
    }

    /// <summary>The border margin in metres a reduced candidate's gate expects views
    /// to stay inside.</summary>
    public static double BorderMarginMetres(string sizeToken, double sheetW)
    {
        // Only the left safe-area fraction is used, so this margin assumes the same margin on
        // every side.
        var sx = SheetFormatCatalog.SafeArea(sizeToken).Left;
        return sx * sheetW;
    }

    private static SheetFormatCatalog.Zone? LearnedKeepOutZone(DrawingPlan? plan, string kind)
    {
        var bbox = plan?.KeepOuts?.FirstOrDefault(
            k => string.Equals(k.Kind, kind, StringComparison.OrdinalIgnoreCase))?.NormalizedBbox;
        // A keep-out with fewer than four coordinates is treated as absent rather than throwing.
        return bbox is { Length: >= 4 } b ? new SheetFormatCatalog.Zone(b[0], b[1], b[2], b[3]) : null;
    }

    private static bool BelongsToTheFormat(NoteLayoutInfo note) => note.IsSheetFormatNote == true;

    /// <summary>True wherever the band could belong to the format — evidence either way;
    /// explicitly user instructions are the one thing that cannot be looked through.</summary>
    private static bool MayBelongToTheFormat(NoteLayoutInfo note) => note.IsSheetFormatNote != false;

    private static List<double[]>? FormatBandBoxes(
        DrawingLayoutSnapshot snapshot, string sizeToken,
        Func<NoteLayoutInfo, bool> ofTheFormat)
    {
        // Balloons are always excluded, and notes without a four-value extent are dropped.
        var raw = snapshot.Notes
            .Where(n => ofTheFormat(n) && n.IsBalloon != true)
            .Select(n => n.Extent)
            .OfType<double[]>()
            .Where(extent => extent.Length >= 4)
            .ToList();
        // Null rather than an empty list, so a sheet with no qualifying notes never counts as
        // border truth.
        if (raw.Count == 0) return null;
        // A title-block band is a sheet-area artifact: a band centroid still outside the safe
        // area after repair is a witness, not content.
        return NoteLayoutRepair.FilterBandBoxes(
            raw, SheetFormatCatalog.SafeArea(sizeToken), bandTopNormalized: 0.4);
    }
}
