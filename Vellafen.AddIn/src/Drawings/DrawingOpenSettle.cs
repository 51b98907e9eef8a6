using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Brings a drawing's file up to what SolidWorks shows of it before the file is read: a drawing open with edits
/// nobody saved is saved, so the file and the screen say the same.
/// </summary>
internal static class DrawingOpenSettle
{
    public static DrawingSettle Settle(ISldWorks swApp, string drawingPath)
    {
        if (OpenDocument.At(swApp, drawingPath) is not { } open) return DrawingSettle.NotOpen;
        // Nothing on screen that the file lacks: the file is already the truth.
        if (!WorkNotOnDisk.In(open)) return DrawingSettle.Saved;

        var before = File.Exists(drawingPath) ? Shared.Sha256Hex.OfFile(drawingPath) : null;
        int errors = 0, warnings = 0;
        bool saved;
        try
        {
            saved = open.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
        }
        catch (Exception ex) when (ex is not SolidWorksStopException)
        {
            Logger.Warn($"[DrawReview] '{Path.GetFileName(drawingPath)}' was not saved before the review: {ex.Message}");
            return DrawingSettle.RebuildRefused;
        }

        if (!saved || WorkNotOnDisk.In(open))
        {
            Logger.Warn($"[DrawReview] '{Path.GetFileName(drawingPath)}' was not saved before the review (errors {errors}, warnings {warnings}).");
            return DrawingSettle.RebuildRefused;
        }

        var after = File.Exists(drawingPath) ? Shared.Sha256Hex.OfFile(drawingPath) : null;
        return before == after ? DrawingSettle.FlushedNoChange : DrawingSettle.Flushed;
    }
}
