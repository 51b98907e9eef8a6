using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Cuts a model view's picture down to the part, taking off the background margins around
/// it while leaving the model's pixels unchanged.
///
/// The background is judged from the picture's corners. A crop is only taken when the
/// top corners agree, the bottom corners agree, and the cropped picture covers fewer
/// 32-pixel patches than the whole one does.
/// </summary>
public static class ModelViewCrop
{
    /// <summary>
    /// How close two pixels have to be, per channel, to count as the same shade of
    /// background. The background may be a gradient rather than one flat value.
    /// </summary>
    private const int ChannelTolerance = 24;

    /// <summary>
    /// The side of the square sample read out of each corner of the picture, which is what
    /// "the colour of the background" is taken to be: one pixel would be whatever happens
    /// to be in that corner.
    /// </summary>
    private const int CornerPatchPixels = 4;

    /// <summary>
    /// The fraction of the content's own size kept as margin around it.
    /// </summary>
    private const double MarginShareOfContent = 0.08;

    /// <summary>
    /// The margin never comes under this, so quite small content is not cut down to
    /// nothing at all around itself.
    /// </summary>
    private const int MinMarginPixels = 12;

    /// <summary>
    /// The side of the square patches a crop is measured in; a crop is only worth taking
    /// when it covers fewer of them.
    /// </summary>
    private const int VisionPatchPixels = 32;

