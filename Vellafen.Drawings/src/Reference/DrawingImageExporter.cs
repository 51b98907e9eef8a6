using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Reference
{
    /// <summary>
    /// Turns a finished drawing (.SLDDRW) into a PDF through the hosted SolidWorks
    /// session. The export is headless: the drawing is opened silently and read-only,
    /// saved through the PDF export data, and closed again.
    /// </summary>
    public sealed class DrawingImageExporter
    {
        /// <param name="swApp">Hosted SolidWorks session</param>
        /// <param name="drawingPath">Absolute path to the .SLDDRW</param>
        /// <param name="outputPdfPath">Absolute path for the .pdf; null → alongside the drawing</param>
        /// <returns>Absolute PDF path on success, null on failure.</returns>
        public string ExportPdf(ISldWorks swApp, string drawingPath, string outputPdfPath = null)
        {
            if (swApp == null) throw new ArgumentNullException(nameof(swApp));
            if (string.IsNullOrWhiteSpace(drawingPath)) throw new ArgumentException("drawingPath required", nameof(drawingPath));
            // The default PDF path is only the drawing path with its extension swapped, so
            // "C:\a\b.SLDDRW" exports to "C:\a\b.pdf" and overwrites any PDF already there.
            if (outputPdfPath == null)
                outputPdfPath = Path.ChangeExtension(drawingPath, ".pdf");

            int errors = 0, warnings = 0;
            IModelDoc2 drawingDoc = null;
            bool wasOpen = false;
            try
            {
                wasOpen = swApp.GetOpenDocumentByName(drawingPath) != null;
                // Opening silently and read-only keeps the export from showing dialogs or changing
                // the drawing file.
                drawingDoc = swApp.OpenDoc6(
                    drawingPath,
                    (int)swDocumentTypes_e.swDocDRAWING,
                    (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly),
                    "",
                    ref errors,
                    ref warnings);
                // A null document means the open failed; the error and warning codes are dropped,
                // and the caller only sees null.
                if (drawingDoc == null) return null;

                return ExportPdf(swApp, drawingDoc, outputPdfPath);
            }
            catch
            {
                return null;
            }
            finally
            {
                // The document is closed and released only when this overload opened it, so the
                // other overload leaves a caller's document open.
                if (drawingDoc != null && !wasOpen)
                {
                    // Close and release each swallow their own failure so a release still runs
                    // when the close throws.
                    try { swApp.CloseDoc(drawingDoc.GetTitle()); } catch { }
                    try { Marshal.ReleaseComObject(drawingDoc); } catch { }
                }
            }
        }

        /// <summary>
        /// Export an already-open drawing doc to PDF.
        /// </summary>
        public string ExportPdf(ISldWorks swApp, IModelDoc2 drawingDoc, string outputPdfPath)
        {
            if (swApp == null) throw new ArgumentNullException(nameof(swApp));
            if (drawingDoc == null) throw new ArgumentNullException(nameof(drawingDoc));
            try
            {
                var dir = Path.GetDirectoryName(outputPdfPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Silent export with the session's PDF export data (when available).
                object exportData = null;
                // When the export data cannot be read the save still runs with null export data.
                try { exportData = swApp.GetExportFileData((int)swExportDataFileType_e.swExportPdfData); }
                catch { }

                int errors = 0, warnings = 0;
                bool ok = drawingDoc.Extension.SaveAs(
                    outputPdfPath,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                    exportData,
                    ref errors,
                    ref warnings);

                // A true result from SaveAs alone is not trusted; the file must also exist on disk
                // before its path is returned.
                return ok && File.Exists(outputPdfPath) ? outputPdfPath : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
