using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Vellafen.Shared;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Keeps an image inside the size Bedrock will accept.
///
/// Bedrock rejects the whole call -- not the one image -- when an image is wider or taller
/// than its ceiling, so images are scaled down here before they are sent.
/// </summary>
public static class BedrockImageGuard
{
    /// <summary>
    /// The longest edge of an image that is sent to the vision model.
    /// </summary>
    public const int VisionEffectiveLongEdgePx = 1568;

    /// <summary>
    /// Clamps <paramref name="bytes"/> to <paramref name="longEdgePx"/> on its longest edge,
    /// re-encoding at the clamped size: <c>jpeg</c> stays <c>jpeg</c> and everything else
    /// becomes <c>png</c>.
    ///
    /// Images already within the limit come back unchanged, as do images that cannot be
    /// decoded or resized.
    /// </summary>
    public static (byte[] bytes, string format) ClampToLongEdge(
        byte[] bytes, string format, int longEdgePx, string context = "image")
        => Clamp(bytes, format, context, (_, _) => longEdgePx);

    /// <summary>
    /// Returns <paramref name="png"/> as a model image part, clamped to
    /// <see cref="VisionEffectiveLongEdgePx"/> where it can be.
    /// </summary>
    public static ModelPart? PngForVision(byte[] png, string context)
    {
        // This never returns null on bad input; the bytes are passed through unclamped instead.
        var result = ClampToLongEdge(png, "png", VisionEffectiveLongEdgePx, context);
        return ModelPart.OfFile(ModelFile.OfImage(result.format, result.bytes));
    }

    /// <summary>
    /// Returns <paramref name="png"/> as a model image part clamped to
    /// <see cref="VisionEffectiveLongEdgePx"/>, or <c>null</c> when it is empty or cannot be
    /// decoded or resized.
    /// </summary>
    public static ModelPart? PngWithinVisionEdge(byte[] png, string context)
    {
        // A null or empty image is dropped here, whereas the other entry points would pass it on.
        if (png == null || png.Length <= 0)
        {
            return null;
        }

        var result = Clamped(png, "png", context, (_, _) => VisionEffectiveLongEdgePx,
            out var failure);
        if (result != null)
        {
            return ModelPart.OfFile(ModelFile.OfImage(result.Value.format, result.Value.bytes));
        }

        Logger.Warn($"[BedrockImageGuard] {failure}, so it is left out.");
        return null;
    }

    /// <summary>
    /// Clamps <paramref name="bytes"/> so that it covers no more than
    /// <paramref name="maxPixels"/>, for callers whose ceiling is a pixel budget rather than
    /// a set edge length.
    /// </summary>
    public static (byte[] bytes, string format) ClampToPixels(
        byte[] bytes, string format, long maxPixels, string context = "image")
        => Clamp(bytes, format, context,
            (width, height) => LongEdgeWithin(width, height, maxPixels));

    /// <summary>
    /// Reads the image's size without drawing anything. <c>null</c> when the data does not
    /// decode to an image.
    /// </summary>
    public static (int width, int height)? SizeOf(byte[] bytes) => SizeOf(bytes, out _);

    private static (int width, int height)? SizeOf(byte[] bytes, out string? unreadable)
    {
        unreadable = null;
        try
        {
            using var buffer = new MemoryStream(bytes);
            // Validation is skipped so only the header is read, which keeps the size check cheap
            // on large images.
            using var image = Image.FromStream(buffer, useEmbeddedColorManagement: false,
                validateImageData: false);
            return (image.Width, image.Height);
        }
        catch (Exception ex)
        {
            // The message is kept so the failure log can say why the decode failed.
            unreadable = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Worked example: 3136x1000 clamped to 1568 scales by 0.5 and gives 1568x500. Each side is at
    /// least 1 pixel, so a very thin image never collapses to zero.
    /// </summary>
    private static (int width, int height) SizeAt(int sourceWidth, int sourceHeight, int targetLongEdgePx)
    {
        var scale = (double)targetLongEdgePx / Math.Max(sourceWidth, sourceHeight);
        return (Math.Max(1, (int)Math.Round(sourceWidth * scale)),
            Math.Max(1, (int)Math.Round(sourceHeight * scale)));
    }

    private static int LongEdgeWithin(int width, int height, long maxPixels)
    {
        var longEdge = Math.Max(width, height);
        if ((long)width * height <= maxPixels)
        {
            return longEdge;
        }

        // The square root estimate can overshoot after rounding, so the loop steps the edge down
        // until the rounded size fits. Example: 4000x3000 with 1,000,000 pixels starts at
        // floor(4000*0.577)=2309.
        var target = (int)Math.Floor(longEdge * Math.Sqrt(maxPixels / (double)((long)width * height)));
        while (target > 1 && Pixels(SizeAt(width, height, target)) > maxPixels)
        {
            target--;
        }

        // The result never drops below 1, so an extremely small budget still yields a 1-pixel
        // edge.
        return target;
    }

    private static long Pixels((int width, int height) size)
        => (long)size.width * size.height;

    private static (byte[] bytes, string format) Clamp(
        byte[] bytes, string format, string context, Func<int, int, int> longEdgeFor)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return (bytes ?? Array.Empty<byte>(), format);
        }

        var clamped = Clamped(bytes, format, context, longEdgeFor, out var failure);
        if (clamped != null)
        {
            return clamped.Value;
        }

        // What came in is handed back as it was, and logged, so no caller has to decide
        // for itself what to do with an image that could not be clamped.
        Logger.Warn($"[BedrockImageGuard] {failure}, so it is passing through UNCLAMPED and may be refused by the model.");
        return (bytes, format);
    }

