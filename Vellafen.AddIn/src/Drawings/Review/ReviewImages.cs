using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.Drawings.Contracts.Critique;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Qa.Critique;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.Drawings.Qa.Review;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.AddIn.Core.Drawings.Review;

/// <summary>
/// The pictures of the drawing review: an overview of the whole sheet with its views (and the title
/// block, when the sheet carries one) boxed with their numbered ids, and labelled close-ups of the
/// title block and the busiest views. Every picture is clamped to a pixel ceiling; one that cannot be
/// kept within it is dropped rather than sent unmarked.
/// </summary>
static class ReviewImages
{
    /// <summary>The highest dpi a drawing render is asked at.</summary>
    public const int MaxRenderDpi = 300;

    /// <summary>The pixel budget of a drawing render, spread over the sheet's area to pick its dpi.</summary>
    public const long MaxRenderPixels = 40_000_000;

    /// <summary>The sheet overview's pixel ceiling, checked before and after its boxes are drawn.</summary>
    public const long MaxOverviewPixels = 4_500_000;

    /// <summary>The pixel ceiling of a single close-up.</summary>
    public const long MaxCloseUpPixels = 1_600_000;

    /// <summary>The view crops a review carries: the busiest views.</summary>
    public const int CloseUpViews = 4;

    /// <summary>The overview picture's caption, without a title block.</summary>
    public const string OverviewLabel = "the sheet, views boxed V1..";

    /// <summary>The overview picture's caption with the title block boxed.</summary>
    public const string OverviewWithTitleBlockLabel = "the sheet, views boxed V1.., title block boxed T1";

    /// <summary>The caption of the title block's close-up.</summary>
    public const string TitleBlockLabel = "title block T1";

    private const string CloseUpLabel = "close-up of {0}";
    private const string ReferenceLabel = "the reference sheet {0}, views boxed with their R. ids";
    private const string Png = "png";

    /// <summary>
    /// The dpi to render a sheet at: the highest that keeps its area within the render pixel budget,
    /// clamped to <see cref="MaxRenderDpi"/>; null when the sheet has no positive size.
    /// </summary>
    public static int? DpiFor(PackSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        // A null width or height fails this pattern, the same as zero or a negative value.
        if (sheet is not { WidthMm: > 0, HeightMm: > 0 })
        {
            return null;
        }
        // The pattern above has already proved both sizes positive, so the `?? 0` fallbacks are
        // never taken; they only satisfy the nullable types.
        var squareInches = UnitConvert.MmToInches(sheet.WidthMm ?? 0) * UnitConvert.MmToInches(
            sheet.HeightMm ?? 0);
        // The dpi is the square root of the pixel budget over the sheet's area in square inches,
        // floored and then capped. For A3 (420 × 297 mm, about 16.54 × 11.69 in, 193.4 sq in),
        // 40,000,000 / 193.4 is about 206,900, whose root is about 454, so the cap of 300 applies.
        // For A0 (1189 × 841 mm, about 1,550 sq in), the root is about 160.6, so the dpi is 160.
        return Math.Min(
            MaxRenderDpi,
            (int)Math.Floor(Math.Sqrt(MaxRenderPixels / squareInches)));
    }

    /// <summary>The review images of an authored drawing's render: the whole sheet with its views (and,
    /// when the sheet carries one, its title block) boxed with their ids, then the close-ups. An overview
    /// whose boxes cannot be kept within the ceiling is left out. Empty when the pack carries no sheet
    /// size to place the boxes by.</summary>
    public static IReadOnlyList<ReviewImage> OfDrawing(
        byte[] render,
        ReviewPack drawing)
    {
        ArgumentNullException.ThrowIfNull(render);
        ArgumentNullException.ThrowIfNull(drawing);
        // Without a positive sheet size the boxes cannot be placed, so not even the unmarked
        // render is returned.
        if (SheetMetres(drawing) is not { } sheet)
        {
            return [];
        }
        // The title block's mark, or null when the sheet carries none; it picks the overview's label.
        var titleBlock = DrawingVisualReviewBrief.TitleBlockMark(
            drawing.Document,
            drawing.DdmSheet.Id);
        // The title block is appended after the views, so it is boxed together with them in a
        // single overlay pass.
        var views = ViewMarks(drawing).Concat(
            titleBlock is null ? [] : new CritiqueMark[] { titleBlock })
            .ToList();
        var images = new List<ReviewImage>();
        if (Overview(render, sheet, views) is { } overview)
        {
            images.Add(new ReviewImage(
                titleBlock is null ? OverviewLabel : OverviewWithTitleBlockLabel,
                overview));
        }
        images.AddRange(CloseUps(render, drawing, titleBlock, sheet));
        return images;
    }

