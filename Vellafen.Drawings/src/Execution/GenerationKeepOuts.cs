using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Keep-out construction for placement and annotation: format bands,
/// revision strip, merged metre rectangles. Orchestration may call here;
/// SW placement itself stays in <see cref="SheetPopulationSession"/>.
/// </summary>
internal static class GenerationKeepOuts
{
    private const string TitleBlockKind = "title_block";
    public static readonly double AnnotationLaneReserveMetres = DrawingLayoutConstants.AnnotationLaneReserveMetres;

    /// <summary>
    /// The low strip along the bottom-left of the sheet that the revision
    /// history takes on a generated format. There is none when a stock
    /// format is attached.
    /// </summary>
    public static SheetFormatCatalog.Zone? RevisionStrip(bool stockFormatAttached)
    {
        // Zone is normalised: x from 0 to 0.58 and y from 0 to 0.10 of the sheet, so on a 0.42 by
        // 0.297 m sheet it spans about 0.244 by 0.030 m.
        return stockFormatAttached ? null : new SheetFormatCatalog.Zone(0, 0, 0.58, 0.10);
    }

    /// <summary>
    /// Worst-dimension envelope for flanking annotation rail safety,
    /// from the derived annotation policy (reference font height). It is
    /// zero when the plan places neither dimensions nor balloons.
    /// </summary>
    public static double ResolveAnnotationReserveMetres(DrawingPlan plan)
    {
        // Balloons alone still need the reserve even when the policy places no dimensions.
        if (plan.AnnotationPolicy is not { PlacesDimensions: true } && plan.Balloons == null)
        {
            return 0;
        }

        // A missing, zero or negative font height falls back to the default text height.
        var reserveFontHeight =
            plan.AnnotationPolicy?.DimensionFontHeightMm is > 0
                ? plan.AnnotationPolicy.DimensionFontHeightMm!.Value
                : AnnotationBandReserve.DefaultTextHeightMm;
        var flankOut = AnnotationBandReserve.FlankingDepthMm(
            null,
            0,
            AnnotationBandReserve.TextWidthMm(reserveFontHeight),
            AnnotationBandReserve.TextHeightMm(reserveFontHeight));
        return UnitConvert.MmToMeters(flankOut);
    }

    /// <summary>Title block band derived from the sheet's note boxes.</summary>
    public static SheetFormatCatalog.Zone? MeasuredTitleBlock(
        IModelDoc2 drawingModelDoc,
        bool stockFormatAttached,
        string sizeToken,
        DrawingPlan plan,
        double sheetW,
        double sheetH)
    {
        var notes = SheetNoteReader.CollectSheetNoteBoxesNormalized(drawingModelDoc, sheetW, sheetH);
        return DrawableAreaResolver.TitleBlockBand(stockFormatAttached, sizeToken, plan, notes);
    }

    /// <summary>Appends the format box to the keep-out rectangle list, when there is one.</summary>
    public static IReadOnlyList<double[]>? WithFormatBox(
        IReadOnlyList<double[]>? keepOuts,
        double[]? formatBox)
    {
        if (formatBox == null)
        {
            return keepOuts;
        }

        // Returns a new list, so the caller's keep-outs are not changed; a null list with a box
        // gives a one-item list.
        return (keepOuts ?? Array.Empty<double[]>()).Append(formatBox).ToList();
    }

