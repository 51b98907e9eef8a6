using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// The inputs of the scale/sheet solver; its clearances come from the drafting standard's family table.
/// </summary>
public sealed class ScaleSheetInput
{
    public required ExtentsMm Envelope { get; init; }
    public required IReadOnlyList<ProgramView> Views { get; init; }
    /// <summary>The standard whose family table supplies the clauses — and, when no allowance list is
    /// given, whose scale ladder is used (<see cref="StandardScaleLadder"/>).</summary>
    public string DraftingStandard { get; init; } = "ASME";
    /// <summary>
    /// The allowed scales; defaults to the standard's ladder.
    /// </summary>
    public IReadOnlyList<double>? AllowedScales { get; init; }
    public string? PreferredSheet { get; init; }
    /// <summary>
    /// An explicit scale request; the solver walks the ladder down from it.
    /// </summary>
    public double? PreferredScale { get; init; }

    /// <summary>
    /// The named sheet is a command rather than a preference: the solver tries exactly that size and
    /// does not move to another one.
    /// </summary>
    public bool SheetIsFixed { get; init; }

    /// <summary>
    /// Whether <see cref="PreferredSheet"/> and <see cref="PreferredScale"/> are what the references
    /// were measured to be drawn on rather than a request; a measured pair is kept as it is.
    /// </summary>
    public bool PreferenceIsMeasured { get; init; }

    /// <summary>
    /// The dimension band's first offset (mm) and pitch (mm). Null falls back to the family table's
    /// own values.
    /// </summary>
    public double? FirstOffsetMm { get; init; }
    public double? PitchMm { get; init; }

    /// <summary>
    /// Resolved again on each access; the clearances below all read from this table.
    /// </summary>
    public FamilyTable Family => FamilyTables.ForDraftingStandard(DraftingStandard);
    public double ViewGapMm => Family.Mm(FamilyClauses.ViewFitGapMm);
    public double MarginMm => Family.Mm(FamilyClauses.SheetFitMarginMm);
    /// <summary>
    /// A fraction of the envelope's largest span that sets the isometric view's square size.
    /// </summary>
    public double IsometricShare => Family.Number(FamilyClauses.IsometricShareOfEnvelope);

    /// <summary>The dimension band's own width in mm — the first offset plus one pitch per budget row —
    /// at whichever first offset and pitch the instance settles on; <see cref="ScaleSheetSolver.Footprint"/>
    /// reserves it.</summary>
    public double BandMm =>
        (FirstOffsetMm ?? Family.Mm(FamilyClauses.DimensionFirstOffsetMinimumMm))
        + Family.Count(FamilyClauses.DimensionBudgetRowsPerSide) *
          (PitchMm ?? Family.Mm(FamilyClauses.DimensionPitchMm));
}

/// <summary>
/// FillRatio is the footprint area over the drawable area, rounded to 3 places; it is fixed at 1.0
/// when nothing fits.
/// </summary>
public sealed record ScaleSheetResult(
    string SheetSize, double Scale, double FillRatio, ProgramStep Step, bool Fits);

public static class ScaleSheetSolver
{
    /// <summary>
    /// The first sheet and scale on the ladder that the layout fits, never adding more views,
    /// never dropping declared ones. No fit anywhere on the ladder: the last sheet and
    /// scale tried, with a continuation sheet as the review note.
    /// </summary>
    public static ScaleSheetResult Solve(ScaleSheetInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Sorted largest first, so earlier candidates draw bigger.
        var scales = (input.AllowedScales
                      ?? StandardScaleLadder.ForStandard(input.DraftingStandard))
            .OrderByDescending(s => s).ToList();
        var startSheet = input.PreferredSheet ?? SheetGeometry.DefaultSizeTokenFor(input.DraftingStandard);
        // Ladder includes the requested sheet; walk on from there.
        var sheets = input.SheetIsFixed
            ? new List<string> { startSheet }
            : SheetGeometry.LadderFor(startSheet)
                .SkipWhile(s => !string.Equals(s, startSheet, StringComparison.OrdinalIgnoreCase))
                .ToList();
        // Guards a start sheet that the ladder does not list, so the solver still tries it on its
        // own.
        if (sheets.Count == 0) sheets = new List<string> { startSheet };
        // A requested scale bounds the walk; otherwise full size and the reductions come before any
        // enlargement.
        var candidates = input.PreferredScale is { } requested
            ? StandardScaleLadder.DownToOneRungBelow(scales, requested)
            : scales.Where(s => s <= 1d).Concat(scales.Where(s => s > 1d).OrderBy(s => s)).ToList();

        // A measured fit names the sheet and scale the references are drawn on; they are kept even when
        // the layout estimate disagrees, and the disagreement is flagged for review.
        if (input.PreferenceIsMeasured && input.PreferredSheet is { } measured &&
            input.PreferredScale is { } measuredScale)
        {
            // This early return keeps the measured pair and always reports Fits as true, even when
            // the estimate overflows the sheet.
            var ask = Footprint(input, measuredScale);
            var sheet = Drawable(input, measured);
            var estimateFits = ask.W <= sheet.W && ask.H <= sheet.H;
            return new ScaleSheetResult(measured, measuredScale,
                Math.Round(ask.W * ask.H / (sheet.W * sheet.H), 3),
                new ProgramStep
                {
                    Source = "rule",
                    Rationale = estimateFits
                        ? $"{measured} at {Ratio(measuredScale)}: the sheet and scale the references are drawn on"
                        : $"{measured} at {Ratio(measuredScale)}: the sheet and scale the " +
                          $"references are drawn on, kept over the layout estimate's " +
                          $"{ask.W:0} x {ask.H:0} mm of {sheet.W:0} x {sheet.H:0} mm — a " +
                          $"reference drawn this way is measured evidence that it fits",
                    ReviewCode = estimateFits ? null : "sheet.estimate_disagrees"
                }, Fits: true);
        }

        // Sheets form the outer loop, so a smaller sheet at any candidate scale beats a larger
        // sheet at an earlier scale.
        foreach (var sheet in sheets)
        {
            var sheetMm = Drawable(input, sheet);
            foreach (var scale in candidates)
            {
                var fp = Footprint(input, scale);
                if (fp.W <= sheetMm.W && fp.H <= sheetMm.H)
                {
                    var fill = Math.Round(fp.W * fp.H / (sheetMm.W * sheetMm.H), 3);
                    return new ScaleSheetResult(sheet, scale, fill, new ProgramStep
                    {
                        Source = input.PreferredSheet is null && input.PreferredScale is null
                            ? "family_table" : "rule",
                        Rationale = $"{sheet} at {Ratio(scale)}: the views with their dimension " +
                                    $"bands need {fp.W:0} x {fp.H:0} mm of {sheetMm.W:0} x {sheetMm.H:0} mm",
                        ReviewCode = null
                    }, Fits: true);
                }
            }
        }

        // Never empty, because the guard above always leaves the start sheet; candidates, however,
        // can be empty here if the ladder yields no scales.
        var lastSheet = sheets[^1];
        var lastScale = candidates.LastOrDefault(input.PreferredScale ?? 1d);
        return new ScaleSheetResult(lastSheet, lastScale, 1.0, new ProgramStep
        {
            Source = "family_table",
            Rationale = $"no sheet on the ladder fits at any allowed scale; {lastSheet} at {Ratio(lastScale)} " +
                        $"with a continuation sheet",
            ReviewCode = "sheet.no_fit"
        }, Fits: false);
    }