    /// <summary>The review image of a reference sheet: its whole sheet boxed with its view ids, or null
    /// when the pack carries no sheet size to place the boxes by or the sheet cannot be marked within
    /// the ceiling.</summary>
    public static ReviewImage? OfReference(byte[] render, ReviewPack reference)
    {
        ArgumentNullException.ThrowIfNull(render);
        ArgumentNullException.ThrowIfNull(reference);
        if (SheetMetres(reference) is not { } sheet)
        {
            return null;
        }
        if (Overview(render, sheet, ViewMarks(reference).ToList()) is not { } picture)
        {
            return null;
        }
        return new ReviewImage(
            string.Format(CultureInfo.InvariantCulture, ReferenceLabel, reference.Sheet.File),
            picture);
    }

    /// <summary>The sheet's own size in metres, from the millimetres its sheet section names; null when
    /// either is absent or not positive.</summary>
    private static (double Width, double Height)? SheetMetres(ReviewPack pack)
    {
        if (pack.Sheet is not { WidthMm: > 0, HeightMm: > 0 } sheet)
        {
            return null;
        }
        return (
            UnitConvert.MmToMeters(sheet.WidthMm!.Value),
            UnitConvert.MmToMeters(sheet.HeightMm!.Value));
    }

    /// <summary>The view marks the overview boxes: every view tile of the pack whose model view has a
    /// box, with the tile's id and name.</summary>
    private static IEnumerable<CritiqueMark> ViewMarks(
        ReviewPack pack)
    {
        // Tiles are matched to model views by the tile's source id. A tile whose view is missing,
        // or has no box, is left out of the overview rather than failing it.
        var views = ById(pack.Document.Views, view => view.Id);
        foreach (var tile in pack.All<PackView>())
        {
            if (!views.TryGetValue(tile.SourceId, out var view))
            {
                continue;
            }
            if (CritiqueRubric.ViewBox(view) is not { } box)
            {
                continue;
            }
            yield return new CritiqueMark
            {
                Id = tile.Id,
                Kind = "view",
                Name = tile.Name,
                BoxM = box,
            };
        }
    }

    /// <summary>The whole sheet with its marks boxed: null when the picture cannot be kept within the
    /// overview ceiling, before or after the boxes are drawn.</summary>
    private static byte[]? Overview(
        byte[] render,
        (double Width, double Height) sheet,
        IReadOnlyList<CritiqueMark> marks)
    {
        var (image, _) = BedrockImageGuard.ClampToPixels(
            render,
            Png,
            MaxOverviewPixels,
            "review sheet overview");
        // The clamp's result is read back here instead of being trusted, so a render it could not
        // bring under the ceiling, or cannot be read, is dropped rather than sent oversized.
        if (!Fits(image, MaxOverviewPixels))
        {
            return null;
        }
        var marked = Critics.SetOfMarkOverlay.Draw(image, sheet.Width, sheet.Height, marks);
        // The overlay returns new bytes, so the size is checked again after the boxes are drawn; a
        // marked picture over the ceiling is dropped rather than sent unmarked.
        return Fits(marked, MaxOverviewPixels) ? marked : null;
    }

    /// <summary>The close-ups: the title block's crop first when the sheet carries one, then a crop per
    /// busiest view, each labelled. A crop that cannot be kept within the close-up ceiling is left out,
    /// and none is sent when the tiles do not come back one per region.</summary>
    private static IEnumerable<ReviewImage> CloseUps(
        byte[] render,
        ReviewPack drawing,
        CritiqueMark? titleBlock,
        (double Width, double Height) sheet)
    {
        var regions = new List<(string Label, double[] BoxM)>();
        if (titleBlock is not null)
        {
            regions.Add((TitleBlockLabel, titleBlock.BoxM));
        }
        regions.AddRange(BusiestViews(drawing)
            .Select(view => (Label: string.Format(
                CultureInfo.InvariantCulture,
                CloseUpLabel,
                view.Id), view.BoxM)));
        // With no title block and no annotated view there is nothing to crop, so the sheet is not
        // tiled at all.
        if (regions.Count == 0)
        {
            return [];
        }
        var service = new ScreenshotService(null);
        var tiles = service.TileSheetImage(
            render,
            regions.Select(region => Normalized(region.BoxM, sheet)).ToList());
        // The crops come back in region order after the whole sheet, so a count that does not match
        // could pair a crop with the wrong label.
        if (tiles.Count != regions.Count + 1)
        {
            // Ask for the tile count minus one so that an empty result reports zero rather than
            // −1.
            Logger.Warn(
                $"[DrawReview] {regions.Count} close-up(s) were asked of the sheet picture and "
                + $"{Math.Max(0, tiles.Count - 1)} came back, so none is sent: a close-up could carry "
                + "the wrong label");
            return [];
        }
        // Tile 0 is the whole sheet, so region i pairs with tile i + 1. A crop that fails its
        // clamp is dropped on its own without shifting the labels of the others.
        return regions
            .Select((region, index) => Clamped(tiles[index + 1]) is { } picture
                ? new ReviewImage(region.Label, picture)
                : null)
            .OfType<ReviewImage>()
            .ToList();
    }

