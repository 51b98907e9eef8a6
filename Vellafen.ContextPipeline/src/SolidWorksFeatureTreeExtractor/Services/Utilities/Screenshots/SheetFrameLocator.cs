using System.Drawing;
using System.Drawing.Imaging;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;

/// <summary>
///     Finds the drawn sheet rectangle inside a rendered drawing image, so callers can map normalized coordinates onto
///     the sheet rather than onto the surrounding white margin.
/// </summary>
/// <remarks>
///     <para>
///         The sheet is not guaranteed to cover the whole image - a drawing rendered at a fit scale leaves a white
///         margin around the sheet border.
///     </para>
///     <para>
///         The frame is located from dark pixels because the drawing body is the outline and geometry, which are near
///         black, while the paper is near white. When no dark pixel is found, or the frame reaches almost to the image
///         border, the whole image is returned.
///     </para>
/// </remarks>
internal static class SheetFrameLocator {
    /// <summary>
    ///     Any pixel at or below this grey level counts as drawn.
    /// </summary>
    internal const byte InkCeiling = 200;

    /// <summary>
    ///     One pixel in this many, along each axis, is examined.
    /// </summary>
    internal const int SampleStride = 2;

    /// <summary>
    ///     A located frame cut in from the border by no more than this fraction of the image on every side is treated as
    ///     the whole image.
    /// </summary>
    internal const double NegligibleInsetFraction = 0.01;

    /// <summary>
    ///     Returns the sheet rectangle, or the whole image when no drawn geometry is found.
    /// </summary>
    internal static Rectangle Locate(Bitmap sheet) {
        Rectangle whole = new(0, 0, sheet.Width, sheet.Height);
        // Locking as Format32bppArgb gives 4 bytes per pixel in B, G, R, A order whatever the
        // stored format, and the x * 4 indexing below relies on that.
        var data = sheet.LockBits(whole, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

        // The box starts inverted, with left past right and top past bottom, so the first ink
        // pixel sets it. If no ink is found it stays inverted and the whole image is returned.
        int left = sheet.Width;
        int top = sheet.Height;
        int right = -1;
        int bottom = -1;

        try {
            // One row buffer of Stride bytes is reused for every row. Stride can exceed Width * 4
            // because of row padding.
            var row = new byte[data.Stride];

            // Sampling every second row and column reads a quarter of the pixels. The located
            // edges can therefore sit up to one pixel inside the true ink edge.
            for (var y = 0; y < sheet.Height; y += SampleStride) {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);

                for (var x = 0; x < sheet.Width; x += SampleStride) {
                    var px = x * 4;

                    // Rec.601 luma, from the BGRA byte order of a 32bpp ARGB bitmap.
                    if ((299 * row[px + 2] + 587 * row[px + 1] + 114 * row[px]) / 1000 > InkCeiling) continue;

                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }
            }
        }
        finally {
            // Unlocking in finally keeps the bitmap from being left locked if a row copy throws.
            sheet.UnlockBits(data);
        }

        if (right < left || bottom < top) return whole;

        // FromLTRB treats right and bottom as exclusive, hence the + 1: ink from x = 10 to x = 20
        // gives a width of 11.
        var located = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        // On a 3400x2400 image, a frame within 34 pixels of the left and right edges and within 24
        // pixels of the top and bottom counts as the whole image.
        return IsNegligible(located, whole) ? whole : located;
    }

    private static bool IsNegligible(Rectangle located, Rectangle whole) =>
        located.Left <= whole.Width * NegligibleInsetFraction &&
        located.Top <= whole.Height * NegligibleInsetFraction &&
        whole.Right - located.Right <= whole.Width * NegligibleInsetFraction &&
        whole.Bottom - located.Bottom <= whole.Height * NegligibleInsetFraction;
}
