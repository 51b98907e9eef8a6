using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// How large each view is on the sheet — the only place that rule is kept.
/// A view occupying a thin sliver of a sheet is unusable even when nothing on
/// it is mislabelled, squeezed or overlapping, because nobody can see the part
/// in it. It is a check on the drawing, so no raster of the paper is needed.
///
/// The fraction is measured, not guessed. <see cref="ViewLayoutInfo.Outline"/>
/// is each view's box in the sheet's normalised coordinates, so the area of an
/// outline is already that view's share of the sheet.
/// </summary>
public static class ViewCoverage
{
    /// <summary>
    /// The share of the sheet below which a view is too small to read.
    /// </summary>
    public const double LegibleShareOfSheet = 0.06;

    /// <summary>
    /// Converts a share of the sheet into percentage points.
    /// </summary>
    private const double PercentPerShare = 100.0;

    /// <summary>
    /// Whether a view's share of the sheet is large enough to be a view of
    /// anything.
    /// </summary>
    /// <param name="shareOfSheet">The fraction ShareOfSheet reports.</param>
    public static bool IsLegible(double shareOfSheet) => shareOfSheet >= LegibleShareOfSheet;

    /// <summary>
    /// The views' combined share of a sheet of the given size.
    /// </summary>
    /// <param name="viewsMm">Each view's width and height in millimetres.</param>
    /// <param name="sheetWidthMm">The sheet's width in millimetres.</param>
    /// <param name="sheetHeightMm">The sheet's height in millimetres.</param>
    public static double ShareOfSheet(
        IEnumerable<(double WidthMm, double HeightMm)> viewsMm,
        double sheetWidthMm,
        double sheetHeightMm)
    {
        // A sheet with no positive width or height has no area to divide by, so the share is zero
        // rather than infinite or NaN.
        if (sheetWidthMm <= 0 || sheetHeightMm <= 0)
            return 0.0;
        // Negative sizes count as zero, so a malformed view cannot subtract from the others; for
        // example 100 by 50 mm on a 297 by 210 mm sheet gives 5000 / 62370, about 0.08.
        return viewsMm.Sum(view => Math.Max(0, view.WidthMm) * Math.Max(0, view.HeightMm))
             / (sheetWidthMm * sheetHeightMm);
    }

    /// <summary>
    /// The share of the sheet covered by the views the snapshot recorded.
    /// </summary>
    public static double ShareOfSheet(DrawingLayoutSnapshot sheet) =>
        ShareOfSheet(sheet.Views);

    /// <summary>
    /// The share of the sheet the snapshot's views cover, or <c>null</c> where
    /// there is nothing to measure it from.
    /// </summary>
    /// <remarks>
    /// Unmeasurable is not the same answer as measured small: a view with no
    /// outline has no share to compare, so the answer is nothing, not zero.
    /// </remarks>
    public static double? MeasuredShare(DrawingLayoutSnapshot sheet) =>
        sheet.Views.Any(view => view.Outline is { Length: >= 4 }) ? ShareOfSheet(sheet) : null;

    /// <summary>
    /// By how much the measured share falls short of the legible threshold,
    /// as whole percentage points -- or <c>0</c> when it is not short: a
    /// legible view carries no shortfall, and where nothing was measured
    /// there is none either.
    /// </summary>
    /// <remarks>
    /// Rounded up, so this never names a shortfall smaller than the one the
    /// reported shares show.
    /// </remarks>
    public static int PercentShortOfLegible(DrawingLayoutSnapshot sheet)
    {
        // An unmeasurable sheet has no shortfall to state, so it reports 0 just as a legible one
        // does.
        if (MeasuredShare(sheet) is not { } share) return 0;
        // Ceiling rounds a partial point up: a share of 0.043 is 0.017 short, which is 1.7 points
        // and is stated as 2.
        return (int)Math.Ceiling(Math.Max(0, LegibleShareOfSheet - share) * PercentPerShare);
    }

    /// <summary>
    /// The summed area of the views' normalised outlines; views without a
    /// complete outline add nothing.
    /// </summary>
    public static double ShareOfSheet(IEnumerable<ViewLayoutInfo> views) =>
        views.Select(view => view.Outline)
             .OfType<double[]>()
             .Where(outline => outline.Length >= 4)
             .Sum(outline => Math.Max(0, outline[2] - outline[0]) * Math.Max(0, outline[3] - outline[1]));

    /// <summary>
    /// The figure printed wherever an illegible view has to be quoted: whole
    /// percentage points, never less than 1, and always below the legibility
    /// threshold.
    /// </summary>
    /// <remarks>
    /// The floor stops a genuinely illegible view -- one whose fraction rounds
    /// to 0% -- printing its share as nothing, which would read as "covers none
    /// of the sheet".
    /// </remarks>
    public static int IllegiblePercent(double shareOfSheet) =>
        Math.Clamp((int)Math.Round(shareOfSheet * PercentPerShare, MidpointRounding.AwayFromZero),
                   SmallestStatedPercent, LegiblePercent - 1);

    /// <summary>The smallest percentage the printed value may name.</summary>
    private const int SmallestStatedPercent = 1;

    /// <summary>
    /// The threshold in whole percentage points.
    ///
    /// Computed rather than a second literal, so it cannot drift from
    /// <see cref="LegibleShareOfSheet"/>.
    /// </summary>
    private static readonly int LegiblePercent = (int)Math.Round(LegibleShareOfSheet * PercentPerShare);
}