    /// <summary>
    /// The placement contract, separate from keep-outs so the BOM zone can
    /// flag overlaps rather than be dropped by the placer's keep-out nudge.
    /// The title block comes from the measured band, or from the size's
    /// catalogue zone when nothing was measured.
    /// <para>
    /// <paramref name="formatRuling"/> is the ruled inner frame of a
    /// reference sheet. Its keep-outs come first. With a stock format
    /// attached, it stands in for the title-block keep-out. Otherwise the
    /// plan's keep-outs are added alongside it.
    /// </para>
    /// </summary>
    public static IReadOnlyList<double[]>? BuildPlacementKeepOuts(
        bool stockFormatAttached,
        string sizeToken,
        double sheetW,
        double sheetH,
        DrawingPlan plan,
        bool includeBom = true,
        SheetFormatCatalog.Zone? measuredTitleBlock = null,
        bool includeReferenceFormat = true,
        FormatRuling? formatRuling = null)
    {
        // The ruling's keep-outs come first, so the title-block band and plan keep-outs follow
        // them in the list.
        var keepOuts = new List<double[]>(formatRuling?.KeepOuts ?? Array.Empty<double[]>());
        if (stockFormatAttached)
        {
            // With a stock format, the plan's own keep-outs are not added at all.
            if (formatRuling == null)
            {
                keepOuts.Add(TitleBlockKeepOut(measuredTitleBlock, sizeToken, sheetW, sheetH));
            }
        }
        else
        {
            foreach (var ko in plan.KeepOuts ?? new List<KeepOutZone>())
            {
                // Table obstacles pass false here, so a reference sheet's format zone does not
                // block free-floating tables.
                if (!includeReferenceFormat && ko.Kind == "sheet_format")
                {
                    continue;
                }

                var b = ko.NormalizedBbox;
                // Boxes with fewer than four values are skipped rather than failing the whole set.
                if (b == null || b.Length < 4)
                {
                    continue;
                }

                // Normalised box times sheet size: [0.1, 0.2, 0.5, 0.4] on a 0.42 by 0.297 m sheet
                // gives [0.042, 0.0594, 0.21, 0.1188] m.
                keepOuts.Add(new[] { b[0] * sheetW, b[1] * sheetH, b[2] * sheetW, b[3] * sheetH });
            }

            // A plan's own title-block keep-out - a reference deliverable carries
            // the original's key area - displaces the band rather than adding a
            // second one beside it.
            if (!DeclaresItsOwnTitleBlock(plan))
            {
                keepOuts.Add(TitleBlockKeepOut(measuredTitleBlock, sizeToken, sheetW, sheetH));
            }
        }

        // Only an assembly that does not follow a reference sheet reserves
        // the BOM zone and the revision band.
        var wantsBom = string.Equals(plan.Meta.DrawingType, "assembly", StringComparison.OrdinalIgnoreCase)
            && !ReferenceArrangement.FollowsAReferenceSheet(plan.KeepOuts);
        // includeBom only gates the BOM zone; the revision band below still depends on wantsBom
        // alone.
        if (includeBom && wantsBom && plan.Bom != null)
        {
            var zone = SheetLayoutPolicy.BomZoneOf(plan.Bom);
            keepOuts.Add(SheetLayoutPolicy.MetresRect(in zone, sheetW, sheetH));
        }

        if (wantsBom && plan.RevisionTable != null)
        {
            keepOuts.Add(SheetLayoutPolicy.MetresRect(in SheetLayoutPolicy.RevisionBandZone, sheetW, sheetH));
        }

        // An empty set comes back as null, not as an empty list.
        return keepOuts.Count > 0 ? keepOuts : null;
    }

    private static double[] TitleBlockKeepOut(
        SheetFormatCatalog.Zone? measuredTitleBlock,
        string sizeToken,
        double sheetW,
        double sheetH)
    {
        // A measured band takes priority; the catalogue zone for the size is the fallback.
        var band = measuredTitleBlock ?? SheetFormatCatalog.TitleBlockZone(sizeToken);
        return SheetLayoutPolicy.MetresRect(in band, sheetW, sheetH);
    }

    /// <summary>
    /// The title block that the ruled format presents: the ruled box
    /// around the size's catalogue title-block zone. It is absent when
    /// there is no ruling or no ruled box.
    /// </summary>
    public static SheetFormatCatalog.Zone? RuledTitleBlock(FormatRuling? ruling, string sizeToken)
    {
        // The ruled box is looked for around the catalogue title-block zone, not around a measured
        // band.
        var box = ruling?.Normalized() is { } r
            ? r.RuledBoxAround(SheetLayoutPolicy.Rect(SheetFormatCatalog.TitleBlockZone(sizeToken)))
            : null;
        return box is { } b ? new SheetFormatCatalog.Zone(b[0], b[1], b[2], b[3]) : null;
    }

