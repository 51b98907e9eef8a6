using System.Drawing;
using System.Drawing.Imaging;
using Vellafen.Drawings.Contracts.Critique;

namespace Vellafen.AddIn.Core.Drawings.Critics;

/// <summary>Draws the numbered marks onto the sheet the critic looks at, so each question can
/// name a place instead of describing one.</summary>
public static class SetOfMarkOverlay
{
    /// <summary>The thickness of a box line, in output pixels.</summary>
    private const float StrokePx = 3f;

    /// <summary>The padding inside a mark's tag, in pixels, so a digit sits in a box and not on its edge.</summary>
    private const int LabelPadPx = 4;

    /// <summary>A mark's box on the sheet image: metres are origin bottom-left with Y up; pixels are origin top-left with Y down.</summary>
    public static (int X, int Y, int Width, int Height) PixelBox(
        double[] boxM, double sheetWidthM, double sheetHeightM, int imageWidth, int imageHeight)
    {
        // Each axis has its own scale, so a sheet and image with different aspect ratios still
        // line up.
        var pixelsPerMetreX = imageWidth / sheetWidthM;
        var pixelsPerMetreY = imageHeight / sheetHeightM;

        var left = (int)Math.Round(boxM[0] * pixelsPerMetreX);
        var right = (int)Math.Round(boxM[2] * pixelsPerMetreX);
        // Y is flipped: the box's upper metre edge (index 3) becomes the smaller pixel row. For
        // example, with a 1000-pixel-high image, 0.5 m tall sheet and box top at 0.4 m, top is
        // 1000 - 800 = 200.
        var top = (int)Math.Round(imageHeight - boxM[3] * pixelsPerMetreY);
        var bottom = (int)Math.Round(imageHeight - boxM[1] * pixelsPerMetreY);

        // The minimum and absolute value accept boxes given with corners in either order; width
        // and height are at least 1 pixel so a degenerate box still shows.
        return (Math.Min(left, right), Math.Min(top, bottom), Math.Max(1, Math.Abs(right - left)), Math.Max(1, Math.Abs(bottom - top)));
    }

    /// <summary>The same sheet, with every mark stroked and its id set in a tag at its top-left corner.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="png"/> or <paramref name="marks"/> is null.</exception>
    public static byte[] Draw(byte[] png, double sheetWidthM, double sheetHeightM, IReadOnlyList<CritiqueMark> marks)
    {
        ArgumentNullException.ThrowIfNull(png);
        ArgumentNullException.ThrowIfNull(marks);

        using var source = new MemoryStream(png);
        using var original = new Bitmap(source);

        // A fresh bitmap the sheet is copied into, so any source pixel format can be drawn over.
        using var drawn = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(drawn))
        {
            // The sheet is copied in before the smoothing settings, so only the marks are
            // antialiased.
            graphics.DrawImage(original, 0, 0, original.Width, original.Height);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            // The font grows with image width, about 1/90 of it, but never below 14 pixels, so
            // tags stay readable on small images.
            var fontSize = Math.Max(14f, drawn.Width / 90f);
            using var font = new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Bold, GraphicsUnit.Pixel);

            foreach (var mark in marks)
            {
                // A box with fewer than four numbers, or a sheet size that is zero or negative, is
                // skipped, since scaling would divide by zero.
                if (mark.BoxM.Length < 4 || sheetWidthM <= 0 || sheetHeightM <= 0) { continue; }

                var (X, Y, Width, Height) = PixelBox(mark.BoxM, sheetWidthM, sheetHeightM, drawn.Width, drawn.Height);
                var color = ColorFor(mark.Kind);

                using var pen = new Pen(color, StrokePx);
                graphics.DrawRectangle(pen, X, Y, Width, Height);

                var label = mark.Id;
                var labelSize = graphics.MeasureString(label, font);
                var tagWidth = (int)labelSize.Width + LabelPadPx * 2;
                var tagHeight = (int)labelSize.Height + LabelPadPx * 2;
                // The tag is kept inside the right and left image edges.
                var tagX = Math.Max(0, Math.Min(drawn.Width - tagWidth, X));
                // The tag sits above the box; at the top edge it is pushed down to row 0 and
                // overlaps the box.
                var tagY = Math.Max(0, Y - tagHeight);

                using var tag = new SolidBrush(color);
                graphics.FillRectangle(tag, tagX, tagY, labelSize.Width + LabelPadPx * 2, labelSize.Height + LabelPadPx * 2);
                graphics.DrawString(label, font, Brushes.White, tagX + LabelPadPx, tagY + LabelPadPx);
            }
        }

        using var output = new MemoryStream();
        drawn.Save(output, ImageFormat.Png);
        return output.ToArray();
    }

    private static Color ColorFor(string kind) => kind switch
    {
        "view" => Color.FromArgb(220, 30, 90, 200),
        "dimension" => Color.FromArgb(220, 200, 60, 30),
        "notes" => Color.FromArgb(220, 30, 140, 60),
        _ => Color.FromArgb(220, 90, 90, 90),
    };
}
