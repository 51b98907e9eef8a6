/*
 * Exports SolidWorks model views and drawing sheets as PNG files, and splits a sheet PNG into an
 * overview plus cropped tiles. Model captures orient the one shared active view through
 * SetupIsometricView or SetupStandardView, then export through SaveDocumentToImage, which tries
 * three API routes before grabbing the application window from the screen. Every view is oriented
 * and then captured before the next orientation change. Composite layouts write each view to a
 * GUID-named temp PNG, draw it onto a white canvas and delete the temps. Drawing methods open a
 * file silently and read-only when needed, render one or every sheet, and close only documents
 * they opened.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities
{
    /// <summary>
    /// PNG capture for model windows and drawing sheets.
    /// <para>
    /// Capture order: <c>IModelDoc2.SaveAs4</c>, then <c>ModelDocExtension.SaveBMP3</c>,
    /// then <c>GetRenderBitmap</c>, then an OS capture of the application window as fallback.
    /// </para>
    /// </summary>
    public sealed class ScreenshotService
    {
        /// <summary>
        /// Optional sink. Every log call goes through the null-conditional operator, so a null
        /// logger silences logging without changing control flow or return values.
        /// </summary>
        private readonly ILogger? _logger;

        public ScreenshotService(ILogger? logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Captures isometric view and arranges it in a quadrant of the canvas.
        /// Matches Python: capture_isometric_with_quadrant
        /// </summary>
        public bool CaptureIsometricWithQuadrant(IModelDoc2 modelDoc, string outputPath, int quadrant = 1, Size? canvasSize = null, Size? screenshotSize = null)
        {
            try
            {
                // The defaults give a 1920×1080 canvas and a 960×540 tile, which is exactly one
                // quarter of the area. Quadrants 1–4 therefore tile the canvas without overlap.
                var canvas = canvasSize ?? new Size(1920, 1080);
                var screenshot = screenshotSize ?? new Size(960, 540);

                _logger?.LogDebug("Capturing isometric screenshot (quadrant {Quadrant}, canvas {Width}x{Height})", 
                    quadrant, canvas.Width, canvas.Height);

                // Set up isometric view
                if (!SetupIsometricView(modelDoc))
                {
                    _logger?.LogWarning("Failed to set up isometric view");
                    // Returning here happens before any capture, so no temp file or output image
                    // has been written yet.
                    return false;
                }

                // Capture screenshot to temp file
                var tempPath = Path.Combine(Path.GetTempPath(), $"sw_capture_{Guid.NewGuid()}.png");
                // The capture goes to a GUID-named file in the temp folder so repeated calls
                // cannot collide. That file is read back below and composited, rather than written
                // to outputPath directly.
                if (!CaptureScreenshot(modelDoc, tempPath, screenshot.Width, screenshot.Height))
                {
                    _logger?.LogWarning("Failed to capture screenshot");
                    return false;
                }

                // Create canvas image and place screenshot in quadrant
                using var canvasImage = new Bitmap(canvas.Width, canvas.Height);
                // The canvas is cleared to white first. Only the chosen quadrant receives pixels,
                // and the other three stay blank.
                using var graphics = Graphics.FromImage(canvasImage);
                
                // Set white background
                graphics.Clear(Color.White);

                // Load screenshot and calculate position
                using var screenshotImage = Image.FromFile(tempPath);
                // Worked example with the defaults: quadrant 2 gives (1920 − 960, 0) = (960, 0)
                // and quadrant 4 gives (960, 540). The loaded image is stretched to the tile size
                // whatever size it actually came back at.
                var position = GetQuadrantPosition(quadrant, canvas, screenshot);
                
                // Draw screenshot at calculated position
                graphics.DrawImage(screenshotImage, position.X, position.Y, screenshot.Width, screenshot.Height);
                
                // Optional: Draw border around screenshot area (helps debugging)
                if (_logger?.IsEnabled(LogLevel.Debug) == true)
                {
                    // The border is drawn into the saved PNG, so the output pixels differ
                    // depending on whether debug logging is enabled.
                    using var pen = new Pen(Color.LightGray, 1);
                    graphics.DrawRectangle(pen, position.X, position.Y, screenshot.Width, screenshot.Height);
                }

                // Save final image
                var directory = Path.GetDirectoryName(outputPath);
                // Creating the parent folder lets callers pass a path in a directory that does not
                // exist yet. A bare file name has no directory part and skips this step.
                if (!string.IsNullOrEmpty(directory))
                    System.IO.Directory.CreateDirectory(directory);

                canvasImage.Save(outputPath, ImageFormat.Png);

                // Cleanup temp file (release the file lock first)
                screenshotImage.Dispose();
                // A failed delete is swallowed, which leaves the temp file behind but does not
                // turn a saved image into a failure.
                try { File.Delete(tempPath); } catch { }

                _logger?.LogInformation("Screenshot saved: {OutputPath}", outputPath);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from view setup, image loading, drawing or saving becomes false
                // rather than propagating.
                _logger?.LogError(ex, "Failed to capture isometric screenshot");
                return false;
            }
        }

        /// <summary>
        /// Captures a simple isometric view without quadrant layout.
        /// </summary>
        public bool CaptureIsometric(IModelDoc2 modelDoc, string outputPath, int width = 1920, int height = 1080)
        {
            try
            {
                _logger?.LogDebug("Capturing simple isometric screenshot ({Width}x{Height})", width, height);

                if (!SetupIsometricView(modelDoc))
                {
                    _logger?.LogWarning("Failed to set up isometric view");
                    return false;
                }

                // Unlike the quadrant variant, this writes straight to outputPath at the requested
                // size, with no white canvas and no temp file.
                return CaptureScreenshot(modelDoc, outputPath, width, height);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to capture isometric screenshot");
                return false;
            }
        }

        // Windows API for window capture
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

        /// <summary>
        /// Mirrors the Win32 RECT layout of four 32-bit ints. Sequential layout keeps the field
        /// order, so the out parameter of GetWindowRect fills Left, Top, Right and Bottom
        /// correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            /// <summary>
            /// These are screen coordinates. CaptureScreenFallback derives width as Right − Left
            /// and height as Bottom − Top.
            /// </summary>
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Captures all views and places them in a 4x2 grid on a composite image.
        /// Matches Python: capture_all_views
        /// </summary>
        public bool CaptureAllViews(IModelDoc2 modelDoc, string outputPath, Size? canvasSize = null, Size? screenshotSize = null)
        {
            try
            {
                // With the default 3840×2160 canvas and 960×540 tiles, four columns span the full
                // 3840 width and the two rows cover the top 1080 pixels.
                var canvas = canvasSize ?? new Size(3840, 2160);
                var screenshot = screenshotSize ?? new Size(960, 540);

                _logger?.LogDebug("Capturing all views (canvas {Width}x{Height}, {Cols}x{Rows} grid)", 
                    canvas.Width, canvas.Height, 4, 2);

                // Define views to capture (matching Python)
                // View labels are just for identification, views are set by orientation name
                var views = new[]
                {
                    ("Isometric", new Func<bool>(() => SetupIsometricView(modelDoc))),
                    ("Front", new Func<bool>(() => SetupStandardView(modelDoc, swStandardViews_e.swFrontView, "*Front"))),
                    ("Back", new Func<bool>(() => SetupStandardView(modelDoc, swStandardViews_e.swBackView, "*Back"))),
                    ("Top", new Func<bool>(() => SetupStandardView(modelDoc, swStandardViews_e.swTopView, "*Top"))),
                    ("Bottom", new Func<bool>(() => SetupStandardView(modelDoc, swStandardViews_e.swBottomView, "*Bottom"))),
                    ("Right", new Func<bool>(() => SetupStandardView(modelDoc, swStandardViews_e.swRightView, "*Right"))),
                    ("Left", new Func<bool>(() => SetupStandardView(modelDoc, swStandardViews_e.swLeftView, "*Left")))
                };

                // Create composite canvas
                using var compositeImage = new Bitmap(canvas.Width, canvas.Height);
                using var graphics = Graphics.FromImage(compositeImage);
                graphics.Clear(Color.White);

                // Four columns by two rows give eight cells for the seven views listed above.
                int cols = 4;
                int rows = 2;

                // Capture each view and place in grid
                int viewIndex = 0;
                // Setups run in array order and only when the loop reaches them, so isometric
                // lands in cell 0 and Front in cell 1, provided every earlier view succeeded.
                foreach (var (viewName, setupView) in views)
                {
                    try
                    {
                        _logger?.LogDebug("Capturing {ViewName} view", viewName);
                        
                        // A failed setup skips the view without advancing viewIndex. The next
                        // successful view takes the free cell, so the grid stays packed from the
                        // top-left.
                        if (!setupView())
                        {
                            _logger?.LogWarning("Failed to set up {ViewName} view", viewName);
                            continue;
                        }

                        // Wait for view to stabilize (matches Python version)
                        System.Threading.Thread.Sleep(500);

                        // Capture screenshot to temporary file
                        var tempPath = Path.Combine(Path.GetTempPath(), $"sw_capture_{viewName}_{Guid.NewGuid()}.png");
                        // The temp name carries the view label plus a GUID. If the capture fails,
                        // any partial file is deleted and the view is skipped.
                        if (!CaptureScreenshot(modelDoc, tempPath, screenshot.Width, screenshot.Height))
                        {
                            _logger?.LogWarning("Failed to capture {ViewName} screenshot", viewName);
                            try { File.Delete(tempPath); } catch { }
                            continue;
                        }

                        // Calculate grid position
                        int row = viewIndex / cols;
                        int col = viewIndex % cols;
                        int x = col * screenshot.Width;
                        int y = row * screenshot.Height;

                        // Load and draw screenshot into grid position
                        using (var viewImage = Image.FromFile(tempPath))
                        {
                            // Image.FromFile holds the file open until disposal. Closing the using
                            // block before the delete below keeps that delete from hitting a
                            // locked file.
                            graphics.DrawImage(viewImage, x, y, screenshot.Width, screenshot.Height);
                        }

                        // Cleanup temp file
                        try { File.Delete(tempPath); } catch { }
                        
                        // The index advances only after a successful draw, which is what keeps
                        // skipped views from leaving gaps.
                        viewIndex++;
                    }
                    catch (Exception ex)
                    {
                        // Per-view errors are logged and swallowed so one bad view does not abort
                        // the composite.
                        _logger?.LogError(ex, "Error capturing {ViewName} view", viewName);
                    }
                }

                // Save composite image
                var directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(directory))
                    System.IO.Directory.CreateDirectory(directory);

                // The composite is saved, and true returned, however many views were skipped. Only
                // an exception outside the per-view loop yields false.
                compositeImage.Save(outputPath, ImageFormat.Png);

                _logger?.LogInformation("All views screenshot saved: {OutputPath}", outputPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to capture all views");
                return false;
            }
        }

        /// <summary>
        /// Captures the three opposing view pairs (front/back, right/left, top/bottom) as side-by-side PNGs,
        /// plus an isometric image (four files in total), under
        /// <c>&lt;outputDirectory&gt;/screenshots/</c>.
        /// </summary>
        public List<string> CaptureViewPairs(IModelDoc2 modelDoc, string outputDirectory, Size screenshotSize = default)
        {
            // Paths come back in the order front_back, right_left, top_bottom, isometric. A
            // shorter list means the step after the last returned path failed, and the earlier
            // files stay on disk.
            var paths = new List<string>();
            // A null document or an empty directory returns the empty list without touching the
            // file system.
            if (modelDoc == null || string.IsNullOrEmpty(outputDirectory))
                return paths;

            // Explicit defaults — refuse sizes whose Width or Height is 0.
            if (screenshotSize.Width <= 0 || screenshotSize.Height <= 0)
                screenshotSize = Screenshots.ScreenshotDefaults.ViewTile;

            // All outputs land in a screenshots subfolder of outputDirectory. That folder is
            // created outside the try below, so an exception here reaches the caller.
            var shotDir = Path.Combine(outputDirectory, "screenshots");
            Directory.CreateDirectory(shotDir);

            // Each tuple holds the output file name, then a label and setup delegate for the left
            // tile, then the same for the right tile. The delegates capture modelDoc and run only
            // inside CaptureTwoViewsComposite.
            var pairs = new[]
            {
                ("front_back.png", "Front", (Func<bool>)(() => SetupStandardView(modelDoc, swStandardViews_e.swFrontView, "*Front")),
                    "Back", (Func<bool>)(() => SetupStandardView(modelDoc, swStandardViews_e.swBackView, "*Back"))),
                ("right_left.png", "Right", (Func<bool>)(() => SetupStandardView(modelDoc, swStandardViews_e.swRightView, "*Right")),
                    "Left", (Func<bool>)(() => SetupStandardView(modelDoc, swStandardViews_e.swLeftView, "*Left"))),
                ("top_bottom.png", "Top", (Func<bool>)(() => SetupStandardView(modelDoc, swStandardViews_e.swTopView, "*Top")),
                    "Bottom", (Func<bool>)(() => SetupStandardView(modelDoc, swStandardViews_e.swBottomView, "*Bottom")))
            };

            try
            {
                foreach (var (fileName, name1, setup1, name2, setup2) in pairs)
                {
                    var outPath = Path.Combine(shotDir, fileName);
                    // The first failed pair ends the method, so later pairs and the isometric
                    // image are not attempted.
                    if (!CaptureTwoViewsComposite(modelDoc, setup1, setup2, name1, name2, outPath, screenshotSize))
                    {
                        _logger?.LogWarning("Failed to capture pair {FileName}", fileName);
                        return paths;
                    }
                    paths.Add(outPath);
                }

                // Isometric image (4th file).
                var isoPath = Path.Combine(shotDir, "isometric.png");
                if (!SetupIsometricView(modelDoc))
                {
                    _logger?.LogWarning("Failed to set up isometric view");
                    return paths;
                }

                // The pause between changing orientation and exporting follows the same pattern as
                // the other capture paths, so the view can settle before the export.
                Thread.Sleep(500);
                // The isometric image is a single tile at screenshotSize. It is therefore half as
                // wide as the pair files, which are 2 × Width.
                if (!CaptureScreenshot(modelDoc, isoPath, screenshotSize.Width, screenshotSize.Height))
                {
                    _logger?.LogWarning("Failed to capture isometric screenshot");
                    return paths;
                }

                paths.Add(isoPath);
                _logger?.LogInformation("CaptureViewPairs saved 4 images to {Dir}", shotDir);
                return paths;
            }
            catch (Exception ex)
            {
                // Exceptions raised inside this try return whatever paths were collected before
                // the failure.
                _logger?.LogError(ex, "Failed to capture view pairs");
                return paths;
            }
        }

        /// <summary>
        /// Captures specifically-requested views by using SolidWorks named orientations
        /// (front/back/left/right/top/bottom/isometric). Each view changes the active model view
        /// and captures a screenshot. Duplicate requested views are captured once.
        /// </summary>
        public Dictionary<string, string> CaptureViews(
            IModelDoc2 modelDoc,
            IEnumerable<string> viewNames,
            string outputDirectory,
            Size screenshotSize = default)
        {
            // Keys are canonical view names compared ignoring case. Values are the PNG paths
            // written.
            var captured = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A whitespace-only outputDirectory counts as missing here, whereas CaptureViewPairs
            // rejects only null or empty.
            if (modelDoc == null || viewNames == null || string.IsNullOrWhiteSpace(outputDirectory))
                return captured;

            // Zero or negative dimensions fall back to the shared tile default. This is how a
            // default(Size) argument is handled.
            if (screenshotSize.Width <= 0 || screenshotSize.Height <= 0)
                screenshotSize = Screenshots.ScreenshotDefaults.ViewTile;

            Directory.CreateDirectory(outputDirectory);

            // Blank entries are dropped and the rest are trimmed and de-duplicated ignoring case.
            // De-duplication works on the raw text, before NormalizeViewName maps aliases.
            foreach (var requested in viewNames.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // An unknown name and a failed orientation change are handled the same way: logged
                // and skipped, with no file written.
                if (!TrySetupRequestedView(modelDoc, requested, out var viewName))
                {
                    _logger?.LogWarning("Unsupported or failed screenshot view: {View}", requested);
                    continue;
                }

                try
                {
                    Thread.Sleep(500);
                    // The file is named after the canonical name, so a request for 'Top View'
                    // writes top.png.
                    var outputPath = Path.Combine(outputDirectory, viewName + ".png");
                    // Only successful captures enter the dictionary, so a missing key means the
                    // view was unsupported or failed.
                    if (CaptureScreenshot(modelDoc, outputPath, screenshotSize.Width, screenshotSize.Height))
                        captured[viewName] = outputPath;
                    else
                        _logger?.LogWarning("Failed to capture {View} screenshot", viewName);
                }
                catch (Exception ex)
                {
                    // A per-view exception is logged and the loop moves on to the next requested
                    // view.
                    _logger?.LogError(ex, "Error capturing requested view {View}", requested);
                }
            }

            return captured;
        }

        /// <summary>
        /// canonicalName is assigned before the switch, so it holds the normalized text even when
        /// false is returned. CaptureViews uses it only on success.
        /// </summary>
        private bool TrySetupRequestedView(IModelDoc2 modelDoc, string requestedView, out string canonicalName)
        {
            canonicalName = NormalizeViewName(requestedView);
            // Only the seven canonical names reach an orientation call. Anything else returns
            // false without touching the view.
            return canonicalName switch
            {
                "front" => SetupStandardView(modelDoc, swStandardViews_e.swFrontView, "*Front"),
                "back" => SetupStandardView(modelDoc, swStandardViews_e.swBackView, "*Back"),
                "right" => SetupStandardView(modelDoc, swStandardViews_e.swRightView, "*Right"),
                "left" => SetupStandardView(modelDoc, swStandardViews_e.swLeftView, "*Left"),
                "top" => SetupStandardView(modelDoc, swStandardViews_e.swTopView, "*Top"),
                "bottom" => SetupStandardView(modelDoc, swStandardViews_e.swBottomView, "*Bottom"),
                "isometric" => SetupIsometricView(modelDoc),
                _ => false
            };
        }

        private static string NormalizeViewName(string requestedView)
        {
            // Lower-cases the name and turns hyphens and spaces into underscores before alias
            // matching. ' Back-View ' becomes 'back_view' and then 'back', and 'ISO' becomes
            // 'isometric'. Names outside the alias table pass through unchanged, and null becomes
            // an empty string.
            var normalized = (requestedView ?? string.Empty).Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            return normalized switch
            {
                "iso" or "isometric_view" => "isometric",
                "front_view" => "front",
                "back_view" or "behind" => "back",
                "right_view" => "right",
                "left_view" => "left",
                "top_view" or "above" => "top",
                "bottom_view" or "below" => "bottom",
                _ => normalized
            };
        }

        /// <summary>
        /// Captures two orientations in sequence and places them side by side on a white canvas
        /// twice the tile width. With 960×540 tiles the result is 1920×540, with the first view at
        /// x = 0 and the second at x = 960.
        /// </summary>
        private bool CaptureTwoViewsComposite(IModelDoc2 modelDoc, Func<bool> setup1, Func<bool> setup2, string name1, string name2, string outputPath, Size screenshotSize)
        {
            try
            {
                // Both captures read the one active view, so each setup is followed by its own
                // capture before the next setup runs.
                if (!setup1())
                {
                    _logger?.LogWarning("Failed to set up {Name} view", name1);
                    return false;
                }

                Thread.Sleep(500);

                var tempPath1 = Path.Combine(Path.GetTempPath(), $"sw_{name1}_{Guid.NewGuid()}.png");
                if (!CaptureScreenshot(modelDoc, tempPath1, screenshotSize.Width, screenshotSize.Height))
                {
                    try { File.Delete(tempPath1); } catch { }
                    return false;
                }

                // On this failure path the first temp image is deleted before returning, so no
                // temp file from this pair is left.
                if (!setup2())
                {
                    try { File.Delete(tempPath1); } catch { }
                    _logger?.LogWarning("Failed to set up {Name} view", name2);
                    return false;
                }

                Thread.Sleep(500);
                var tempPath2 = Path.Combine(Path.GetTempPath(), $"sw_{name2}_{Guid.NewGuid()}.png");
                // If the second capture fails, both temp paths are deleted, including any partial
                // second file.
                if (!CaptureScreenshot(modelDoc, tempPath2, screenshotSize.Width, screenshotSize.Height))
                {
                    try { File.Delete(tempPath1); } catch { }
                    try { File.Delete(tempPath2); } catch { }
                    return false;
                }

                // Both temp images stay open for the whole compose. The using blocks release them
                // before the deletes below, which would otherwise hit locked files.
                using (var img1 = Image.FromFile(tempPath1))
                using (var img2 = Image.FromFile(tempPath2))
                using (var canvas = new Bitmap(screenshotSize.Width * 2, screenshotSize.Height))
                using (var graphics = Graphics.FromImage(canvas))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(img1, 0, 0, screenshotSize.Width, screenshotSize.Height);
                    graphics.DrawImage(img2, screenshotSize.Width, 0, screenshotSize.Width, screenshotSize.Height);

                    var dir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    // The output folder is created just before saving, so outputPath may point
                    // into a directory that does not exist yet.
                    canvas.Save(outputPath, ImageFormat.Png);
                }

                try { File.Delete(tempPath1); } catch { }
                try { File.Delete(tempPath2); } catch { }
                
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from setup, decoding or saving yield false, which CaptureViewPairs
                // treats like any other failed pair.
                _logger?.LogError(ex, "CaptureTwoViewsComposite failed");
                return false;
            }
        }

        /// <summary>
        /// Sets up isometric view for 3D models.
        /// </summary>
        private bool SetupIsometricView(IModelDoc2 modelDoc)
        {
            try
            {
                // Without an active model view there is nothing to orient, so this returns false
                // before changing anything.
                if (modelDoc.ActiveView is not IModelView)
                {
                    _logger?.LogWarning("Could not get active model view");
                    return false;
                }

                // Zoom-to-fit first so the isometric orientation below frames the whole model.
                try { modelDoc.ViewZoomtofit2(); } catch (Exception ex)
                {
                    // If ViewZoomtofit2 throws, a late-bound ViewZoomToFit is tried through
                    // ComInteropHelpers. If both fail, the failure is ignored and orientation
                    // still proceeds.
                    _logger?.LogDebug(ex, "ViewZoomtofit2 failed, trying ViewZoomToFit");
                    try { ComInteropHelpers.SafeInvokeObject(modelDoc, "ViewZoomToFit"); } catch { }
                }

                // Set isometric view using named view, falling back to the numeric orientation.
                try
                {
                    // Completing without an exception counts as success; no return value is
                    // checked.
                    modelDoc.ShowNamedView2("*Isometric", -1);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "ShowNamedView2 failed, trying numeric orientation");
                    try
                    {
                        var activeView = modelDoc.ActiveView;
                        // The fallback invokes Orientation3 by reflection on the view's runtime
                        // type, with a fixed numeric orientation and a false flag. Only if this
                        // also throws does the method return false.
                        activeView?.GetType().InvokeMember("Orientation3", System.Reflection.BindingFlags.InvokeMethod, null, activeView, new object[] { 7, false });
                    }
                    catch (Exception inner)
                    {
                        _logger?.LogWarning(inner, "Failed to set isometric view orientation");
                        return false;
                    }
                }

                // Re-fit the camera after the orientation change so the part fills the frame.
                try { modelDoc.ViewZoomtofit2(); } catch { }

                // Set display mode to shaded (swViewDisplayModeShaded = 4)
                try
                {
                    ComInteropHelpers.SafeSetProperty(modelDoc, "DisplayMode", 4);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Failed to set display mode");
                }

                // True means the orientation was applied by one of the two routes. Zoom and
                // display-mode failures do not change the result.
                return true;
            }
            catch (Exception ex)
            {
                // Covers exceptions outside the inner try blocks, such as reading ActiveView
                // itself.
                _logger?.LogError(ex, "Error setting up isometric view");
                return false;
            }
        }

        /// <summary>
        /// Sets up a standard orthographic view.
        /// Matches Python: Uses "*Front", "*Back", etc. named view strings with fallback to numeric orientation.
        /// </summary>
        private bool SetupStandardView(IModelDoc2 modelDoc, swStandardViews_e viewType, string viewName)
        {
            try
            {
                if (modelDoc.ActiveView is not IModelView)
                {
                    _logger?.LogWarning("Could not get active model view");
                    return false;
                }

                // Zoom-to-fit first so the orientation below frames the whole model.
                try { modelDoc.ViewZoomtofit2(); } catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "ViewZoomtofit2 failed, trying ViewZoomToFit");
                    try { ComInteropHelpers.SafeInvokeObject(modelDoc, "ViewZoomToFit"); } catch { }
                }

                // Set view orientation using named view first
                try
                {
                    // viewName is the named-orientation string, for example "*Front". The enum
                    // value is only used by the numeric fallback below.
                    modelDoc.ShowNamedView2(viewName, -1);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "ShowNamedView2 failed for {ViewName}, trying numeric orientation", viewName);
                    // Fallback to numeric orientation
                    try
                    {
                        var activeView = modelDoc.ActiveView;
                        // The swStandardViews_e value is cast to int for Orientation3, so viewType
                        // and viewName must describe the same orientation for both routes to
                        // agree.
                        activeView?.GetType().InvokeMember("Orientation3", System.Reflection.BindingFlags.InvokeMethod, null, activeView, new object[] { (int)viewType, false });
                    }
                    catch (Exception inner)
                    {
                        _logger?.LogWarning(inner, "Failed to set {ViewName} view orientation", viewName);
                        return false;
                    }
                }

                // Re-fit the camera after the orientation change so the part fills the frame.
                try { modelDoc.ViewZoomtofit2(); } catch { }

                // Set display mode to shaded (swViewDisplayModeShaded = 4)
                try
                {
                    ComInteropHelpers.SafeSetProperty(modelDoc, "DisplayMode", 4);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Failed to set display mode");
                }

                // Same contract as SetupIsometricView: false only for a missing active view or
                // when both orientation routes throw.
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error setting up standard view {ViewName}", viewName);
                return false;
            }
        }

        /// <summary>
        /// Sets up "Normal To" view for a datum plane.
        /// Matches Python: Selects plane first, then calls "Normal To" view.
        /// </summary>
        private bool SetupNormalToView(IModelDoc2 modelDoc, string planeName)
        {
            try
            {
                if (modelDoc.ActiveView is not IModelView)
                {
                    _logger?.LogWarning("Could not get active model view");
                    return false;
                }

                // Clear any existing selection
                try { modelDoc.ClearSelection2(true); } catch { }

                // Select the plane using SelectByID2 via IModelDocExtension
                // Python call: self.doc.Extension.SelectByID2(plane_name, "PLANE", 0, 0, 0, False, 0, None, 0)
                bool selected = false;
                try
                {
                    var extension = modelDoc.Extension as IModelDocExtension;
                    if (extension != null)
                    {
                        // Late-bound call through IDispatch with all nine arguments.
                        object result = extension.GetType().InvokeMember(
                            "SelectByID2",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            extension,
                            new object[] { planeName, "PLANE", 0.0, 0.0, 0.0, false, 0, null, 0 });

                        selected = result is bool resultBool && resultBool;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "SelectByID2 failed for {PlaneName}, trying alternative selection", planeName);
                    // Alternative: try selecting via feature
                    try
                    {
                        var feature = ComInteropHelpers.SafeInvokeObject(modelDoc, "FeatureByName", new object[] { planeName }) as IFeature;
                        if (feature != null)
                        {
                            var plane = feature.GetSpecificFeature2() as IRefPlane;
                            if (plane != null)
                            {
                                // RefPlane has Select method
                                var selectMethod = plane.GetType().GetMethod("Select", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                if (selectMethod != null)
                                {
                                    var selectionMgr = ComInteropHelpers.SafeInvokeObject(modelDoc.Extension, "CreateSelectData");
                                    if (selectionMgr != null)
                                    {
                                        var markProp = selectionMgr.GetType().GetProperty("Mark");
                                        if (markProp != null)
                                            markProp.SetValue(selectionMgr, 0);
                                        
                                        var result = selectMethod.Invoke(plane, new object[] { false, selectionMgr });
                                        selected = result is bool resultBool && resultBool;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception innerEx)
                    {
                        _logger?.LogDebug(innerEx, "Alternative selection method also failed");
                    }
                }

                if (!selected)
                {
                    _logger?.LogWarning("Could not select plane: {PlaneName}", planeName);
                    return false;
                }

                // Set the view to "Normal To" the selected plane
                try
                {
                    modelDoc.ShowNamedView2("*Normal To", -1);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "ShowNamedView2 NormalTo failed, trying ViewNormalTo method");
                    // Fallback: try ViewNormalTo directly
                    try
                    {
                        var activeView = modelDoc.ActiveView;
                        if (activeView != null)
                        {
                            activeView.GetType().InvokeMember("ViewNormalTo", System.Reflection.BindingFlags.InvokeMethod, null, activeView, null);
                        }
                    }
                    catch (Exception innerEx)
                    {
                        _logger?.LogWarning(innerEx, "Failed to set Normal To view for {PlaneName}", planeName);
                        try { modelDoc.ClearSelection2(true); } catch { }
                        return false;
                    }
                }

                // Clear selection (matching Python: doc.ClearSelection2(True))
                try { modelDoc.ClearSelection2(true); } catch { }

                // Zoom to fit
                try { modelDoc.ViewZoomtofit2(); } catch (Exception ex)
                { 
                    _logger?.LogDebug(ex, "ViewZoomtofit2 failed after NormalTo");
                    try { ComInteropHelpers.SafeInvokeObject(modelDoc, "ViewZoomToFit"); } catch { }
                }

                // Set display mode to shaded
                try
                {
                    ComInteropHelpers.SafeSetProperty(modelDoc, "DisplayMode", 4);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Failed to set display mode");
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error setting up Normal To view for {PlaneName}", planeName);
                try { modelDoc.ClearSelection2(true); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Render a drawing file's active sheet to PNG. Opens the drawing if not already active.
        /// Returns the PNG path or null on failure. Caller is responsible for cleanup.
        /// </summary>
        public string? CaptureDrawingFile(ISldWorks? swApp, string filePath)
        {
            // Returns only the currently-active sheet; CaptureDrawingSheets covers every sheet
            // of a multi-sheet drawing.
            if (swApp == null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return null;

            // These are declared outside the try so the finally block can close a document this
            // call opened.
            IModelDoc2? drawingDoc = null;
            bool openedByUs = false;
            string? drawingTitle = null;

            try
            {
                // An already-open document is reused and left open. Any exception from the lookup
                // is treated as not open.
                try { drawingDoc = swApp.GetOpenDocumentByName(filePath) as IModelDoc2; }
                catch { drawingDoc = null; }

                if (drawingDoc == null)
                {
                    int errors = 0, warnings = 0;
                    // The drawing is opened silently and read-only. The error and warning codes
                    // come back through the ref arguments and are logged only when opening fails.
                    drawingDoc = swApp.OpenDoc6(filePath, (int)swDocumentTypes_e.swDocDRAWING, (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly), "", ref errors, ref warnings);
                    openedByUs = drawingDoc != null;
                    if (openedByUs)
                    {
                        // The title is what CloseDoc takes in the finally block. If it cannot be
                        // read, the finally block skips CloseDoc.
                        try { drawingTitle = drawingDoc!.GetTitle(); } catch { drawingTitle = null; }
                    }
                    if (drawingDoc == null)
                    {
                        _logger?.LogWarning("Failed to open drawing {Path}. Errors: {Errors}, Warnings: {Warnings}", filePath, errors, warnings);
                        return null;
                    }
                }

                // Renders only the currently active sheet, at the shared drawing-sheet size, to a
                // GUID-named temp PNG. The caller owns that file.
                var tempPath = Path.Combine(Path.GetTempPath(), $"drawing_capture_{Guid.NewGuid()}.png");
                if (CaptureDrawingSheet(drawingDoc, tempPath, Screenshots.ScreenshotDefaults.DrawingSheetWidthPixels, Screenshots.ScreenshotDefaults.DrawingSheetHeightPixels))
                    return tempPath;
                return null;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to capture drawing file {Path}", filePath);
                return null;
            }
            finally
            {
                // This runs on every exit, including early returns and exceptions, but it closes
                // only documents opened here. A drawing that was already open stays open.
                if (openedByUs && !string.IsNullOrEmpty(drawingTitle))
                {
                    try { swApp.CloseDoc(drawingTitle!); } catch { }
                }
            }
        }

        /// <summary>
        /// Render every sheet of a drawing to its own PNG. Mirrors the Python
        /// <c>capture_drawing_sheets(swApp, file_path, max_sheets)</c>: GetSheetNames + per-sheet
        /// ActivateSheet + capture. Returns the list of successful PNG paths.
        ///
        /// This opens the drawing if not already open, then closes it if we opened it.
        /// </summary>
        public List<string> CaptureDrawingSheets(ISldWorks? swApp, string filePath, int maxSheets = Screenshots.ScreenshotDefaults.MaxDrawingSheets)
        {
            var results = new List<string>();
            if (swApp == null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return results;

            IModelDoc2? drawingDoc = null;
            bool openedByUs = false;
            string? drawingTitle = null;

            try
            {
                // Same open-or-reuse sequence as CaptureDrawingFile, with the same ownership rule
                // for closing.
                try { drawingDoc = swApp.GetOpenDocumentByName(filePath) as IModelDoc2; }
                catch { drawingDoc = null; }

                if (drawingDoc == null)
                {
                    int errors = 0, warnings = 0;
                    drawingDoc = swApp.OpenDoc6(filePath, (int)swDocumentTypes_e.swDocDRAWING, (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly), "", ref errors, ref warnings);
                    openedByUs = drawingDoc != null;
                    if (openedByUs)
                    {
                        try { drawingTitle = drawingDoc!.GetTitle(); } catch { drawingTitle = null; }
                    }
                    if (drawingDoc == null)
                    {
                        _logger?.LogWarning("CaptureDrawingSheets: failed to open {Path} (errors={Errors})", filePath, errors);
                        return results;
                    }
                }

                // Returning from inside the try still runs the finally block, so all sheets are
                // rendered before a document opened here is closed.
                return CaptureSheetsFromOpenDoc(drawingDoc, maxSheets);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "CaptureDrawingSheets failed for {Path}", filePath);
                return results;
            }
            finally
            {
                if (openedByUs && !string.IsNullOrEmpty(drawingTitle))
                {
                    try { swApp.CloseDoc(drawingTitle!); } catch { }
                }
            }
        }

        /// <summary>
        /// Render every sheet of an ALREADY-OPEN drawing document to its own PNG. A caller with
        /// its own drawing-open lifecycle uses this overload so the same document stays open;
        /// this path never opens or closes the doc.
        /// </summary>
        public List<string> CaptureDrawingSheets(IModelDoc2? drawingDoc, int maxSheets = Screenshots.ScreenshotDefaults.MaxDrawingSheets)
        {
            var results = new List<string>();
            if (drawingDoc == null)
                return results;
            try
            {
                // Any exception is logged and mapped to an empty list rather than thrown.
                return CaptureSheetsFromOpenDoc(drawingDoc, maxSheets);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "CaptureDrawingSheets(open doc) failed");
                return results;
            }
        }

        /// <summary>
        /// Every sheet of an ALREADY-OPEN drawing, each picture with the name of the sheet it shows; like
        /// <see cref="CaptureDrawingSheets(IModelDoc2?, int)"/>, this never opens or closes the doc.
        /// </summary>
        public List<Screenshots.CapturedSheet> CaptureNamedDrawingSheets(IModelDoc2 drawingDoc, int maxSheets = Screenshots.ScreenshotDefaults.MaxDrawingSheets)
            => new Screenshots.DrawingSheetCapture(_logger, new Screenshots.DocumentImageExporter(_logger)).CaptureSheets(drawingDoc, maxSheets);

        /// <summary>
        /// Renders each named sheet of an open drawing by activating it and exporting it to its own
        /// GUID-named temp PNG. Paths are returned in sheet-name order, and the caller owns the
        /// files.
        /// </summary>
        private List<string> CaptureSheetsFromOpenDoc(IModelDoc2 modelDoc, int maxSheets)
        {
            var results = new List<string>();

            string[]? sheetNames = null;
            // A document that is not an IDrawingDoc, or whose GetSheetNames fails or returns
            // nothing usable, falls through to a single capture of whatever is currently shown.
            if (modelDoc is IDrawingDoc drawingDocForSheets)
            {
                try { sheetNames = drawingDocForSheets.GetSheetNames() as string[]; }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "CaptureDrawingSheets: GetSheetNames failed");
                }
            }

            // This single-capture path ignores maxSheets, so even a maxSheets of 0 yields one
            // image here.
            if (sheetNames == null || sheetNames.Length == 0)
            {
                var tempPath = Path.Combine(Path.GetTempPath(), $"drawing_sheet_{Guid.NewGuid()}.png");
                if (CaptureDrawingSheet(modelDoc, tempPath))
                    results.Add(tempPath);
                return results;
            }

            // The cast cannot fail here, because sheetNames is non-null only when the type check
            // above succeeded.
            var drawDoc = (IDrawingDoc)modelDoc!;
            // captured counts successful renders only. With maxSheets 2 and sheets A, B, C where B
            // fails to activate, A and C are captured.
            int captured = 0;
            foreach (var sheetName in sheetNames)
            {
                // The cap is checked before each sheet, so a maxSheets of 0 or less returns an
                // empty list when sheet names exist.
                if (captured >= maxSheets) break;
                if (string.IsNullOrWhiteSpace(sheetName)) continue;
                try
                {
                    // Activation changes which sheet the export below renders. Nothing restores
                    // the previously active sheet afterwards, so the last activated sheet stays
                    // active.
                    if (!drawDoc.ActivateSheet(sheetName))
                    {
                        _logger?.LogDebug("CaptureDrawingSheets: ActivateSheet('{Sheet}') returned false", sheetName);
                        continue;
                    }
                    // The number in the temp name is the count of sheets captured so far, not the
                    // sheet's position in the drawing.
                    var tempPath = Path.Combine(Path.GetTempPath(), $"drawing_sheet_{captured}_{Guid.NewGuid()}.png");
                    if (CaptureDrawingSheet(modelDoc, tempPath))
                    {
                        results.Add(tempPath);
                        captured++;
                    }
                }
                catch (Exception ex)
                {
                    // A failing sheet is logged and skipped, and it does not count toward
                    // maxSheets.
                    _logger?.LogDebug(ex, "CaptureDrawingSheets: capture of sheet '{Sheet}' failed", sheetName);
                }
            }

            return results;
        }

        /// <summary>
        /// Captures a drawing sheet as PNG.
        /// Matches Python: capture_drawing_sheet
        /// </summary>
        public bool CaptureDrawingSheet(IModelDoc2 drawingModelDoc, string outputPath, int width = Screenshots.ScreenshotDefaults.DrawingSheetWidthPixels, int height = Screenshots.ScreenshotDefaults.DrawingSheetHeightPixels)
        {
            // Drawing sheets use the same export chain as model views, so they too fall through
            // SaveBMP3, GetRenderBitmap and the window grab when SaveAs4 fails.
            return SaveDocumentToImage(drawingModelDoc, outputPath, width, height);
        }

        // ================================================================================================
        // Tiling — split a sheet PNG into overview + per-region crops
        //
        // At 3400 × 2400, thin dim text is barely readable once downscaled to ~1568px on the
        // long edge. Tiling re-renders any region of interest at near-native pixels by cropping
        // the source PNG. Crops add no extra SolidWorks calls — they reuse the sheet capture.
        // ================================================================================================

        /// <summary>
        /// Split a sheet PNG into an overview plus one crop per normalized region. Region order
        /// in the returned list: index 0 is the downscaled overview, then one crop per region in
        /// the input order. Regions failing size minimums (16 px on either axis) are dropped.
        /// </summary>
        public List<byte[]> TileSheetImage(
            byte[] sheetPng,
            IReadOnlyList<double[]> normalizedRegions,
            double padFraction = Screenshots.ScreenshotDefaults.TileRegionPadFraction,
            int overviewLongEdge = Screenshots.ScreenshotDefaults.TileOverviewLongEdgePixels,
            int cropLongEdge = Screenshots.ScreenshotDefaults.TileCropLongEdgePixels)
        {
            var results = new List<byte[]>();
            // Null or empty input returns an empty list, without even an overview.
            if (sheetPng == null || sheetPng.Length == 0)
                return results;

            try
            {
                // Image.FromStream needs its stream open for the bitmap's lifetime. The nested
                // using scopes keep the MemoryStream alive until the bitmap is disposed.
                using var ms = new MemoryStream(sheetPng);
                using var source = (Bitmap)Image.FromStream(ms);
                // Once decoding succeeds, the overview is always element 0. It is scaled so its
                // longer edge is at most overviewLongEdge.
                var overview = ScaleToPng(source, overviewLongEdge);
                results.Add(overview);

                int w = source.Width, h = source.Height;
                // A null region list yields just the overview. Null entries or entries with fewer
                // than four values are skipped, and values past the fourth are ignored.
                foreach (var region in normalizedRegions ?? new List<double[]>())
                {
                    if (region == null || region.Length < 4) continue;

                    // Corners may come in either order; min and max sort them. padFraction then
                    // widens each side by that fraction of the full sheet, not of the region.
                    double x1 = Math.Min(region[0], region[2]) - padFraction;
                    double x2 = Math.Max(region[0], region[2]) + padFraction;
                    double y1 = Math.Min(region[1], region[3]) - padFraction;
                    double y2 = Math.Max(region[1], region[3]) + padFraction;

                    // Clamping keeps padded edges on the sheet, so a region edge at 0.98 padded by
                    // 0.05 stops at 1.
                    x1 = Clamp01(x1); x2 = Clamp01(x2);
                    y1 = Clamp01(y1); y2 = Clamp01(y2);

                    // Top-left origin in the source PNG; our region coordinates use a bottom-left
                    // origin (normalized drawing convention), so the cropping rectangle flips Y.
                    int px = (int)Math.Floor(x1 * w);
                    // Worked example on a 1000×800 sheet with region (0.25, 0.25, 0.75, 0.5) and
                    // pad 0.05. x spans about 0.2..0.8 and y about 0.2..0.55, giving px ≈ 200, py
                    // ≈ (1 − 0.55) × 800 = 360, pw ≈ 600 and ph ≈ 280.
                    int py = (int)Math.Floor((1.0 - y2) * h);
                    int pw = (int)Math.Ceiling((x2 - x1) * w);
                    int ph = (int)Math.Ceiling((y2 - y1) * h);
                    // These bounds keep the rectangle inside the bitmap and at least 1×1, so Clone
                    // below always receives an in-range area.
                    px = Math.Max(0, Math.Min(px, w - 1));
                    py = Math.Max(0, Math.Min(py, h - 1));
                    pw = Math.Max(1, Math.Min(pw, w - px));
                    ph = Math.Max(1, Math.Min(ph, h - py));

                    // Small crops are dropped after clamping. The list can then be shorter than
                    // the region count plus one, and later crops shift down one index per dropped
                    // region.
                    if (pw < 16 || ph < 16) continue;

                    var rect = new Rectangle(px, py, pw, ph);
                    // Clone keeps the source pixel format. The crop is then shrunk only if its
                    // longer edge exceeds cropLongEdge, and it is never enlarged.
                    using var cropped = source.Clone(rect, source.PixelFormat);
                    results.Add(ScaleToPng(cropped, cropLongEdge));
                }
            }
            catch (Exception ex)
            {
                // If decoding fails, results is still empty, so the raw input bytes become the
                // only element. A failure after the overview keeps the overview and the crops
                // already produced.
                _logger?.LogWarning(ex, "TileSheetImage failed; returning overview only");
                if (results.Count == 0)
                    results.Add(sheetPng);
            }

            return results;
        }

        /// <summary>
        /// Limits a normalized coordinate to the range 0..1 so padding cannot push an edge off the
        /// sheet.
        /// </summary>
        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        private static byte[] ScaleToPng(Bitmap src, int targetLongEdge)
        {
            // The scale is capped at 1, so images are only ever shrunk. A 3000×2000 source with
            // targetLongEdge 1500 gives 0.5 and a 1500×1000 result, while a 1200×800 source is
            // encoded at its own size.
            double scale = Math.Min(1.0, (double)targetLongEdge / Math.Max(src.Width, src.Height));
            Bitmap dst = src;
            // owned tracks only a bitmap created here. src belongs to the caller and is never
            // disposed by this method.
            Bitmap? owned = null;

            if (scale < 1.0)
            {
                // Truncating and then taking Math.Max keeps both sides at least one pixel, even
                // for very thin sources.
                int dstW = Math.Max(1, (int)(src.Width * scale));
                int dstH = Math.Max(1, (int)(src.Height * scale));
                owned = new Bitmap(dstW, dstH);
                using (var g = Graphics.FromImage(owned))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, dstW, dstH);
                }
                dst = owned;
            }

            try
            {
                using var ms = new MemoryStream();
                dst.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
            finally
            {
                // Disposes only the scaled copy. When no scaling happened, owned is null and src
                // is left untouched.
                owned?.Dispose();
            }
        }

        // ================================================================================================
        // Core Capture Methods
        // ================================================================================================

        /// <summary>
        /// Captures a screenshot of the active view.
        /// Matches Python: Save via SolidWorks API (SaveAs4 or SaveBMP3 or GetRenderBitmap)
        /// </summary>
        private bool CaptureScreenshot(IModelDoc2 modelDoc, string outputPath, int width, int height)
        {
            // Model captures come through here and drawing sheets through CaptureDrawingSheet.
            // Both reach SaveDocumentToImage with the caller's width and height.
            return SaveDocumentToImage(modelDoc, outputPath, width, height);
        }

        /// <summary>
        /// Exports the active model view to PNG.
        /// Tries SaveAs4, SaveBMP3 and GetRenderBitmap in turn, then falls back to an OS screen capture.
        /// </summary>
        private bool SaveDocumentToImage(IModelDoc2 modelDoc, string outputPath, int width, int height)
        {
            try
            {
                // The folder is created before any attempt, so every export route can write to
                // outputPath.
                var directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(directory))
                    System.IO.Directory.CreateDirectory(directory);

                // Method 1: Try SaveAs4
                try
                {
                    _logger?.LogDebug("Attempting SaveAs4 with path: {Path}", outputPath);
                    int errors = 0, warnings = 0;
                    // SaveAs4 counts only when it reports success with no errors and the file is
                    // actually present afterwards. Otherwise control falls through to the next
                    // route.
                    bool saved = modelDoc.SaveAs4(outputPath, 0, 1, ref errors, ref warnings);
                    _logger?.LogDebug("SaveAs4 result: {Result}, errors: {Errors}, warnings: {Warnings}", saved, errors, warnings);
                    if (saved && errors == 0 && File.Exists(outputPath))
                    {
                        _logger?.LogDebug("Screenshot captured using SaveAs4");
                        return true;
                    }
                    _logger?.LogDebug("SaveAs4 failed or file not created");
                }
                catch (Exception saveAsEx)
                {
                    _logger?.LogDebug(saveAsEx, "SaveAs4 failed: {Message}", saveAsEx.Message);
                }

                // Method 2: Try SaveBMP3
                try
                {
                    // Each route sits in its own try, so an exception from one moves on to the
                    // next instead of ending the method.
                    var extension = modelDoc.Extension as IModelDocExtension;
                    if (extension != null)
                    {
                        var extensionType = extension.GetType();
                        _logger?.LogDebug("Attempting SaveBMP3 with path: {Path}, width: {Width}, height: {Height}", outputPath, width, height);
                        // SaveBMP3 is invoked late-bound with the path, a fixed numeric option and
                        // the requested size. Only a boxed true counts as success; a null or
                        // non-bool result falls through.
                        object? result = extensionType.InvokeMember("SaveBMP3", System.Reflection.BindingFlags.InvokeMethod, null, extension, new object[] { outputPath, 3, width, height });
                        _logger?.LogDebug("SaveBMP3 result: {Result}, type: {Type}", result, result?.GetType().Name);
                        if (result is bool saveSuccess && saveSuccess)
                        {
                            _logger?.LogDebug("Screenshot captured using SaveBMP3");
                            return true;
                        }
                        _logger?.LogDebug("SaveBMP3 returned false or non-bool result: {Result}", result);
                    }
                    else
                    {
                        _logger?.LogDebug("ModelDoc.Extension is null");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "SaveBMP3 failed: {Message}", ex.Message);
                }

                // Method 3: Use GetRenderBitmap
                try
                {
                    if (modelDoc.ActiveView is IModelView activeView)
                    {
                        _logger?.LogDebug("Attempting GetRenderBitmap with width: {Width}, height: {Height}", width, height);
                        // Only an int[] result is used. Anything else becomes null and falls
                        // through to the window grab.
                        int[]? bitmapData = activeView.GetType().InvokeMember("GetRenderBitmap", System.Reflection.BindingFlags.InvokeMethod, null, activeView, new object[] { width, height, 1 }) as int[];
                        if (bitmapData != null && bitmapData.Length > 0)
                        {
                            _logger?.LogDebug("GetRenderBitmap returned buffer with {Length} elements", bitmapData.Length);
                            using var renderedBitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            var rect = new Rectangle(0, 0, width, height);
                            System.Drawing.Imaging.BitmapData bmpData = renderedBitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            // Marshal.Copy with an int array counts ints, not bytes. For 960×540
                            // the stride is 3840 bytes, so 3840 × 540 / 4 = 518400 ints, one per
                            // pixel. Math.Min limits the copy to what the buffer holds.
                            int bytesToCopy = Math.Min(bitmapData.Length, bmpData.Stride * height / 4);
                            System.Runtime.InteropServices.Marshal.Copy(bitmapData, 0, bmpData.Scan0, bytesToCopy);
                            renderedBitmap.UnlockBits(bmpData);
                            renderedBitmap.Save(outputPath, ImageFormat.Png);
                            _logger?.LogDebug("Screenshot captured using GetRenderBitmap");
                            return true;
                        }
                        _logger?.LogDebug("GetRenderBitmap returned null or empty buffer");
                    }
                    else
                    {
                        _logger?.LogDebug("ActiveView is null or not IModelView");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "GetRenderBitmap failed: {Message}", ex.Message);
                }

                // Final fallback: capture the SolidWorks window from the OS layer.
                // This can include overlapping app windows; API exports are preferred when they work.
                _logger?.LogWarning("Screenshot: API export methods failed; using low-fidelity screen-capture fallback for {Path}", outputPath);
                // The window grab runs only after all three API routes failed or threw, and its
                // result is the method's result.
                bool fallbackSuccess = CaptureScreenFallback(modelDoc, outputPath, width, height);
                if (!fallbackSuccess)
                {
                    _logger?.LogWarning("All screenshot capture methods failed");
                }
                return fallbackSuccess;
            }
            catch (Exception ex)
            {
                // Reached mainly when directory creation throws, since each export route catches
                // its own exceptions.
                _logger?.LogError(ex, "Failed to capture screenshot");
                return false;
            }
        }

        /// <summary>
        /// Last-resort screenshot fallback using OS screen capture.
        /// Captures the SolidWorks application window directly.
        /// </summary>
        private bool CaptureScreenFallback(IModelDoc2 modelDoc, string outputPath, int width, int height)
        {
            try
            {
                // Get SolidWorks application window using IFrame.GetHWnd()
                var swApp = ComInteropHelpers.SafeInvokeObject(modelDoc, "Application") as ISldWorks;
                if (swApp == null)
                    return false;

                var frame = (IFrame)swApp.IFrameObject();

                // The frame's native window handle, which GetWindowRect turns into screen
                // coordinates.
                nint windowHandle = frame.GetHWnd();

                if (!GetWindowRect(windowHandle, out var rect))
                    return false;

                // Size comes from the whole application window, frame and toolbars included, not
                // from the model viewport alone.
                int screenWidth = rect.Right - rect.Left;
                int screenHeight = rect.Bottom - rect.Top;

                // Capture entire SolidWorks window
                using var windowBitmap = new Bitmap(screenWidth, screenHeight);
                using (var windowGraphics = Graphics.FromImage(windowBitmap))
                {
                    // Copies the screen pixels inside that rectangle into the top-left of
                    // windowBitmap.
                    windowGraphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, new Size(screenWidth, screenHeight));
                }

                // Resize to desired dimensions and save
                using var resizedBitmap = new Bitmap(width, height);
                using var resizedGraphics = Graphics.FromImage(resizedBitmap);
                resizedGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // The window is stretched to exactly width×height with no aspect correction. A
                // 1600×900 window drawn into 960×540 keeps its proportions, but into 1000×1000 it
                // is distorted.
                resizedGraphics.DrawImage(windowBitmap, 0, 0, width, height);
                resizedBitmap.Save(outputPath, ImageFormat.Png);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure here ends as false, including a zero-size window rectangle that
                // makes the Bitmap constructor throw.
                _logger?.LogError(ex, "Screen capture fallback failed");
                return false;
            }
        }

        /// <summary>
        /// Gets position in canvas for a quadrant.
        /// </summary>
        private Point GetQuadrantPosition(int quadrant, Size canvas, Size screenshot)
        {
            // Tiles sit flush against the canvas corners rather than at fixed half offsets. With a
            // 1920×1080 canvas and a 600×400 tile, quadrant 4 sits at (1320, 680), and any other
            // quadrant number falls back to top-left.
            return quadrant switch
            {
                1 => new Point(0, 0), // Top-left
                2 => new Point(canvas.Width - screenshot.Width, 0), // Top-right
                3 => new Point(0, canvas.Height - screenshot.Height), // Bottom-left
                4 => new Point(canvas.Width - screenshot.Width, canvas.Height - screenshot.Height), // Bottom-right
                _ => new Point(0, 0)
            };
        }
    }
}