    /// <summary>
    /// The keep-out set view placement receives for a resolved generation
    /// context: the format band (stock or plan), bom, revision table, and
    /// the defensive projection symbol box.
    /// </summary>
    public static IReadOnlyList<double[]>? ForViews(SheetExecutionContext ctx)
    {
        // The standard's own frame: on a stock format it gives the title block,
        // on a generated one it is passed on as the format ruling.
        var ruling = FormatSketchLines.RulingOf(ctx.Drawing, ctx.SheetWidthMetres, ctx.SheetHeightMetres);
        // On a stock format the ruling only shapes the title block; on a generated format it also
        // feeds its own keep-outs and the measured band is used.
        return WithFormatBox(
            ctx.StockFormatAttached
                ? BuildPlacementKeepOuts(true, ctx.SheetPlan.Size, ctx.SheetWidthMetres, ctx.SheetHeightMetres, ctx.Plan,
                    measuredTitleBlock: RuledTitleBlock(ruling, ctx.SheetPlan.Size))
                : BuildPlacementKeepOuts(false, ctx.SheetPlan.Size, ctx.SheetWidthMetres, ctx.SheetHeightMetres, ctx.Plan,
                    measuredTitleBlock:
                        MeasuredTitleBlock(ctx.DrawingModelDoc, false, ctx.SheetPlan.Size, ctx.Plan,
                            ctx.SheetWidthMetres, ctx.SheetHeightMetres),
                    formatRuling: ruling),
            ctx.ProjectionSymbolBox);
    }