    /// <summary>The crop clamped to the close-up ceiling, or null when it cannot be kept within it.</summary>
    private static byte[]? Clamped(byte[] tile)
    {
        var (image, _) = BedrockImageGuard.ClampToPixels(
            tile,
            Png,
            MaxCloseUpPixels,
            "review sheet close-up");
        return Fits(image, MaxCloseUpPixels) ? image : null;
    }

    /// <summary>The views the close-ups show: up to 4 views with the most non-reference dimensions and
    /// notes, ties by id, each with its id and the region its view box and annotations cover.</summary>
    private static IEnumerable<(string Id, double[] BoxM)> BusiestViews(
        ReviewPack drawing)
    {
        var views = ById(drawing.Document.Views, view => view.Id);
        // Reference dimensions and elements without a view id are not counted. The `?? ""` key is
        // never used, because the filter has already required a view id.
        var annotations = drawing.All<PackElement>()
            .Where(element => element is PackDimension or PackNote
                && element.ViewId is { } viewId && !element.IsReference)
            .GroupBy(element => element.ViewId ?? "", StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        // The ordinal tie-break on id keeps the chosen views and their order the same from run to
        // run when views have equal annotation counts.
        return drawing.All<PackView>()
            .Select(view => (View: view, Marks: annotations.GetValueOrDefault(view.Id) ?? []))
            .Where(entry => entry.Marks.Count > 0)
            .OrderByDescending(entry => entry.Marks.Count)
            .ThenBy(entry => entry.View.Id, StringComparer.Ordinal)
            .Take(CloseUpViews)
            .SelectMany(entry => RegionOf(
                views.GetValueOrDefault(entry.View.SourceId),
                entry.Marks,
                drawing.Document) is { } region
                ? [(entry.View.Id, region)]
                : Array.Empty<(string, double[])>());
    }

    /// <summary>The crop region: the union of the view box and the boxes of the view's annotations,
    /// null when none of them is usable.</summary>
    private static double[]? RegionOf(
        DdmView? view,
        IReadOnlyList<PackElement> annotations,
        DrawingDocumentModel ddm)
    {
        // View-owned and sheet-owned dimensions share one index because a pack dimension can name
        // either. With first-wins, a view-owned record takes precedence over a sheet-owned one
        // under the same id.
        var dimensions = ById(
            ddm.Dimensions.Concat(ddm.SheetOwnedDimensions),
            dimension => dimension.Id);
        var notes = ById(ddm.Notes, note => note.Id);
        var marks = annotations
            .Select(element => element switch
            {
                PackDimension report
                    => dimensions.GetValueOrDefault(report.SourceId)?.TextBoxM,
                PackNote report
                    => notes.GetValueOrDefault(report.SourceId) is { } note
                        ? note.ExtentM ?? PointBox(note.PositionM)
                        : null,
                _ => null,
            });
        // Every box goes through SheetBox.Of, which leaves out a box it does not accept.
        var boxes = marks.Append(view is null ? null : CritiqueRubric.ViewBox(view))
            .Select(SheetBox.Of)
            .OfType<SheetBox>()
            .ToList();
        // The region is the bounding box of every accepted box. For example, a view box [0.10,
        // 0.05, 0.20, 0.12] and a note at [0.22, 0.08] give [0.10, 0.05, 0.22, 0.12].
        return boxes.Count == 0
            ? null
            :
            [
                boxes.Min(box => box.MinX),
                boxes.Min(box => box.MinY),
                boxes.Max(box => box.MaxX),
                boxes.Max(box => box.MaxY),
            ];
    }

    /// <summary>First-wins index over ids: the model can carry two records under one id.</summary>
    private static Dictionary<string, T> ById<T>(IEnumerable<T> read, Func<T, string> idOf)
        => read.GroupBy(idOf, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

    /// <summary>A zero-area box on a known position; no position is no box.</summary>
    private static double[]? PointBox(double[]? position)
        => position is { Length: >= 2 } at ? [at[0], at[1], at[0], at[1]] : null;

    /// <summary>The region's box as fractions of the sheet's width and height.</summary>
    private static double[] Normalized(double[] boxM, (double Width, double Height) sheet)
        => [boxM[0] / sheet.Width, boxM[1] / sheet.Height, boxM[2] / sheet.Width, boxM[3] / sheet.Height];

    /// <summary>Whether a picture is within the pixel ceiling, read back from its bytes; a picture that
    /// cannot be read does not fit.</summary>
    private static bool Fits(byte[] png, long maxPixels)
        => BedrockImageGuard.SizeOf(png) is { } size
           && (long)size.Item1 * size.Item2 <= maxPixels;
}
