extern alias cp;

using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using cp::Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using cp::Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;
using Xunit;

namespace Vellafen.Tests.ContextPipeline;

public class SheetImageTests
{
    private static byte[] Png(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    private static Bitmap Decode(byte[] png)
    {
        using var stream = new MemoryStream(png);
        return new Bitmap(Image.FromStream(stream));
    }

    /// <summary>A white 3400x2400 sheet with a red block filling pixels [x, x+w) x [y, y+h) (top-left origin).</summary>
    private static Bitmap Sheet(Rectangle red, Rectangle? frame = null)
    {
        var sheet = new Bitmap(3400, 2400);
        using var g = Graphics.FromImage(sheet);
        g.Clear(Color.White);
        if (frame is { } f) g.DrawRectangle(new Pen(Color.Black, 1), f);
        g.FillRectangle(Brushes.Red, red);
        return sheet;
    }

    private static bool Reddish(Color c) => c.R > 200 && c.G < 60 && c.B < 60;

    [Fact]
    public void Screenshot_service_tiles_a_sheet_into_an_overview_and_bottom_origin_crops()
    {
        // Red in the lower-left: x 0.125..0.25, y 0.125..0.25 measured from the bottom (pixel rows 1800..2100).
        using var sheet = Sheet(new Rectangle(425, 1800, 425, 300));
        var tiles = new ScreenshotService().TileSheetImage(Png(sheet), new[]
        {
            new[] { 0.25, 0.25, 0.125, 0.125 },
            new[] { 0.5, 0.5, 0.5, 0.5 }
        }, padFraction: 0);

        Assert.Equal(2, tiles.Count); // the zero-size second region is dropped without a placeholder
        using var overview = Decode(tiles[0]);
        Assert.Equal(new Size(1568, 1106), overview.Size);
        using var crop = Decode(tiles[1]);
        Assert.Equal(new Size(425, 300), crop.Size);
        Assert.True(Reddish(crop.GetPixel(1, 1)) && Reddish(crop.GetPixel(423, 298)));
    }

    [Fact]
    public void Sheet_image_tiler_maps_regions_through_the_sheet_frame_inside_the_margin()
    {
        // The sheet border (pixels 200..3200 x 200..2200) sits inside a white margin; the red block lies at
        // x 0.70..0.80, y 0.15..0.35 (from the bottom) of that frame.
        using var sheet = Sheet(new Rectangle(2310, 1510, 280, 380), new Rectangle(200, 200, 3000, 2000));
        var tiles = new SheetImageTiler(null!).Tile(Png(sheet), new[] { new[] { 0.70, 0.15, 0.80, 0.35 } });

        Assert.Equal(2, tiles.Count);
        using var crop = Decode(tiles[1]);
        // Padded by 0.04 on each side: 0.18 x 0.28 of the ~3001 x 2001 px frame (the whole raster would give 612 x 672).
        Assert.InRange(crop.Width, 539, 543);
        Assert.InRange(crop.Height, 559, 563);
        Assert.True(Reddish(crop.GetPixel(270, 280)));
        Assert.False(Reddish(crop.GetPixel(5, 5)));
    }

    [Fact]
    public void View_image_composer_puts_two_exports_side_by_side_at_the_tile_size()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vellafen-compose-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            string Export(string name, Color color, Size size)
            {
                using var image = new Bitmap(size.Width, size.Height);
                using (var g = Graphics.FromImage(image)) g.Clear(color);
                var path = Path.Combine(dir, name);
                image.Save(path, ImageFormat.Png);
                return path;
            }

            var left = Export("front.png", Color.Blue, new Size(1920, 1080)); // a HiDPI export twice the tile
            var right = Export("back.png", Color.Green, new Size(960, 540));
            var output = Path.Combine(dir, "pairs", "front_back.png");

            ViewImageComposer.SaveSideBySide(left, right, output, ScreenshotDefaults.ViewTile);

            using var composite = new Bitmap(output);
            Assert.Equal(new Size(1920, 540), composite.Size);
            Assert.Equal(Color.Blue.ToArgb(), composite.GetPixel(480, 270).ToArgb());
            Assert.Equal(Color.Green.ToArgb(), composite.GetPixel(1440, 270).ToArgb());
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