    /// <summary>
    /// Whether the plan declares its own title-block key area - a keep-out of
    /// kind <c>title_block</c> with a complete box.
    /// </summary>
    public static bool DeclaresItsOwnTitleBlock(DrawingPlan plan)
    {
        // Only a complete box counts, the same check BuildPlacementKeepOuts uses when it adds the
        // plan's keep-outs.
        foreach (var ko in plan.KeepOuts ?? new List<KeepOutZone>())
        {
            if (string.Equals(ko.Kind, TitleBlockKind, StringComparison.OrdinalIgnoreCase)
                && ko.NormalizedBbox is { Length: >= 4 })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Zones stay normalised, unlike the metre rectangles built elsewhere in this class.
    /// </summary>
    public static List<SheetFormatCatalog.Zone> BuildNoteRepairZones(
        bool stockFormatAttached,
        string sizeToken,
        DrawingPlan plan,
        SheetFormatCatalog.Zone? revisionStrip)
    {
        var noteZones = new List<SheetFormatCatalog.Zone>();
        // The catalogue title-block zone is kept unless a generated format's plan declares its
        // own, which then takes its place.
        if (stockFormatAttached || !DeclaresItsOwnTitleBlock(plan))
        {
            noteZones.Add(SheetFormatCatalog.TitleBlockZone(sizeToken));
        }

        foreach (var ko in plan.KeepOuts ?? new List<KeepOutZone>())
        {
            if (!string.Equals(ko.Kind, TitleBlockKind, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var b = ko.NormalizedBbox;
            if (b == null || b.Length < 4)
            {
                continue;
            }

            noteZones.Add(new SheetFormatCatalog.Zone(b[0], b[1], b[2], b[3]));
        }

        if (revisionStrip.HasValue)
        {
            noteZones.Add(revisionStrip.Value);
        }

        return noteZones;
    }

    /// <summary>
    /// Flank keep-outs for general notes: placement rects, format boxes (metres), revision strip.
    /// </summary>
    public static List<double[]> BuildNoteKeepOuts(
        IReadOnlyList<double[]>? placementKeepOuts,
        IReadOnlyList<double[]> formatBandBoxesNormalized,
        SheetFormatCatalog.Zone? revisionStrip,
        double sheetW,
        double sheetH)
    {
        var noteKeepOuts = new List<double[]>(placementKeepOuts ?? Array.Empty<double[]>());
        foreach (var band in formatBandBoxesNormalized)
        {
            // Each band is assumed to hold at least four values; a shorter array throws here.
            noteKeepOuts.Add(new[] { band[0] * sheetW, band[1] * sheetH, band[2] * sheetW, band[3] * sheetH });
        }

        if (revisionStrip.HasValue)
        {
            var z = revisionStrip.Value;
            noteKeepOuts.Add(new[] { z.Left * sheetW, z.Bottom * sheetH, z.Right * sheetW, z.Top * sheetH });
        }

        return noteKeepOuts;
    }

    /// <summary>
    /// Live view-outline rectangles (sheet metres), excluding the host view —
    /// a note or table anchored by that view need not route around itself;
    /// it must still clear every other view's outline.
    /// </summary>
    public static List<double[]> BuildViewAnnotationKeepOuts(
        IReadOnlyList<double[]>? noteKeepOuts,
        IReadOnlyDictionary<string, double[]> viewOutlinesMetresById,
        IReadOnlyList<double[]>? dimensionTextBoxesMetres,
        string? hostViewId)
    {
        var extra = new List<double[]>();
        foreach (var (vid, rect) in viewOutlinesMetresById)
        {
            // The match ignores case; a null host id excludes no view.
            if (hostViewId != null
                && string.Equals(vid, hostViewId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            extra.Add(rect);
        }

        return BuildGeneralNoteKeepOuts(noteKeepOuts, extra, dimensionTextBoxesMetres);
    }

    /// <summary>
    /// Keep-outs for free-floating tables — BOMs and revision tables anchored
    /// against a corner of the sheet rather than against a view. They clear
    /// the placement keep-outs (without the BOM zone or the reference
    /// format), every placed view's outline and every dimension's measured
    /// text box.
    /// </summary>
    public static List<double[]> TableObstacles(
        bool stockFormatAttached,
        string sizeToken,
        double sheetW,
        double sheetH,
        DrawingPlan plan,
        FormatRuling? formatRuling,
        IReadOnlyDictionary<string, double[]> viewOutlinesMetresById,
        IReadOnlyList<double[]>? dimensionTextBoxesMetres) =>
        BuildTableKeepOuts(
            BuildPlacementKeepOuts(stockFormatAttached, sizeToken, sheetW, sheetH, plan,
                includeBom: false, includeReferenceFormat: false, formatRuling: formatRuling),
            viewOutlinesMetresById,
            dimensionTextBoxesMetres);

    /// <summary>
    /// The free-floating-table obstacle set: the placement rectangles,
    /// grown by every placed view's outline and every dimension's measured
    /// text box, in the same order the general note builder uses.
    /// </summary>
    public static List<double[]> BuildTableKeepOuts(
        IReadOnlyList<double[]>? placementKeepOuts,
        IReadOnlyDictionary<string, double[]> viewOutlinesMetresById,
        IReadOnlyList<double[]>? dimensionTextBoxesMetres) =>
        BuildGeneralNoteKeepOuts(
            placementKeepOuts ?? Array.Empty<double[]>(),
            [.. viewOutlinesMetresById.Values],
            dimensionTextBoxesMetres);

    /// <summary>
    /// The given keep-outs, followed by a copy of every view outline and
    /// every dimension text box that has at least four coordinates.
    /// </summary>
    public static List<double[]> BuildGeneralNoteKeepOuts(
        IReadOnlyList<double[]>? noteKeepOuts,
        IReadOnlyList<double[]>? viewOutlinesMetres,
        IReadOnlyList<double[]>? dimensionTextBoxesMetres)
    {
        // A null list throws here despite the nullable parameter; BuildTableKeepOuts passes an
        // empty list instead of null.
        var extra = new List<double[]>(noteKeepOuts!);
        foreach (var box in viewOutlinesMetres ?? Array.Empty<double[]>())
        {
            if (box is { Length: >= 4 })
            {
                // Only the first four values are copied, so the result never shares arrays with
                // the outlines or text boxes.
                extra.Add([box[0], box[1], box[2], box[3]]);
            }
        }

        foreach (var box in dimensionTextBoxesMetres ?? Array.Empty<double[]>())
        {
            if (box is { Length: >= 4 })
            {
                extra.Add([box[0], box[1], box[2], box[3]]);
            }
        }

        return extra;
    }
}
