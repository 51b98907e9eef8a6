using Vellafen.FeatureEngine.Context;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;

/// <summary>
/// Captures the images the authoring loop needs out of a SolidWorks drawing: its sheets, or the active view of
/// a drawing file.
/// </summary>
/// <remarks>
/// Every sheet is framed whole (<see cref="ScreenshotDefaults.DrawingSheet"/>) before it is rendered.
///
/// The file case reuses the document when SolidWorks already has it open, and otherwise opens it silently and
/// read-only by path and closes it again, so the caller's editing session is left as it was.
/// </remarks>
internal sealed class DrawingSheetCapture
{
    private const string SingleCapturePrefix = "drawing_capture";
    private const string SheetCapturePrefix = "drawing_sheet";

    private readonly ILogger? _logger;
    private readonly DocumentImageExporter _exporter;

    internal DrawingSheetCapture(ILogger? logger, DocumentImageExporter exporter)
    {
        _logger = logger;
        _exporter = exporter;
    }

    /// <summary>
    /// Captures the active sheet of a drawing file into a new temporary `.png` path, or returns null when the
    /// file cannot be resolved or the capture fails.
    /// </summary>
    /// <remarks>
    /// When the file is already open in the editing session the open document is reused and left open. Otherwise it
    /// is opened silently and read-only and closed again, so the session's document collection is unchanged.
    /// The view settings the capture borrows are put back afterwards.
    /// </remarks>
    /// <param name="swApp">SolidWorks application.</param>
    /// <param name="filePath">Path of the drawing to capture.</param>
    /// <returns>The written `.png` path, or null when nothing could be captured.</returns>
    internal string? CaptureFile(ISldWorks swApp, string filePath)
    {
        // A missing file is refused before any COM call, so nothing is opened or kept for a path
        // that cannot exist.
        if (swApp is null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return null;

        try
        {
            using var scope = ComReleaseScope.Begin();
            // The front document is restored on leaving, so opening or activating a drawing here
            // does not change which document the user sees.
            using var restoreTitle = FrontDocument.Keep(swApp);

            var modelDoc = TryGetOpenDocument(swApp, filePath);
            var openedByUs = false;

            if (modelDoc is null)
            {
                modelDoc = OpenSilentReadOnly(swApp, filePath);

                if (modelDoc is null)
                    return null;

                // Set only after a successful open, so the finally below never closes a document
                // the user already had open.
                openedByUs = true;
            }

            try
            {
                var outputPath = ScreenshotTempFiles.Reserve(SingleCapturePrefix);
                return CaptureViewKeeper.Around(modelDoc, _logger, () => CaptureActiveSheet(modelDoc, outputPath))
                    ? outputPath
                    : null;
            }
            finally
            {
                if (openedByUs)
                    CloseQuietly(swApp, modelDoc);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to capture drawing file {Path}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Captures every sheet of an open drawing, using sheet names when available.
    ///
    /// The active sheet is captured alone when no sheet names could be read.
    /// </summary>
    /// <remarks>
    /// Paths are returned with the sheet name that produced each one, so a caller can tell which sheet an image
    /// belongs to. An unnamed capture -- the active sheet when enumeration returned nothing -- carries no name.
    /// </remarks>
    /// <param name="drawingDoc">Open drawing document.</param>
    /// <param name="maxSheets">Maximum number of sheets to capture.</param>
    /// <returns>The captured sheets in sheet order; empty when the drawing cannot be enumerated.</returns>
    internal List<CapturedSheet> CaptureSheets(IModelDoc2 drawingDoc, int maxSheets)
    {
        List<CapturedSheet> paths = [];

        if (drawingDoc is null)
            return paths;

        try
        {
            var sheetNames = TryGetSheetNames(drawingDoc);

            // With no readable sheet names, only the active sheet is captured; otherwise every
            // named sheet is, up to maxSheets.
            CaptureViewKeeper.Around(drawingDoc, _logger, () => sheetNames.Length == 0
                ? CaptureActiveSheetInto(drawingDoc, paths)
                : CaptureEachSheetInto((IDrawingDoc)drawingDoc, drawingDoc, sheetNames, maxSheets, paths));
        }
        catch (Exception ex)
        {
            // Whatever was captured before a throw is still returned.
            _logger?.LogError(ex, "CaptureDrawingSheets failed");
        }

        return paths;
    }

    private List<CapturedSheet> CaptureActiveSheetInto(IModelDoc2 drawingDoc, List<CapturedSheet> paths)
    {
        var outputPath = ScreenshotTempFiles.Reserve(SheetCapturePrefix);

        if (CaptureActiveSheet(drawingDoc, outputPath))
            paths.Add(new CapturedSheet(Sheet: null, outputPath));

        return paths;
    }

    private List<CapturedSheet> CaptureEachSheetInto(
        IDrawingDoc drawing,
        IModelDoc2 drawingDoc,
        string[] sheetNames,
        int maxSheets,
        List<CapturedSheet> paths)
    {
        // Read before any sheet is activated, so the finally can return to the sheet the user was
        // on.
        var activeSheetName = TryGetCurrentSheetName(drawing);

        try
        {
            foreach (var sheetName in sheetNames)
            {
                // The limit counts successful captures, not names tried, so a sheet that fails
                // does not use up a slot.
                if (paths.Count >= maxSheets)
                    break;

                // Blank names are skipped because they cannot be activated by name.
                if (string.IsNullOrWhiteSpace(sheetName))
                    continue;

                // The index is the number of images so far, so file names stay consecutive even
                // when a sheet is skipped.
                var sheetPath = TryCaptureSheet(drawing, drawingDoc, sheetName, index: paths.Count);

                if (sheetPath is not null)
                    paths.Add(new CapturedSheet(Sheet: sheetName, sheetPath));

                // Progress is reported after each sheet, whether or not its capture succeeded.
                SolidWorksThreadProgress.Report();
            }
        }
        finally
        {
            // Activating a sheet is the one side effect this class owns, so it is the one it puts back.
            ReactivateSheet(drawing, activeSheetName);
        }

        return paths;
    }

    private string? TryGetCurrentSheetName(IDrawingDoc drawing)
    {
        try
        {
            return ComReleaseScope.Own(drawing.GetCurrentSheet()) is ISheet sheet
                ? sheet.GetName()
                : null;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "The active sheet could not be read, so sheet capture cannot put it back");
            return null;
        }
    }

    private void ReactivateSheet(IDrawingDoc drawing, string? sheetName)
    {
        // When the active sheet could not be read, nothing is reactivated and the last captured
        // sheet stays active.
        if (string.IsNullOrEmpty(sheetName))
            return;

        try
        {
            if (!drawing.ActivateSheet(sheetName))
                _logger?.LogWarning(
                    "Sheet capture could not put '{Sheet}' back as the active sheet", sheetName);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Sheet capture could not put '{Sheet}' back as the active sheet", sheetName);
        }
    }

    private string? TryCaptureSheet(IDrawingDoc drawing, IModelDoc2 drawingDoc, string sheetName, int index)
    {
        try
        {
            if (!drawing.ActivateSheet(sheetName))
            {
                _logger?.LogDebug("ActivateSheet('{Sheet}') returned false", sheetName);
                return null;
            }

            // A separate prefix per sheet keeps each sheet's file distinct.
            var outputPath = ScreenshotTempFiles.Reserve($"{SheetCapturePrefix}_{index}");

            return CaptureActiveSheet(drawingDoc, outputPath)
                ? outputPath
                : null;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Capture of sheet '{Sheet}' failed", sheetName);
            return null;
        }
    }

    /// <summary>
    /// Captures the active sheet to <paramref name="outputPath"/> at the standard full-sheet size.
    ///
    /// Fits the whole sheet into view first: the export renders the current view, so the exported image is
    /// exactly what the view shows afterwards -- saving without framing exports the stale viewport.
    /// </summary>
    /// <remarks>
    /// Rendering itself comes from <see cref="DocumentImageExporter"/>.
    /// </remarks>
    private bool CaptureActiveSheet(IModelDoc2 drawingDoc, string outputPath)
    {
        // The zoom must come before the export, otherwise the image shows whatever part of the
        // sheet was in view before.
        FrameWholeSheet(drawingDoc);

        return _exporter.TryExport(drawingDoc, outputPath, ScreenshotDefaults.DrawingSheet).Saved;
    }

    /// <summary>
    /// Fits the active sheet into view before <see cref="CaptureActiveSheet"/> renders it, because the export
    /// renders the current viewport rather than the whole sheet.
    ///
    /// Best effort: a fit that throws leaves a clipped sheet rather than no sheet, so the failure is logged
    /// and the capture carries on.
    /// </summary>
    private void FrameWholeSheet(IModelDoc2 drawingDoc)
    {
        try
        {
            drawingDoc.ViewZoomtofit2();
            drawingDoc.GraphicsRedraw2();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Could not zoom the sheet to fit before capturing it");
        }
    }

    /// <summary>
    /// <c>IDrawingDoc.GetSheetNames</c> returns an untyped result, so anything but a string array reads as no
    /// sheets.
    /// </summary>
    private string[] TryGetSheetNames(IModelDoc2 modelDoc)
    {
        if (modelDoc is not IDrawingDoc drawing)
            return [];

        try
        {
            // Any result that is not a string array, including null, counts as no sheets.
            return ComReleaseScope.Own(drawing.GetSheetNames()) as string[] ?? [];
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "GetSheetNames failed");
            return [];
        }
    }

    private IModelDoc2? TryGetOpenDocument(ISldWorks swApp, string filePath)
    {
        try
        {
            return ComReleaseScope.Own(swApp.GetOpenDocumentByName(filePath)) as IModelDoc2;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "GetOpenDocumentByName failed for {Path}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Opens a drawing silently and read-only so capture never disturbs the editing session.
    /// </summary>
    /// <param name="swApp">SolidWorks application.</param>
    /// <param name="filePath">Drawing path to open.</param>
    /// <returns>The opened drawing document, or null when the open fails.</returns>
    private IModelDoc2? OpenSilentReadOnly(ISldWorks swApp, string filePath)
    {
        // Silent keeps SolidWorks from showing dialogs that would block an unattended run;
        // ReadOnly means the capture cannot save over the drawing.
        const int silentReadOnly = (int)(swOpenDocOptions_e.swOpenDocOptions_Silent
                                         | swOpenDocOptions_e.swOpenDocOptions_ReadOnly);

        var errors = 0;
        var warnings = 0;

        IModelDoc2? modelDoc = ComReleaseScope.Own(swApp.OpenDoc6(
            filePath,
            (int)swDocumentTypes_e.swDocDRAWING,
            silentReadOnly,
            "",
            ref errors,
            ref warnings));

        // OpenDoc6 reports its failure through the error and warning codes, so they are logged to
        // explain why the open returned nothing.
        if (modelDoc is null)
            _logger?.LogWarning(
                "Failed to open drawing {Path}. Errors: {Errors}, Warnings: {Warnings}",
                filePath,
                errors,
                warnings);

        return modelDoc;
    }

    private void CloseQuietly(ISldWorks swApp, IModelDoc2 opened)
    {
        try
        {
            OpenDocument.Close(swApp, opened);
        }
        catch (Exception ex)
        {
            // A failed close is only logged, so it never replaces a capture that already
            // succeeded.
            _logger?.LogDebug(ex, "A drawing opened for a capture was not closed");
        }
    }
}

/// <summary>
/// One sheet a drawing capture produced: the sheet's name and the image rendered for it.
/// </summary>
/// <param name="Sheet">Sheet name, or null for the one unnamed capture made when no sheets could be enumerated.</param>
/// <param name="Path">Written image path.</param>
public sealed record CapturedSheet(string? Sheet, string Path);
