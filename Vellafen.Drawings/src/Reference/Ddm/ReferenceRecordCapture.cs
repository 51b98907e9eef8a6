using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SWD = SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Builds a drawing's reference record: the document model that was read, a
/// rendering of each sheet, and each sheet's format file, all written into a
/// work directory.
/// </summary>
public static class ReferenceRecordCapture
{
    /// <summary>
    /// The resolution every rendering is taken at.
    /// </summary>
    public const int RenderDpi = 300;

    /// <summary>
    /// Assembles a drawing's reference record, producing its renderings and
    /// sheet formats in <paramref name="workDirectory"/>, and writes the record there.
    /// </summary>
    /// <param name="swApp">SolidWorks, for the renderings.</param>
    /// <param name="doc">The open drawing the document model was read from.</param>
    /// <param name="formatSource">
    /// The open drawing whose sheet formats are saved.
    /// </param>
    /// <param name="document">The document model that was read.</param>
    /// <param name="fingerprint">The record's fingerprint.</param>
    /// <param name="drawingPath">Where the drawing lives.</param>
    /// <param name="modelPath">What the drawing references.</param>
    /// <param name="modelPartType">
    /// What <paramref name="modelPath"/> is; recorded only when a model path is given.
    /// </param>
    /// <param name="workDirectory">Where the record and its assets are written.</param>
    /// <param name="includeRenders">
    /// Whether to render each sheet.
    /// </param>
    public static ReferenceRecordBundle CaptureRead(
        SWD.ISldWorks swApp,
        SWD.IModelDoc2 doc,
        SWD.IModelDoc2? formatSource,
        DrawingDocumentModel document,
        string fingerprint,
        string drawingPath,
        string? modelPath,
        PartTypeDecision? modelPartType,
        string workDirectory,
        bool includeRenders)
    {
        ArgumentNullException.ThrowIfNull(swApp);
        ArgumentNullException.ThrowIfNull(doc);
        // formatSource is declared nullable but is required here; a null throws before anything is
        // written.
        ArgumentNullException.ThrowIfNull(formatSource);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        ArgumentException.ThrowIfNullOrWhiteSpace(drawingPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(workDirectory);

        Directory.CreateDirectory(workDirectory);
        // The stem is taken once so the record, renderings and sheet formats all share the same
        // base name.
        var stem = Path.GetFileNameWithoutExtension(drawingPath);
        var record = new ReferenceRecord
        {
            Fingerprint = fingerprint,
            DrawingFileName = Path.GetFileName(drawingPath),
            ModelFileName = modelPath is null ? null : Path.GetFileName(modelPath),
            ModelPartType = modelPath is null ? null : modelPartType,
            PairId = ReferencePairId.ForDrawing(fingerprint),
            CapturedAtUtc = document.CapturedAtUtc,
            ReaderVersion = document.ReaderVersion,
            HostVersion = document.HostVersion,
            Document = document,
            DocumentSha256 = Sha256Hex.OfText(DdmJson.Serialize(document))
        };
        var assets = new List<string>();

        // Renders are optional, but sheet formats are always attempted; both add to the same asset
        // list in the order they were captured.
        if (includeRenders)
            CaptureRenders(swApp, doc, document, record, stem, workDirectory, assets);
        CaptureSheetFormats(formatSource, document, record, stem, workDirectory, assets);

        // The record is written last, so its renders, sheet formats and diagnostics are all in
        // place before it reaches disk.
        return Write(record, stem, workDirectory, assets);
    }

    /// <summary>
    /// Builds the bundle for the record and its assets and writes the record file.
    /// </summary>
    private static ReferenceRecordBundle Write(ReferenceRecord record, string stem, string workDirectory, List<string> assets)
    {
        var bundle = new ReferenceRecordBundle(record,
            Path.Combine(workDirectory, ReferenceRecordFiles.RecordFileName(stem)), assets);
        // Overwrites any existing record at the same path.
        Rewrite(bundle);
        return bundle;
    }

    /// <summary>
    /// Writes <see cref="ReferenceRecordBundle.Record"/> to its path.
    /// </summary>
    public static void Rewrite(ReferenceRecordBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        File.WriteAllText(bundle.RecordPath, ReferenceRecordFiles.Serialize(bundle.Record));
    }

    // One rendering per sheet, renamed to the record's naming and noted on the
    // record. A sheet the renderer could not take adds a diagnostic instead.
    private static void CaptureRenders(SWD.ISldWorks swApp, SWD.IModelDoc2 doc, DrawingDocumentModel document, ReferenceRecord record, string stem, string workDirectory, List<string> assets)
    {
        // The renderer is asked for every sheet the model holds; each result is either a rendered
        // sheet or a failure to describe.
        foreach (var result in DdmRenderer.RenderSheets(swApp, doc, workDirectory, stem, RenderDpi, document.Sheets.Select(s => s.Id)))
        {
            var sheet = result.Value;
            if (sheet is null)
            {
                // A failed sheet leaves no asset and no render entry, only the diagnostic, so
                // later sheets are still captured.
                record.Diagnostics.Add("render: " + result.Describe());
                continue;
            }
            // Sheet indexes are 1-based in document order, so the fallback
            // only fires for a sheet the model does not hold.
            var index = document.Sheets.FirstOrDefault(s => s.Id == sheet.Sheet)?.Index
                ?? record.Renders.Count + 1;

            // The file is moved to the shared naming so a sheet's rendering is named by its index;
            // for example, stem "Bracket" and sheet 2 at 300 dpi give "Bracket.sheet2.300dpi.png".
            var rendering = Path.Combine(workDirectory, ReferenceRecordFiles.RenderFileName(stem, index, RenderDpi));
            // The move is skipped when the renderer already wrote to the target path, compared
            // case aside, since a file cannot be moved onto itself.
            if (!string.Equals(sheet.Path, rendering, StringComparison.OrdinalIgnoreCase))
                File.Move(sheet.Path, rendering, overwrite: true);

            record.Renders.Add(new ReferenceRecordAsset
            {
                Sheet = sheet.Sheet,
                FileName = Path.GetFileName(rendering),
                Bytes = sheet.Bytes,
                Sha256 = Sha256Hex.OfFile(rendering),
                Dpi = sheet.Dpi,
                WidthPx = sheet.WidthPx,
                HeightPx = sheet.HeightPx
            });
            assets.Add(rendering);
        }
    }

    private static void CaptureSheetFormats(SWD.IModelDoc2 doc, DrawingDocumentModel document, ReferenceRecord record, string stem, string workDirectory, List<string> assets)
    {
        // A document that is not a drawing has no sheet formats, so nothing is captured and no
        // diagnostic is added.
        if (doc as SWD.IDrawingDoc is not { } drawing)
            return;

        // Each sheet is activated to save its format; restore the originally
        // active sheet afterwards.
        var original = ComRead.Attempt("IDrawingDoc.GetCurrentSheet", () => (drawing.GetCurrentSheet() as SWD.ISheet)?.GetName()).Value;
        try
        {
            foreach (var sheet in document.Sheets)
            {
                var target = Path.Combine(workDirectory, ReferenceRecordFiles.SheetFormatFileName(stem, sheet.Index));
                CaptureSheetFormat(drawing, sheet, record, target, assets);
                // Progress is reported after each sheet, whether or not its save succeeded.
                SolidWorksThreadProgress.Report();
            }
        }
        finally
        {
            // An unreadable current sheet leaves whichever sheet was saved last active.
            if (original is not null)
                ComRead.Attempt("IDrawingDoc.ActivateSheet", () => drawing.ActivateSheet(original));
        }
    }

    /// <summary>
    /// Activates the sheet and saves its format to <paramref name="target"/>. A
    /// failed save adds a diagnostic to the record; a successful one is noted as
    /// an asset.
    /// </summary>
    private static void CaptureSheetFormat(SWD.IDrawingDoc drawing, DdmSheet sheet, ReferenceRecord record, string target, List<string> assets)
    {
        var saved = ComRead.Attempt("ISheet.SaveFormat", () =>
        {
            // SaveFormat acts on the current sheet, so the target sheet must be activated first; a
            // failed activation counts as a failed save.
            if (!drawing.ActivateSheet(sheet.Id))
                return false;
            return drawing.GetCurrentSheet() is SWD.ISheet current && current.SaveFormat(target);
        });
        // A save that reports success but leaves no file is still a failure.
        if (saved.OrNull() != true || !File.Exists(target))
        {
            record.Diagnostics.Add("sheet format [" + sheet.Id + "]: " + saved.Describe());
            return;
        }
        record.SheetFormats.Add(new ReferenceRecordAsset
        {
            Sheet = sheet.Id,
            FileName = Path.GetFileName(target),
            Bytes = new FileInfo(target).Length,
            Sha256 = Sha256Hex.OfFile(target)
        });
        assets.Add(target);
    }
}
