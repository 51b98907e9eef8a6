using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Keeps a sheet whose views have been capped off small enough to read from making its standard carry a
/// scale the reference never worked at (review proposal B4) — on the way <i>in</i> to the drawing, where
/// <see cref="ResolutionCeilingRaise"/> raises it on the way out.
/// </summary>
/// <remarks>
/// <see cref="ScalePolicy.ChooseForSheet"/> holds the largest tried scale that fits the sheet, falling back
/// to the <i>smallest</i> tried when nothing fits — a ceiling over an industry's parts, so the fallback is
/// the least wrong scale for a part that outgrows the sheet at every rung. Given the ladder those callers
/// pass (up to a 1:3 reduction), that fallback is where the sheet's featured view goes too small to read.
///
/// The result is still the sheet's honest largest world scale, so the existing detectors find nothing
/// wrong — and that is the defect: in the real-world session the sheet resolved to 0.083 world / 0.342 printed,
/// its standard's largest view world scale. A part at full scale on those drawings is about 133 mm across
/// against a body of ca. 190 mm, so they draw at roughly 0.70:1 — and a variability derived from scales
/// they never used reproduces every subsequent read at the wrong scale, nothing flagging it.
///
/// The raise is therefore <i>constructive</i> — the largest scale that <b>actually fits</b> — and never
/// downward, which is what the legibility floor is for: the floor is the bound the sheet was cut to, so
/// reaching it again must not move the whole sheet up one rung. It accepts a larger body rather than
/// shrinking one below the read floor, because the paper does not grow when the ladder runs out.
/// </remarks>
internal static class LegibleSheetScale
{
    private const double ScaleEpsilon = 0.001;

    /// <summary>
    /// What <see cref="DrawingPlanner.ClampScaleForSheetFit"/> settled on once the sheet can read, or the
    /// scale unchanged when it already can.
    /// </summary>
    public static double? RaisedCeiling(
        double? held,
        IReadOnlyList<DrawingViewSpec> viewsAtHeld,
        double[]? bboxMm,
        string sheetSize,
        IReadOnlyList<double> ladder,
        Func<double, bool> fitsTheSheetAt)
    {
        // A scale already legible, or no held scale, is returned as is; the raise never runs on a
        // sheet that can read.
        if (held is not { } scale || !TooSmallToRead(viewsAtHeld, bboxMm, scale, sheetSize)) return held;

        // When no rung above the held scale fits, the held scale stands; legibility never pushes a
        // view off the paper.
        return LargestRungThatFits(ladder, scale, fitsTheSheetAt) ?? scale;
    }

    /// <summary>
    /// The record of what the sheet's views held once the ceiling moved, or <c>null</c> when nothing had to.
    /// </summary>
    /// <param name="largestThatFits">
    /// The largest rung that fits the sheet, whether or not it is past the legibility floor — so the record
    /// can say when reaching the floor cost the views the bodies the reference shows them at.
    /// </param>
    /// <remarks>
    /// The shares are re-measured at the scale the views were <i>drawn</i> at — the one this replaces —
    /// because <see cref="ViewCoverage.ShareOfSheet"/> takes only the footprints, and those are already at
    /// the scale the views drew.
    /// </remarks>
    public static ScaleRaisedToRead? Raise(
        double? held,
        double drawnAt,
        double? largestThatFits,
        IReadOnlyList<DrawingViewSpec> views,
        double[]? bboxMm,
        string sheetSize)
    {
        // Only an actual raise is recorded: a scale within 0.001 of the drawn one, or a lower one,
        // yields no record.
        if (held is not > 0 || drawnAt - held.Value <= ScaleEpsilon) return null;

        // Areas grow with the square of the scale: views drawn at 0.5 and held at 0.25 give a
        // price of 0.5 and cover a quarter of the measured share.
        var price = held.Value / drawnAt;
        var before = ShareOfSheet(views, bboxMm, drawnAt, sheetSize) * price * price;
        // Nothing is recorded if the views were already legible at the held scale, or had no
        // measurable extent.
        if (before is not > 0 || ViewCoverage.IsLegible(before)) return null;

        return new ScaleRaisedToRead(held.Value, before, largestThatFits);
    }

    /// <summary>
    /// True when at least one view follows the sheet scale and, at <paramref name="scale"/>, the views
    /// cover a share of the sheet below the legibility floor.
    /// </summary>
    private static bool TooSmallToRead(
        IReadOnlyList<DrawingViewSpec> views,
        double[]? bboxMm,
        double scale,
        string sheetSize)
    {
        // When every view carries its own scale, the sheet scale changes nothing drawn, so there
        // is nothing to raise.
        if (!views.Any(FollowsTheSheet)) return false;

        // No extent to measure, so nothing to justify raising the scale on.
        var share = ShareOfSheet(views, bboxMm, scale, sheetSize);
        // A zero share means no extent could be measured, which is not taken as too small.
        return share > 0 && !ViewCoverage.IsLegible(share);
    }

    /// <summary>
    /// The largest ladder rung that (a) is past the scale the sheet is held at and (b) keeps every view on
    /// the sheet, or <c>null</c> when none does.
    /// </summary>
    /// <remarks>
    /// Both bounds are the ones the other places use: the ladder rung is <see cref="ScalePolicy"/>'s own,
    /// and "fits the sheet" is <see cref="ResolutionCeilingRaise.FitsTheSheet"/>'s measurement. The raise
    /// is only <i>constructive</i>: below the sheet's held ceiling it would either invent a scale the
    /// whole part cannot be placed at, or push a view over the edge the sheet was fitted to avoid. Both
    /// are handed in as the single predicate
    /// <see cref="DrawingPlanner.ClampScaleForSheetFit"/> already measures the first-try scale with, so
    /// reaching the floor again is decided by the same criterion that fired it rather than a second
    /// idea of what "fits" means.
    /// </remarks>
    private static double? LargestRungThatFits(IReadOnlyList<double> ladder, double held,
        Func<double, bool> fitsTheSheetAt) =>
        ladder
            .Where(rung => rung - held > ScaleEpsilon)
            .OrderByDescending(rung => rung)
            .Where(fitsTheSheetAt)
            .Cast<double?>()
            .FirstOrDefault();

    /// <summary>
    /// Whether the scale a view <i>draws</i> at is its own rather than the sheet's. The section and
    /// auxiliary prescription is stripped precisely so the derived views follow the sheet scale, so at
    /// this point "derive their own scale" is exactly "carry no authored one" — the same distinction
    /// <see cref="DrawingPlanner.ApplyPerViewScales"/> keeps for exactly this reason.
    /// </summary>
    private static bool FollowsTheSheet(DrawingViewSpec view) => view.Scale is not > 0;

    /// <summary>
    /// The sheet area the views cover at <paramref name="sheetScale"/> on the sheet's own paper — the one
    /// size every caller in this file measures against.
    /// </summary>
    private static double ShareOfSheet(
        IReadOnlyList<DrawingViewSpec> views,
        double[]? bboxMm,
        double sheetScale,
        string sheetSize)
    {
        // Paper size comes from the sheet size token, so every share in this class is against the
        // same paper whatever scale is measured.
        var (paperW, paperH) = SheetGeometry.ResolveMm(sheetSize);

        var footprints = views.Select(view =>
        {
            var extent = SheetFitEstimator.DrawnExtentMm(view, views, bboxMm, sheetScale);
            return (extent.W, extent.H);
        });

        return ViewCoverage.ShareOfSheet(footprints, paperW, paperH);
    }
}