    /// <summary>
    /// The picture cut down to its content, as a PNG.
    ///
    /// Returns <paramref name="bytes"/> unchanged when the picture cannot be read, when there
    /// is no single background to separate, or when the crop would not save any patch.
    /// </summary>
    public static (byte[] bytes, string format) ToContent(
        byte[] bytes, string format, string context)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return (bytes ?? Array.Empty<byte>(), format);
        }

        try
        {
            using var source = new MemoryStream(bytes);
            // The Bitmap keeps reading from its stream, so the stream must stay alive for as long
            // as the bitmap does.
            using var loaded = new Bitmap(source);

            // The picture is converted to 32-bit ARGB before it is looked at, so every
            // pixel can be read in the same layout.
            using var rgb = loaded.Clone(
                new Rectangle(0, 0, loaded.Width, loaded.Height),
                PixelFormat.Format32bppArgb);

            var frame = ContentFrame(rgb);
            if (frame == null)
            {
                return (bytes, format);
            }

            // Format32bppArgb copies the pixels unchanged, so the model's pixels in the crop match
            // the capture.
            using var cropped = rgb.Clone(frame.Value, PixelFormat.Format32bppArgb);
            using var output = new MemoryStream();
            cropped.Save(output, ImageFormat.Png);

            Logger.Info($"[ModelViewCrop] {context}: {rgb.Width}x{rgb.Height} -> " +
                        $"{frame.Value.Width}x{frame.Value.Height} " +
                        "(background margins removed, model pixels unchanged).");
            return (output.ToArray(), "png");
        }
        catch (Exception ex)
        {
            Logger.Warn($"[ModelViewCrop] {context} could not be read to find its content " +
                        $"({ex.GetType().Name}: {ex.Message}); it is attached as captured.");
            return (bytes, format);
        }
    }

    /// <summary>
    /// Where the content sits, or <c>null</c> when the picture is smaller than 8 pixels on a
    /// side, when its top corners or its bottom corners do not agree on a background, or
    /// when the crop would not cover fewer patches than the whole picture.
    ///
    /// A pixel counts as background when it is close to the colour blended between the
    /// top-left and bottom-left corners at its row.
    /// </summary>
    internal static Rectangle? ContentFrame(Bitmap image)
    {
        var width = image.Width;
        var height = image.Height;
        // Below 8 pixels the 4-pixel corner samples would overlap and could not be told apart.
        if (width < 8 || height < 8)
        {
            return null;
        }

        var data = image.LockBits(
            new Rectangle(0, 0, width, height),
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            // Only the absolute stride is used, so a bottom-up bitmap would be read in the wrong
            // row order. The Clone above gives top-down rows.
            var stride = Math.Abs(data.Stride);
            var pixels = new byte[stride * height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

            var topLeft = Patch(pixels, stride, 0, 0);
            var topRight = Patch(pixels, stride, width - CornerPatchPixels, 0);
            var bottomLeft = Patch(pixels, stride, 0, height - CornerPatchPixels);
            var bottomRight = Patch(pixels, stride, width - CornerPatchPixels,
                height - CornerPatchPixels);

            // Only the top corners and the bottom corners are compared with each other. A
            // background that shades from top to bottom is still accepted because each row gets
            // its own blend.
            if (!Alike(topLeft, topRight) || !Alike(bottomLeft, bottomRight))
            {
                return null;
            }

            var left = width;
            var top = height;
            var right = -1;
            var bottom = -1;

            // The pixels are read from a locked copy rather than through `GetPixel`, and
            // each row is compared against the background blended for that row.
            for (var y = 0; y < height; y++)
            {
                var reference = Blend(topLeft, bottomLeft,
                    height == 1 ? 0 : (double)y / (height - 1));
                var row = y * stride;
                for (var x = 0; x < width; x++)
                {
                    var at = row + x * 4;
                    // The bytes are in BGRA order, so red is at offset 2 and blue at 0.
                    if (Alike((pixels[at + 2], pixels[at + 1], pixels[at]), reference))
                    {
                        continue;
                    }

                    if (x < left)
                    {
                        left = x;
                    }
                    if (x > right)
                    {
                        right = x;
                    }
                    if (y < top)
                    {
                        top = y;
                    }
                    if (y > bottom)
                    {
                        bottom = y;
                    }
                }
            }

            if (right < 0)
            {
                // No model pixels at all -- a blank capture is cut to a small square in its
                // middle.
                return EmptyViewport(width, height);
            }

            // Example: content 400 pixels at its longer side gives ceil(0.08*400)=32 pixels of
            // margin. Content 100 pixels wide gives 8, which is raised to 12.
            var margin = Math.Max(MinMarginPixels,
                (int)Math.Ceiling(MarginShareOfContent * Math.Max(right - left + 1, bottom - top + 1)));
            // Each edge is clamped to the picture, and FromLTRB takes an exclusive right and
            // bottom, hence the +1.
            var frame = Rectangle.FromLTRB(
                Math.Max(0, left - margin),
                Math.Max(0, top - margin),
                Math.Min(width - 1, right + margin) + 1,
                Math.Min(height - 1, bottom + margin) + 1);

            // The crop is only worth taking when it covers fewer patches than the whole
            // picture does.
            return Patches(frame.Width, frame.Height) < Patches(width, height) ? frame : null;
        }
        finally
        {
            image.UnlockBits(data);
        }
    }

    /// <summary>
    /// A square of at most 64 pixels in the middle of a picture that has no model in it.
    /// </summary>
    private static Rectangle EmptyViewport(int width, int height)
    {
        // A picture smaller than 64 on a side gives a square with edge equal to its shorter side.
        var edge = Math.Min(64, Math.Min(width, height));
        return new Rectangle((width - edge) / 2, (height - edge) / 2, edge, edge);
    }

    /// <summary>
    /// How many 32-pixel patches cover the picture.
    /// </summary>
    private static int Patches(int width, int height)
        => ((width + VisionPatchPixels - 1) / VisionPatchPixels)
            * ((height + VisionPatchPixels - 1) / VisionPatchPixels);

    private static (int red, int green, int blue) Patch(
        byte[] pixels, int stride, int left, int top)
    {
        var red = 0;
        var green = 0;
        var blue = 0;
        for (var y = top; y < top + CornerPatchPixels; y++)
        {
            for (var x = left; x < left + CornerPatchPixels; x++)
            {
                var at = y * stride + x * 4;
                blue += pixels[at];
                green += pixels[at + 1];
                red += pixels[at + 2];
            }
        }

        const int Pixels = CornerPatchPixels * CornerPatchPixels;
        // Integer division truncates the average toward zero.
        return (red / Pixels, green / Pixels, blue / Pixels);
    }

    /// <summary>
    /// The colour at <paramref name="at"/> of the way down, between two others, so a
    /// background that shades from top to bottom is still recognised on every row.
    /// </summary>
    private static (int red, int green, int blue) Blend(
        (int red, int green, int blue) top, (int red, int green, int blue) bottom, double at)
        => (
            (int)Math.Round(top.red + (bottom.red - top.red) * at),
            (int)Math.Round(top.green + (bottom.green - top.green) * at),
            (int)Math.Round(top.blue + (bottom.blue - top.blue) * at));

    private static bool Alike(
        (int red, int green, int blue) a, (int red, int green, int blue) b)
        => Math.Abs(a.red - b.red) <= ChannelTolerance
            && Math.Abs(a.green - b.green) <= ChannelTolerance
            && Math.Abs(a.blue - b.blue) <= ChannelTolerance;
}
