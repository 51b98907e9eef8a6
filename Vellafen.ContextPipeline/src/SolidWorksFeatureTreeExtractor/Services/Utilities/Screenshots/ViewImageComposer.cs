using System.Drawing;
using System.Drawing.Imaging;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;

/// <summary>
///     Joins two separately exported view images into the single side-by-side image a paired view request asked for.
/// </summary>
/// <remarks>
///     <c>SaveAs</c> writes one file per save, so the active viewport has to be exported once per half rather than once
///     per request. The two saves are composited here.
/// </remarks>
internal static class ViewImageComposer {
    /// <summary>
    /// Each half is stretched to the tile size whatever its own size, so a HiDPI export larger than
    /// requested is scaled back. Aspect ratio is not preserved if an export differs in proportion.
    /// </summary>
    internal static void SaveSideBySide(string leftPath, string rightPath, string outputPath, Size tile) {
        // Image.FromFile keeps the file locked until disposal, so the input temporaries cannot be
        // deleted until this method returns.
        using var left = Image.FromFile(leftPath);
        using var right = Image.FromFile(rightPath);
        using var composite = new Bitmap(tile.Width * ScreenshotDefaults.ViewsPerPair, tile.Height);
        using var graphics = Graphics.FromImage(composite);

        // An export that carried no explicit background leaves a transparent edge that composites as a black halo on
        // dark viewers. Filling the whole composite first makes any exposed area an intentional white.
        graphics.Clear(Color.White);
        graphics.DrawImage(left, 0, 0, tile.Width, tile.Height);
        graphics.DrawImage(right, tile.Width, 0, tile.Width, tile.Height);

        var directory = Path.GetDirectoryName(outputPath);
        // GetDirectoryName is empty for a bare file name, and the save then goes to the current
        // directory.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        composite.Save(outputPath, ImageFormat.Png);
    }
}