    /// <summary>
    /// Clamps the image, or says why it could not: undecodable image data gives
    /// <c>null</c>, and an image already inside the ceiling comes back unchanged.
    /// </summary>
    private static (byte[] bytes, string format)? Clamped(
        byte[] bytes, string format, string context, Func<int, int, int> longEdgeFor,
        out string? failure)
    {
        // Failure starts non-null, so the log line always has text even on paths that do not set
        // it.
        failure = "";

        var decoded = SizeOf(bytes, out var unreadable);
        if (decoded == null)
        {
            failure = $"Could not DECODE {context} ({format}, {bytes.Length} bytes): {unreadable}";
            return null;
        }

        var (width, height) = decoded.Value;
        var longEdge = Math.Max(width, height);
        var target = longEdgeFor(width, height);
        // A zero edge is returned as it is rather than divided by.
        if (longEdge <= target || longEdge <= 0)
        {
            return (bytes, format);
        }

        // One retry, since GDI+ can fail on a large image for reasons that have nothing to
        // do with the input; after running out of memory the collector runs first.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                return Resize(bytes, format, width, height, target, context);
            }
            catch (Exception ex) when (attempt == 1)
            {
                Logger.Warn($"[BedrockImageGuard] Resizing {context} ({width}x{height}) failed on the " +
                            $"first attempt ({ex.GetType().Name}: {ex.Message}); retrying once.");
                if (ex is OutOfMemoryException)
                {
                    // Collecting and then waiting for finalizers frees GDI+ handles held by
                    // earlier bitmaps before the retry.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception ex)
            {
                failure = $"Could not RESIZE {context} ({width}x{height}, {bytes.Length / 1024:N0} KB, {ex.GetType().Name}): {ex.Message}";
                return null;
            }
        }

        // This is reached only if the loop exits without returning, which the catch filters make
        // unreachable in practice.
        return null;
    }

    private static (byte[] bytes, string format) Resize(
        byte[] bytes, string format, int sourceWidth, int sourceHeight, int targetLongEdgePx, string context)
    {
        var (width, height) = SizeAt(sourceWidth, sourceHeight, targetLongEdgePx);

        // The new bitmap is 32bpp ARGB, and the White clear below flattens any transparency onto
        // white.
        using var destination = new Bitmap(width, height);
        using (var buffer = new MemoryStream(bytes))
        using (var source = Image.FromStream(buffer))
        using (var graphics = Graphics.FromImage(destination))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.Clear(Color.White);
            graphics.DrawImage(source, 0, 0, width, height);
        }

        // Both spellings of JPEG are accepted, but the output is always labelled "jpeg".
        var keepJpeg = string.Equals(format, "jpeg", StringComparison.OrdinalIgnoreCase)
            || string.Equals(format, "jpg", StringComparison.OrdinalIgnoreCase);

        using var output = new MemoryStream();
        string outputFormat;
        if (keepJpeg)
        {
            SaveJpeg(destination, output, quality: 85);
            outputFormat = "jpeg";
        }
        else
        {
            destination.Save(output, ImageFormat.Png);
            outputFormat = "png";
        }

        Logger.Info($"[BedrockImageGuard] Clamped {context}: {sourceWidth}x{sourceHeight} " +
                    $"({bytes.Length / 1024:N0} KB, {format}) -> {width}x{height} " +
                    $"({output.Length / 1024:N0} KB, {outputFormat}).");
        return (output.ToArray(), outputFormat);
    }

    /// <summary>
    /// Whether <paramref name="bytes"/> decode to an image at all.
    /// </summary>
    public static bool CanDecode(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return false;
        }

        try
        {
            using var buffer = new MemoryStream(bytes);
            using var image = Image.FromStream(buffer);
            return true;
        }
        catch
        {
            // Anything that stops the image decoding gives the same answer.
            return false;
        }
    }

    /// <summary>
    /// Quality is passed as a long because the Quality encoder parameter expects that type.
    /// </summary>
    private static void SaveJpeg(Image image, Stream destination, long quality)
    {
        var encoder = ImageCodecInfo.GetImageEncoders()
            .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);

        // Without a JPEG encoder the quality cannot be set, so the image is saved with the
        // default one.
        if (encoder == null)
        {
            image.Save(destination, ImageFormat.Jpeg);
            return;
        }

        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        image.Save(destination, encoder, parameters);
    }
}
