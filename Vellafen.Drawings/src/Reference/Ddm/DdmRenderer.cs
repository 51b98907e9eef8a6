/*
 * Renders each named sheet of a SOLIDWORKS drawing to a PNG and returns one read per outcome,
 * failures included. RenderSheets brings the document to the front and holds the print-capture
 * system options for the whole run. For each sheet, SaveSheet activates it, holds that sheet's
 * paper settings, saves through SaveAs and measures the file. Finally blocks put back the options,
 * the previously current sheet and the front document, and each failure to put something back
 * becomes an extra Unsupported read. A document that is not a drawing yields a single Unsupported
 * read.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Renders a document's sheets to PNG and reports what was captured: how large the image is.
/// </summary>
public static class DdmRenderer
{
    /// <summary>The capture mode written while saving the images.</summary>
    private const int PrintCapture = 1;

    /// <summary>
    /// Member names that label the reads reported when a sheet or document cannot be made active
    /// again.
    /// </summary>
    private const string ActivateSheetMember = nameof(IDrawingDoc) + "." + nameof(IDrawingDoc.ActivateSheet);
    private const string ActivateDocMember = nameof(ISldWorks) + "." + nameof(ISldWorks.ActivateDoc3);

    public static IReadOnlyList<ComRead<DdmRenderedSheet>> RenderSheets(
        ISldWorks swApp, IModelDoc2 doc, string outputDirectory, string stem, int dpi,
        IEnumerable<string> sheetNames)
    {
        ArgumentNullException.ThrowIfNull(swApp);
        ArgumentNullException.ThrowIfNull(doc);
        Directory.CreateDirectory(outputDirectory);

        var reads = new List<ComRead<DdmRenderedSheet>>();
        if (doc is not IDrawingDoc drawing)
        {
            reads.Add(ComRead<DdmRenderedSheet>.Unsupported(nameof(IDrawingDoc), "not a drawing"));
            return reads;
        }

        // The current sheet's name is taken before any sheet is activated, so the finally block
        // can restore it. It is null when there is no current sheet, and then no restore is tried.
        var home = (drawing.GetCurrentSheet() as ISheet)?.GetName();
        var front = FrontDocument.Bring(swApp, doc);
        // SaveAs captures whichever document is in front, so a failed bring ends the run before
        // anything is saved.
        var brought = front.Fault is { } bringing
            ? ComRead<DdmRenderedSheet>.Unsupported(ActivateDocMember, bringing +
                ", and SOLIDWORKS captures whichever document is in front, so these images would be of another document")
            : (ComRead<DdmRenderedSheet>?)null;
        if (brought is not null)
        {
            reads.Add(brought.Value);
            // Release is still called on this path, and any fault it reports is added after the
            // bringing fault.
            if (front.Release() is { } stolen)
            {
                reads.Add(ComRead<DdmRenderedSheet>.Unsupported(ActivateDocMember, stolen));
            }

            return reads;
        }

        // TryHold returns null when the options cannot be taken, and heldFaults then names each
        // one.
        var scope = SystemOptionScope.TryHold(swApp, out var heldFaults,
            CaptureMode.To(PrintCapture), PrintDpi.To(dpi),
            PrintOnSheetSize.To(true), ScaleToFit.To(false));
        try
        {
            if (scope is null)
            {
                // Returning here still runs the finally block, which skips the option release but
                // restores the sheet and the front document.
                reads.AddRange(heldFaults.Select(fault => OptionRead(fault, "not taken")));
                return reads;
            }

            foreach (var sheet in sheetNames)
            {
                // A fresh list for each sheet collects faults from putting that sheet's paper
                // settings back. SaveSheet fills it in its own finally block, even when the save
                // fails.
                var paperNotPutBack = new List<SystemOptionFault>();
                // The file name is built from the stem, the sheet and the dpi. For stem "part",
                // sheet "Sheet 1" and 300 dpi it is "part.Sheet_1.300dpi.png".
                reads.Add(ComRead.Attempt<DdmRenderedSheet>(
                    nameof(IModelDocExtension) + ".SaveAs(png:" + sheet + ")",
                    () => SaveSheet(swApp, doc, drawing, sheet,
                        Path.Combine(outputDirectory, $"{stem}.{Sanitize(sheet)}.{dpi}dpi.png"),
                        dpi, paperNotPutBack)));
                reads.AddRange(paperNotPutBack.Select(fault => OptionRead(fault, "not put back")));
                SolidWorksThreadProgress.Report();
            }
        }
        finally
        {
            // Restores run in the reverse order of taking: options, then the sheet, then the front
            // document.
            if (scope is not null)
            {
                reads.AddRange(scope.Release().Select(fault => OptionRead(fault, "not put back")));
            }

            // Put the sheet that was current before the captures back.
            if (home is not null)
            {
                if (SheetPutBack(drawing, home) is { } lost)
                {
                    reads.Add(ComRead<DdmRenderedSheet>.Unsupported(ActivateSheetMember, lost));
                }
            }

            if (front.Release() is { } notBroughtBack)
            {
                reads.Add(ComRead<DdmRenderedSheet>.Unsupported(ActivateDocMember, notBroughtBack));
            }
        }

        return reads;
    }

    private static DdmRenderedSheet SaveSheet(
        ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing, string sheet, string target, int dpi,
        List<SystemOptionFault> paperNotPutBack)
    {
        // SaveAs captures the active sheet, so a false return fails this sheet rather than saving
        // the wrong one.
        if (!drawing.ActivateSheet(sheet))
        {
            throw new InvalidOperationException($"{nameof(IDrawingDoc.ActivateSheet)}('{sheet}') returned false");
        }

        // The paper is held only after activation, because PaperOf reads the sheet that is
        // current.
        var paper = PaperOf(swApp, drawing);
        try
        {
            var errors = 0;
            var warnings = 0;
            // A leftover file is deleted first, so the existence check after SaveAs proves this
            // save wrote the file.
            if (File.Exists(target))
            {
                File.Delete(target);
            }

            var saved = ((IModelDocExtension)doc.Extension).SaveAs(target,
                (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null,
                ref errors, ref warnings);
            // Both the return value and the file's presence must hold.
            if (!saved || !File.Exists(target))
            {
                throw new InvalidOperationException($"SaveAs returned {saved} (errors={errors}, warnings={warnings})");
            }

            var bytes = File.ReadAllBytes(target);
            var (width, height) = PngSize(bytes);
            return new DdmRenderedSheet(sheet, target, width, height, dpi, bytes.Length);
        }
        finally
        {
            if (paper is not null)
            {
                paperNotPutBack.AddRange(paper.Release());
            }
        }
    }

    /// <summary>
    /// A fault with no member falls back to the ISldWorks name.
    /// </summary>
    private static ComRead<DdmRenderedSheet> OptionRead(SystemOptionFault fault, string outcome) =>
        ComRead<DdmRenderedSheet>.Unsupported(
            fault.Member ?? nameof(ISldWorks),
            $"{outcome}: {fault}");

    private static string? SheetPutBack(IDrawingDoc drawing, string home)
    {
        var putBack = ComRead.Attempt(ActivateSheetMember, () => drawing.ActivateSheet(home));
        // Only a measured true counts as restored. A false return or a failed attempt gives a
        // message carrying the read's description.
        return putBack is { IsMeasured: true, Value: true }
            ? null
            : $"'{home}' was not made the active sheet again ({putBack.Describe()})";
    }

    /// <summary>
    /// Holds the print paper settings at the current sheet's own paper size, and at its width and
    /// height when that size is user defined; null when the sheet's properties cannot be read.
    /// </summary>
    private static SystemOptionScope? PaperOf(ISldWorks swApp, IDrawingDoc drawing)
    {
        // At least seven entries are needed, because PaperWrites reads indices 0, 5 and 6. Without
        // them the sheet is saved under whatever paper is already set.
        if (drawing.GetCurrentSheet() is not ISheet sheet
            || sheet.GetProperties2() is not double[] properties
            || properties.Length < 7)
        {
            return null;
        }

        // When the properties were read but the paper cannot be held, the throw fails that sheet's
        // save.
        return SystemOptionScope.TryHold(swApp, out var faults, PaperWrites(properties))
            ?? throw new InvalidOperationException(
                $"the sheet's paper was not taken ({string.Join("; ", faults)})");
    }

    /// <summary>
    /// The paper size, plus width and height when the size is user defined.
    /// </summary>
    private static SystemOptionWrite[] PaperWrites(double[] properties)
    {
        const int swDsPaperSizes_UserDefined = 12;
        var size = (int)properties[0];
        // Only the user-defined size also writes width (index 5) and height (index 6); any other
        // size writes just the size code.
        return size == swDsPaperSizes_UserDefined
            ? [PaperSize.To(size), PaperWidth.To(properties[5]), PaperHeight.To(properties[6])]
            : [PaperSize.To(size)];
    }

    private static readonly SystemOption<int> CaptureMode = SystemOptions.Integer(swUserPreferenceIntegerValue_e.swTiffScreenOrPrintCapture);
    private static readonly SystemOption<int> PrintDpi = SystemOptions.Integer(swUserPreferenceIntegerValue_e.swTiffPrintDPI);
    private static readonly SystemOption<bool> PrintOnSheetSize = SystemOptions.Toggle(swUserPreferenceToggle_e.swTiffPrintUseSheetSize);
    private static readonly SystemOption<bool> ScaleToFit = SystemOptions.Toggle(swUserPreferenceToggle_e.swTiffPrintScaleToFit);
    private static readonly SystemOption<int> PaperSize = SystemOptions.Integer(swUserPreferenceIntegerValue_e.swTiffPrintPaperSize);
    private static readonly SystemOption<double> PaperWidth = SystemOptions.Number(swUserPreferenceDoubleValue_e.swTiffPrintPaperWidth);
    private static readonly SystemOption<double> PaperHeight = SystemOptions.Number(swUserPreferenceDoubleValue_e.swTiffPrintPaperHeight);

    /// <summary>Reads width and height from the PNG's IHDR; (0,0) when the bytes are too short.</summary>
    public static (int Width, int Height) PngSize(byte[] png)
    {
        // Reads a big-endian 32-bit integer, the byte order PNG uses.
        int Read(int at) => (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];

        // After the 8-byte PNG signature, the IHDR chunk's length and type take 8 bytes, so width
        // starts at byte 16 and height at byte 20. That needs 24 bytes in all.
        return png.Length < 24 ? (0, 0) : (Read(16), Read(20));
    }

    private static string Sanitize(string name)
    {
        var chars = name.ToCharArray();
        for (var i = 0; i < chars.Length; i += 1)
        {
            // Invalid file-name characters and spaces both become '_', so "Sheet 1" becomes
            // "Sheet_1".
            if (Path.GetInvalidFileNameChars().Contains(chars[i]) || chars[i] == ' ')
            {
                chars[i] = '_';
            }
        }

        return new string(chars);
    }
}
