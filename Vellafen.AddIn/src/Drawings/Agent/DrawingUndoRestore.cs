using System;
using System.Diagnostics;
using System.IO;
using Vellafen.Drawings;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.Drawings.Session;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>One undo's work: what undo said, the copy kept of the drawing as it was, and how long keeping it took.</summary>
internal sealed record DrawingRestoreRun(DrawingRestore Result, SnapshotResult? Kept, long KeptMs)
{
    /// <summary>An undo refused before any copy was kept.</summary>
    public static DrawingRestoreRun Refused(string reason) => new(new DrawingRestore.Refused(reason), null, 0);
}

/// <summary>
/// The drawings sub-agent's undo: putting a checked copy back over the drawing file, stepping out of
/// SolidWorks first when it is the one holding the file.
/// </summary>
internal static class DrawingUndoRestore
{
    /// <summary>Whether the drawing has edits that exist only in SolidWorks's memory, or <c>null</c> when it is not open.</summary>
    public static bool? Unsaved(ISldWorks swApp, string drawingPath) => OpenDocument.At(swApp, drawingPath) is { } open ? WorkNotOnDisk.In(open) : null;

    /// <summary>
    /// Put one checked copy back, from the UI thread.
    /// </summary>
    public static DrawingRestoreRun Run(ISldWorks swApp, DrawingWriter writer, string drawingPath,
                                        DrawingCheckpoint checkpoint, DrawingDocumentState checkedState,
                                        string keptPath)
    {
        var drawingName = Path.GetFileName(drawingPath);
        if (OpenDocument.At(swApp, drawingPath) is not { } open)
        {
            return DrawingRestoreRun.Refused(DrawingTargetReplies.NotOpen(drawingPath));
        }
        // Only a drawing that can be saved in place has an owner to reopen it under after the file
        // is replaced.
        if (DrawingWriteTarget.InPlace.For(open) is not { } owner)
        {
            return DrawingRestoreRun.Refused(DrawingAuthorship.RefusalForSavingInPlace(open)
                ?? $"'{drawingName}' is not a drawing, so it has nothing to put back");
        }

        // These checks run before the copy is kept, so a refused undo writes nothing and reports
        // no keep time.
        if (Unrestorable(swApp, open, drawingPath, checkpoint, checkedState) is { } why)
        {
            return DrawingRestoreRun.Refused(why);
        }

        var watch = Stopwatch.StartNew();
        // The current state is copied to the scratch path before anything is replaced, so the undo
        // can itself be reversed; the time is measured around this copy alone.
        var kept = writer.Snapshot(open, DrawingWriteTarget.Scratch.In(writer.Records, keptPath));
        var keptMs = watch.ElapsedMilliseconds;
        // Without a copy of the current state the file is never replaced, so a failed keep refuses
        // the undo but still returns the attempt and its timing.
        if (!kept.Taken)
        {
            return new DrawingRestoreRun(
                new DrawingRestore.Refused($"no copy of '{drawingName}' as it is now could be kept ({kept.Failure})"),
                kept,
                keptMs);
        }

        // The current state is already kept at this point, so a put-back that fails still leaves a
        // copy to return to.
        var putBack = DrawingDocumentCycle.PutBack(swApp, writer, open, owner, checkpoint.SnapshotPath);
        // Only a failure to close refuses; once the file may have been replaced, the result names
        // the kept path, even when reopening failed.
        DrawingRestore result = putBack switch
        {
            DrawingPutBack.NotClosed r => new DrawingRestore.Refused(r.Reason),
            DrawingPutBack.NotReplaced r => new DrawingRestore.NotPutBack(r.Reason),
            DrawingPutBack.Reopened r => new DrawingRestore.PutBack(keptPath, null, r.Notices),
            DrawingPutBack.NotReopened r => new DrawingRestore.PutBack(keptPath, r.Failure, r.Notices),
            _ => throw new InvalidOperationException($"{putBack.GetType().Name} is not a put-back the undo knows")
        };

        return new DrawingRestoreRun(result, kept, keptMs);
    }

    /// <summary>What about this target means the copy cannot be put back right now, or <c>null</c> when it can.</summary>
    private static string? Unrestorable(ISldWorks swApp, IModelDoc2 open, string drawingPath,
                                        DrawingCheckpoint checkpoint, DrawingDocumentState checkedState)
    {
        var drawingName = Path.GetFileName(drawingPath);
        // Whatever stops the put-back cycle is checked first, so its reason wins over the
        // missing-copy and changed-drawing reasons.
        if (DrawingDocumentCycle.WouldNotPutBack(swApp, open, drawingPath) is { } blocked)
        {
            return blocked;
        }

        // The copy's absence is checked here, before the current state is kept, so a missing
        // checkpoint costs no write.
        if (!File.Exists(checkpoint.SnapshotPath))
        {
            return $"the copy {checkpoint.Id} was taken from is gone ({checkpoint.SnapshotPath})";
        }

        // The guards exist for the wait while the user answers: anything that read the drawing in that window
        // put it in SolidWorks's memory, and replacing the file would make that opening's state disagree with
        // the file under it.
        if (WorkNotOnDisk.In(open) != checkedState.Unsaved || !checkedState.File.StillAt(drawingPath))
        {
            return $"'{drawingName}' changed while the undo of {checkpoint.Id} was starting, so nothing was put back";
        }

        return null;
    }
}
