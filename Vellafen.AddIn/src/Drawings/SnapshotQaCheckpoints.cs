/*
 * Implements QA checkpoints as snapshot files on disk. TakeAsync copies the drawing before a
 * tidy-up round. PutBackAsync checks the drawing's state, restores it from the copy, and discards
 * the copy whatever happens; Release discards a copy without restoring. All SolidWorks work goes
 * through IDrawingsSolidWorks on thread-pool tasks. After PutBackAsync returns or faults, the
 * checkpoint's snapshot has already been discarded.
 */
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Session;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;

using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The QA's checkpoints, kept as snapshot copies of the drawing on disk: one is taken before each
/// tidy-up round, and putting a checkpoint back restores the drawing from its copy.
/// </summary>
internal sealed class SnapshotQaCheckpoints : IDrawingQaCheckpoints
{
    private readonly IDrawingsSolidWorks _solidWorks;
    private readonly string _drawingPath;

    /// <param name="drawingPath">The drawing on disk.</param>
    public SnapshotQaCheckpoints(IDrawingsSolidWorks solidWorks, string drawingPath)
    {
        // A missing SolidWorks facade or a blank path fails at construction, so later calls can
        // rely on both.
        _solidWorks = solidWorks ?? throw new ArgumentNullException(nameof(solidWorks));
        _drawingPath = string.IsNullOrWhiteSpace(drawingPath)
            ? throw new ArgumentException("a drawing path is required", nameof(drawingPath))
            : drawingPath;
    }

    /// <summary>Over the add-in's own SolidWorks thread and document queries.</summary>
    public static SnapshotQaCheckpoints For(
        ISolidWorksThreadDispatcher thread, Func<ISldWorks> swApp, FeatureTreeExtractor extractor,
        string drawingPath) =>
        new(DrawingsSolidWorks.Over(thread, swApp, extractor), drawingPath);

    /// <summary>Off the calling thread; null when no copy could be taken.</summary>
    public Task<DrawingCheckpoint?> TakeAsync(int round, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // The snapshot call reports a status and the files it created. Only the first created
            // file becomes the checkpoint's copy.
            var saved = _solidWorks.Snapshot(_drawingPath);
            // Both an Ok status and at least one created file are needed. Anything else is logged,
            // and null is returned, meaning that round cannot be undone.
            if (saved.Status is ToolStatus.Ok && saved.Created.Count > 0)
            {
                // For round 3 the id is "tidy-up round 3"; the put-back log lines quote this id.
                return new DrawingCheckpoint($"tidy-up round {round}", saved.Created[0]);
            }

            // Failing to take one means a change cannot be undone — say so where it happened.
            Logger.Warn(
                $"[DrawingQa] no copy of '{Path.GetFileName(_drawingPath)}' was taken before tidy-up " +
                $"round {round}: {saved.Message}");
            // Null goes back to the caller rather than an exception, so a missing copy does not
            // stop the QA.
            return null;
        }, cancellationToken);

    /// <summary>
    /// Back to the copy (<see cref="PutBack"/>), and either way the snapshot is let go of.
    /// </summary>
    public Task<bool> PutBackAsync(DrawingCheckpoint checkpoint, CancellationToken cancellationToken) =>
        Task.Run(
            () =>
            {
                try
                {
                    // The drawing's current state is read first and handed to Restore. When it is
                    // null, no restore is attempted.
                    var state = _solidWorks.State(_drawingPath);
                    if (state is null)
                    {
                        Logger.Warn(
                            $"[DrawingQa] '{Path.GetFileName(_drawingPath)}' could not be checked " +
                            $"before {checkpoint.Id} was undone");
                        return false;
                    }

                    // PutBack turns the restore result into true or false and logs the reason for
                    // any failure.
                    return PutBack(_solidWorks.Restore(_drawingPath, checkpoint, state), checkpoint);
                }
                finally
                {
                    // The snapshot is released on every path: success, a refused restore, a null
                    // state or an exception.
                    Release(checkpoint);
                }
            }, cancellationToken);

    /// <inheritdoc/>
    public void Release(DrawingCheckpoint checkpoint) => _solidWorks.Discard(checkpoint.SnapshotPath);

    /// <summary>
    /// Whether the restore put the drawing back, logging why when it did not or when the drawing did
    /// not reopen.
    /// </summary>
    private bool PutBack(DrawingRestore restore, DrawingCheckpoint checkpoint)
    {
        switch (restore)
        {
            // Only this case counts as undone.
            case DrawingRestore.PutBack putBack:
                // The Kept file that the restore leaves behind is discarded as well.
                _solidWorks.Discard(putBack.Kept);
                if (putBack.NotReopened is { } reason)
                {
                    // The file is undone, but the drawing did not come back open.
                    Logger.Warn(
                        $"[DrawingQa] {checkpoint.Id} was undone on disk but " +
                        $"'{Path.GetFileName(_drawingPath)}' did not reopen: {reason}");
                }
                // The result is true even when the drawing did not reopen, because the file on
                // disk has been undone.
                return true;

            // A refused restore and one that was not put back are both logged and return false.
            // The caller sees no difference between them.
            case DrawingRestore.Refused refused:
                Logger.Warn($"[DrawingQa] {checkpoint.Id} was not undone: {refused.Reason}");
                return false;

            case DrawingRestore.NotPutBack notYet:
                Logger.Warn($"[DrawingQa] {checkpoint.Id} was not undone: {notYet.Reason}");
                return false;
        }

        // An unknown restore type throws. Inside PutBackAsync this faults the task, after the
        // finally block has released the snapshot.
        throw new InvalidOperationException(restore.GetType().Name + " is not a restore the QA knows");
    }
}
