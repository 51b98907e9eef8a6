using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;

/// <summary>
/// Writes one SolidWorks document out as an image file.
///
/// SaveBMP is tried first for every document: it renders the active view at the requested size. Its output is a
/// bitmap, so a non-bitmap target is rasterized afterwards and the temporary .bmp is deleted.
///
/// SaveAs4 is the fallback for a drawing only: on a part it leaves the derived flat-pattern configuration
/// needing a rebuild and reports the part as saved.
/// </summary>
/// <remarks>
/// The raster written may differ in size from the one requested, so the exporter reports what was actually
/// written and logs the difference where it happens rather than letting a caller discover it downstream.
/// </remarks>
internal sealed class DocumentImageExporter
{
    private readonly ILogger? _logger;

    internal DocumentImageExporter(ILogger? logger)
    {
        _logger = logger;
    }

    internal ExportedImage TryExport(IModelDoc2 modelDoc, string outputPath, Size size)
    {
        try
        {
            // The directory is created first because both SaveBMP and SaveAs4 write into it.
            EnsureDirectory(outputPath);

            // Both successful paths measure the file on disk, because the caller sizes later work
            // from the written raster, not from the request.
            if (TrySaveBitmap(modelDoc, outputPath, size))
                return Measured(outputPath, size);

            // Only a drawing may fall back to SaveAs4; on a part it would mark the flat-pattern
            // configuration as needing a rebuild and report the part as saved.
            if (IsDrawing(modelDoc) && TrySaveAs(modelDoc, outputPath))
                return Measured(outputPath, size);

            _logger?.LogWarning(
                "Screenshot: SaveBMP wrote nothing for {Path}; no screenshot captured. SaveAs is the fallback for a "
                + "drawing only: on a part it leaves the derived flat-pattern configuration needing a rebuild and "
                + "reports the part as saved",
                outputPath);
            return ExportedImage.NotWritten(outputPath, size);
        }
        catch (Exception ex)
        {
            // Any unexpected throw, including from directory creation, is turned into a
            // not-written result so one capture never fails the caller.
            _logger?.LogError(ex, "Failed to export document image to {Path}", outputPath);
            return ExportedImage.NotWritten(outputPath, size);
        }
    }

    /// <summary>
    /// Attaches the size actually on disk, warning where it differs from the size asked for.
    /// </summary>
    ExportedImage Measured(string outputPath, Size requested)
    {
        var written = ReadRasterSize(outputPath);

        // A raster that cannot be read measures as Size.Empty, which always differs from a
        // non-empty request, so an unreadable file is also warned about here.
        if (written != requested)
            _logger?.LogWarning(
                "Screenshot: {Path} was requested at {RequestedWidth}x{RequestedHeight} and written at "
                + "{WrittenWidth}x{WrittenHeight}. SaveAs4 ignores the requested size, so a caller that trusted "
                + "the request would size a vision tile against a raster that does not exist.",
                outputPath, requested.Width, requested.Height, written.Width, written.Height);

        return new ExportedImage(Saved: true, requested, written, outputPath);
    }

    Size ReadRasterSize(string path)
    {
        try
        {
            // The image is disposed at once so the file is not left locked for the caller.
            using var image = Image.FromFile(path);
            return new Size(image.Width, image.Height);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Could not measure the raster written to {Path}", path);
            return Size.Empty;
        }
    }

    private static void EnsureDirectory(string outputPath)
    {
        var directory = Path.GetDirectoryName(outputPath);

        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
    }

    private bool TrySaveAs(IModelDoc2 modelDoc, string outputPath)
    {
        try
        {
            var errors = 0;
            var warnings = 0;
            // Success needs all three: a true return, zero errors, and a file actually on disk,
            // since any one alone can mislead.
            var saved = modelDoc.SaveAs4(outputPath, 0, 1, ref errors, ref warnings);

            _logger?.LogDebug(
                "SaveAs4 {Path}: saved={Saved}, errors={Errors}, warnings={Warnings}",
                outputPath, saved, errors, warnings);

            return saved && errors == 0 && File.Exists(outputPath);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "SaveAs4 failed for {Path}", outputPath);
            return false;
        }
    }

    /// <summary>
    /// Renders the active view into the requested image file.
    ///
    /// The temporary .bmp is converted to PNG when the requested file is not itself a bitmap, and removed
    /// afterwards; when the requested file is a bitmap the render already is the requested file.
    /// </summary>
    /// <param name="modelDoc">Document whose active view is rendered.</param>
    /// <param name="outputPath">Requested image path; a .bmp extension keeps the bitmap, anything else gets PNG.</param>
    /// <param name="size">Pixel size of the rendered bitmap.</param>
    private bool TrySaveBitmap(IModelDoc2 modelDoc, string outputPath, Size size)
    {
        // The render always goes to a .bmp beside the target; when the target is already .bmp this
        // is the target path itself.
        var temporaryPath = Path.ChangeExtension(outputPath, ".bmp");

        try
        {
            // A true return without a file on disk is still treated as a failure.
            if (!modelDoc.SaveBMP(temporaryPath, size.Width, size.Height) || !File.Exists(temporaryPath))
            {
                _logger?.LogDebug("SaveBMP produced no file for {Path}", outputPath);
                return false;
            }

            // For a .bmp target the render is the result, so the temporary must not be deleted.
            if (WantsBitmap(outputPath))
                return true;

            // The bitmap is disposed before the delete below, otherwise the open handle could keep
            // the temporary file from being removed.
            using (var bitmap = new Bitmap(temporaryPath))
            {
                bitmap.Save(outputPath, ImageFormat.Png);
            }

            // Removal is best effort; a leftover temporary does not undo a conversion that already
            // succeeded.
            ScreenshotTempFiles.TryDelete(temporaryPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "SaveBMP failed for {Path}", outputPath);
            return false;
        }
    }

    private static bool IsDrawing(IModelDoc2 modelDoc)
        => modelDoc.GetType() == (int)swDocumentTypes_e.swDocDRAWING;

    private static bool WantsBitmap(string outputPath)
        => string.Equals(Path.GetExtension(outputPath), ".bmp", StringComparison.OrdinalIgnoreCase);
}
