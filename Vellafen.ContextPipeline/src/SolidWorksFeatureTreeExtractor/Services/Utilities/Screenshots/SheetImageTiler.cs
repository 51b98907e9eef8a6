using System.Drawing;
using Microsoft.Extensions.Logging;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;

/// <summary>
///     Crops caller-specified regions out of a rendered drawing, so a caller can hand one legibly to a vision model.
/// </summary>
internal sealed class SheetImageTiler(ILogger logger) {
    private const int RegionCoordinateCount = 4;

    /// <summary>
    ///     Returns the overview followed by one crop per entry of <paramref name="normalizedRegions" />, as PNG bytes.
    /// </summary>
    internal List<byte[]> Tile(byte[] sheetPng, IReadOnlyList<double[]> normalizedRegions) {
        var images = new List<byte[]>();
        // Null or empty input yields an empty list, with no overview.
        if (sheetPng == null || sheetPng.Length == 0) return images;

        try {
            using var source = new MemoryStream(sheetPng);
            // The stream stays open for the bitmap's lifetime; both are disposed when the try
            // block ends.
            using var sheet = (Bitmap)Image.FromStream(source);

            // The overview is added first, so whenever anything is returned, images[0] is the
            // overview.
            images.Add(ScaleToPng(sheet, ScreenshotDefaults.TileOverviewLongEdgePixels));

            var frame = SheetFrameLocator.Locate(sheet);

            // Normalized sheet coordinates were measured against the sheet, which sits inside the margin whenever the
            // drawing does not fill the image.
            if (frame.Width != sheet.Width || frame.Height != sheet.Height)
                logger?.LogDebug(
                    "The sheet occupies {FrameWidth}x{FrameHeight} at {FrameX},{FrameY} of a {Width}x{Height} raster, so " +
                    "normalized sheet coordinates are mapped through that rectangle rather than the whole image",
                    frame.Width, frame.Height, frame.X, frame.Y, sheet.Width, sheet.Height);

            foreach (var region in normalizedRegions ?? []) {
                // Invalid or too-small regions are skipped silently. The result can therefore hold
                // fewer than regions + 1 images, and crop positions do not line up with region
                // indexes.
                if (!TryResolveCrop(region, frame, out var crop)) continue;

                using var cropped = sheet.Clone(crop, sheet.PixelFormat);
                images.Add(ScaleToPng(cropped, ScreenshotDefaults.TileCropLongEdgePixels));
            }
        }
        catch (Exception ex) {
            logger?.LogWarning(ex, "TileSheetImage failed; returning overview only");
            // Images produced before the failure are kept. Only when nothing was produced are the
            // original bytes returned, unscaled.
            if (images.Count == 0) images.Add(sheetPng);
        }

        return images;
    }

    /// <summary>
    ///     Maps a normalized <c>[x1, y1, x2, y2]</c> region - y measured from the bottom - to a pixel rectangle on
    ///     <paramref name="frame" />, padded and clamped inside it.
    /// </summary>
    private static bool TryResolveCrop(double[] region, Rectangle frame, out Rectangle crop) {
        crop = Rectangle.Empty;
        if (region == null || region.Length < RegionCoordinateCount) return false;

        var pad = ScreenshotDefaults.TileRegionPadFraction;

        // Min and Max let the two corners arrive in either order. Padding is applied before
        // clamping to 0..1.
        var x1 = Clamp01(Math.Min(region[0], region[2]) - pad);
        var x2 = Clamp01(Math.Max(region[0], region[2]) + pad);
        var yTop = Clamp01(Math.Min(region[1], region[3]) - pad);
        var yBottom = Clamp01(Math.Max(region[1], region[3]) + pad);

        var left = frame.X + (int)Math.Floor(x1 * frame.Width);
        // y is measured from the bottom, so the top pixel row comes from 1 - yBottom. Example: y
        // values 0.2 and 0.5 pad to 0.16 and 0.54. On a 2400-pixel frame at Y = 0, top =
        // floor(0.46 * 2400) = 1104 and height = ceil(0.38 * 2400) = 912.
        var top = frame.Y + (int)Math.Floor((1 - yBottom) * frame.Height);
        var width = (int)Math.Ceiling((x2 - x1) * frame.Width);
        var height = (int)Math.Ceiling((yBottom - yTop) * frame.Height);

        // Clamping keeps the rectangle inside the frame, so Clone is never asked to read outside
        // the bitmap. Width and height stay at least 1.
        left = Math.Clamp(left, frame.X, frame.Right - 1);
        top = Math.Clamp(top, frame.Y, frame.Bottom - 1);
        width = Math.Max(1, Math.Min(width, frame.Right - left));
        height = Math.Max(1, Math.Min(height, frame.Bottom - top));

        if (width < ScreenshotDefaults.TileMinEdgePixels || height < ScreenshotDefaults.TileMinEdgePixels) return false;

        crop = new Rectangle(left, top, width, height);
        return true;
    }

    private static double Clamp01(double value) => Math.Clamp(value, 0, 1);

    /// <summary>
    ///     Scales <paramref name="source" /> down so its long edge is at most <paramref name="targetLongEdge" />, and
    ///     returns the result as PNG bytes.
    /// </summary>
    private static byte[] ScaleToPng(Bitmap source, int targetLongEdge) {
        // The scale is capped at 1, so images are never enlarged. Example: 3400x2400 with a 1568
        // cap gives a scale of about 0.4612, and a 1568x1106 result.
        var scale = Math.Min(1.0, targetLongEdge / (double)Math.Max(source.Width, source.Height));
        if (scale >= 1.0) return ToPng(source);

        // Casting to int truncates, and Max(1, ...) stops an extreme aspect ratio from producing a
        // zero-sized bitmap.
        using var scaled = new Bitmap(
            Math.Max(1, (int)(source.Width * scale)),
            Math.Max(1, (int)(source.Height * scale)));
        using (var graphics = Graphics.FromImage(scaled)) {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, scaled.Width, scaled.Height);
        }

        return ToPng(scaled);
    }

    private static byte[] ToPng(Bitmap bitmap) {
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }
}