    /// <summary>The drawable area of a sheet size token, less the margin on each side.</summary>
    public static (double W, double H) Drawable(ScaleSheetInput input, string sheet)
    {
        var (w, h) = SheetGeometry.ResolveMm(sheet);
        var margin = input.MarginMm;
        // Example: a 420 x 297 mm sheet with a 10 mm margin leaves 400 x 277 mm.
        return (w - 2 * margin, h - 2 * margin);
    }

    /// <summary>
    /// Overall footprint of the ProgramView layout at the scale: the front view with the side and
    /// section views across and the top/bottom views down, then the isometric and detail views either
    /// on the same row or stacked below — whichever of the two is smaller — plus the dimension band
    /// on every side.
    /// </summary>
    public static (double W, double H) Footprint(ScaleSheetInput input, double scale)
    {
        var strip = input.BandMm;
        var env = input.Envelope;
        var front = input.Views.FirstOrDefault(v => v.Role == "front");
        // With no front view, the first two envelope axes form the plane and the third is the
        // depth.
        var axes = front?.PlaneAxes ?? new[] { 0, 1 };
        var viewAxis = front?.ViewAxis ?? 2;
        var fw = DraftingGeometry.Span(env, axes[0]) * scale;
        var fh = DraftingGeometry.Span(env, axes[1]) * scale;
        var dep = DraftingGeometry.Span(env, viewAxis) * scale; // sides show the view axis on their plane

        // Front's row wide, its column tall; each side view adds a column of its width.
        var rowW = fw;
        var rowH = fh;
        if (input.Views.Any(v => v.Role is "right" or "left")) rowW += input.ViewGapMm + dep;
        // The section column is as wide as the wider of the depth and the front view's width.
        if (input.Views.Any(v => v.Role == "section")) rowW += input.ViewGapMm + Math.Max(dep, fw);
        if (input.Views.Any(v => v.Role is "top" or "bottom")) rowH += input.ViewGapMm + dep;

        var parts = new List<(double W, double H)>();
        if (input.Views.Any(v => v.Role == "isometric"))
        {
            var iso = env.LargestSpan * scale * input.IsometricShare;
            parts.Add((W: iso, H: iso));
        }
        foreach (var dv in input.Views.Where(v => v.Detail is not null))
        {
            // A detail's size comes from its own radius and scale, not the solver's scale, so
            // changing scale never shrinks it.
            var d = dv.Detail!.RadiusMm * 2 * dv.Detail.Scale;
            parts.Add((W: d, H: d));
        }

        // Isometric and detail views either go on the same row beside the views, or each on its own
        // row below them.
        var row = (W: rowW, H: rowH);
        var col = (W: rowW, H: rowH);
        foreach (var (w, h) in parts)
        {
            row = (W: row.W + input.ViewGapMm + w, H: Math.Max(row.H, h));
            col = (W: Math.Max(col.W, w), H: col.H + input.ViewGapMm + h);
        }
        // Compares the areas of the two arrangements; on a tie the single row is chosen.
        var chosen = row.W * row.H <= col.W * col.H ? row : col;
        // The band is added on both sides in each direction.
        return (Math.Round(chosen.W + 2 * strip, 1), Math.Round(chosen.H + 2 * strip, 1));
    }

    public static string Ratio(double scale)
    {
        var (n, d) = SheetGeometry.ToRatio(scale);
        return $"{n}:{d}";
    }
}
