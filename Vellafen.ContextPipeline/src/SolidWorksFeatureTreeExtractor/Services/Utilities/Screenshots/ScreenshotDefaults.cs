using System.Drawing;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;

/// <summary>
///     Geometry used to assemble a paired view, and where the images of one request are named.
/// </summary>
/// <remarks>
///     A tile is the exact size of one half of the composite.
/// </remarks>
public static class ScreenshotDefaults {
    internal const string PngExtension = ".png";
    internal const string BitmapExtension = ".bmp";

    /// <summary>
    ///     Width of one view tile, in pixels.
    /// </summary>
    public const int ViewTileWidthPixels = 960;

    /// <summary>
    ///     Height of one view tile, in pixels.
    /// </summary>
    public const int ViewTileHeightPixels = 540;

    /// <summary>
    /// Raster size of a drawing sheet in pixels. Its 3400:2400 proportion differs from the 960:540
    /// view tile.
    /// </summary>
    internal const int DrawingSheetWidthPixels = 3400;
    internal const int DrawingSheetHeightPixels = 2400;

    /// <summary>
    ///     Number of views one pair places side by side.
    /// </summary>
    internal const int ViewsPerPair = 2;

    /// <summary>
    ///     The most drawing sheets one request may produce.
    /// </summary>
    internal const int MaxDrawingSheets = 8;

    internal const string IsometricView = "isometric";
    /// <summary>
    /// Padding added to every side of a crop region, as a fraction of the sheet frame. For example,
    /// 0.04 of a 3400-pixel-wide frame is 136 pixels.
    /// </summary>
    internal const double TileRegionPadFraction = 0.04;

    /// <summary>
    /// These are long-edge caps, not targets: an image already smaller is never enlarged. A crop
    /// whose width or height is under 16 pixels is dropped.
    /// </summary>
    internal const int TileOverviewLongEdgePixels = 1568;
    internal const int TileCropLongEdgePixels = 1500;
    internal const int TileMinEdgePixels = 16;

    /// <summary>
    ///     Total images a paired capture accounts for: one per view pair, plus one.
    /// </summary>
    internal static int ViewPairImageCount => ViewPairs.Length + 1;

    /// <summary>
    /// One tile is 960x540, so a side-by-side pair of two tiles is 1920x540.
    /// </summary>
    internal static Size ViewTile => new(ViewTileWidthPixels, ViewTileHeightPixels);
    internal static Size DrawingSheet => new(DrawingSheetWidthPixels, DrawingSheetHeightPixels);

    /// <summary>
    ///     The opposite pairs captured by a paired request.
    /// </summary>
    internal static readonly (string A, string B)[] ViewPairs =
        [("front", "back"), ("right", "left"), ("top", "bottom")];

    /// <summary>
    ///     The on-disk name of one captured image.
    /// </summary>
    internal static string ImageFileName(string name) => name + PngExtension;
}
