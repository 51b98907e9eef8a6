using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Microsoft.Extensions.Logging.Abstractions;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The render windows the planner's vision call is sent — an overview of each sheet, then crops of the first sheet's views and title block.
///
/// The call takes up to eight images. A sheet that is not there, a render that cannot be cut, or no sheet size each degrade to the overviews on their own.
///
/// Only sheets already rendered are cut, so tiling asks nothing of SolidWorks.
/// </summary>
internal static class ReferenceVisionTiles
{
    /// <summary>The most crops the first sheet is cut into.</summary>
    private const int MaxCrops = 6;

    /// <summary>The call's limit on images.</summary>
    private const int MaxImages = 8;

    /// <summary>
    /// A width or height at or below this is treated as no size, which also keeps the divisions
    /// below away from zero.
    /// </summary>
    private const double NoSheetSize = 1e-6;

    /// <summary>
    /// Where the title block sits, as fractions of the sheet: left, top, right, bottom.
    /// </summary>
    private static readonly double[] TitleBlockCorner = [0.62, 0, 1, 0.28];

    /// <summary>
    /// The images for the vision call, or <c>null</c> when there are no rendered sheets at all.
    /// </summary>
    public static ReferenceImages? Of(DrawingStructure structure, IReadOnlyList<ReferencePatternLearner.SheetImage> images)
    {
        if (images.Count == 0)
        {
            return null;
        }

        var whole = new ReferenceImages(images.Take(MaxImages).Select(image => image.Png).ToList(), ExpiringContributions: 0);

        var first = images[0];
        // The sheet's own size, or nothing is cropped at all.
        var sheet = structure.Sheets.FirstOrDefault(candidate => string.Equals(candidate.Name, first.Sheet, StringComparison.Ordinal))
            ?? structure.Sheets.FirstOrDefault();
        // Sheet matching falls back to the first sheet of the structure when no name matches.
        if (sheet?.WidthMeters is not { } width || sheet.HeightMeters is not { } height || width <= NoSheetSize || height <= NoSheetSize)
        {
            return whole;
        }

        // The views of the first sheet, then the title block when there is room for it, all as fractions of the sheet.
        var boundaries = new List<double[]>();
        // A view with no sheet is assumed to belong to the first sheet.
        foreach (var view in structure.Views.Where(view => view.Sheet == null || string.Equals(view.Sheet, first.Sheet, StringComparison.Ordinal)))
        {
            if (boundaries.Count >= MaxCrops)
            {
                break;
            }

            // An outline shorter than four numbers is skipped without using up a crop slot.
            if (view.Outline is { Length: >= 4 } bounds)
            {
                // Metres are divided by the sheet size to give fractions; for example, 0.1 m on a
                // 0.42 m wide sheet gives about 0.238.
                boundaries.Add(new[] { bounds[0] / width, bounds[1] / height, bounds[2] / width, bounds[3] / height });
            }
        }

        // The title block gets a slot only if the views left one, so six views push it out.
        if (boundaries.Count < MaxCrops)
        {
            boundaries.Add(TitleBlockCorner);
        }

        List<byte[]> windows;
        try
        {
            windows = new Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.ScreenshotService(NullLogger.Instance)
                .TileSheetImage(first.Png, boundaries);
        }
        catch (Exception ex)
        {
            Logger.Warn("[RefLearn] the sheet could not be cut into tiles, so it is read whole — " + ex.GetType().Name + ": " + ex.Message);
            return whole;
        }

        if (windows.Count == 0)
        {
            return whole;
        }

        // The number of leading overview windows, counted from what TileSheetImage returned; with
        // 5 windows this gives 4.
        var overviews = Math.Min(windows.Count, MaxImages) - 1;
        // The remaining sheets' whole renders fill the slots left up to eight.
        for (var page = 1; page < images.Count && windows.Count < MaxImages; page++)
        {
            windows.Add(images[page].Png);
        }

        Logger.Info($"[RefLearn] vision tiles: overview+{boundaries.Count} crops from sheet '{first.Sheet}', {Math.Max(0, images.Count - 1)} extra sheet(s), total={Math.Min(windows.Count, MaxImages)}");
        // This trims the result when the tiler alone returned more than eight windows.
        return new ReferenceImages(windows.Count > MaxImages ? windows.GetRange(0, MaxImages) : windows, overviews);
    }
}
