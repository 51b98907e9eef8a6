using System;
using System.IO;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings.Toolbox;

/// <summary>
/// A placement that left SolidWorks stopped and whose drawing could not be put back
/// as it was before the placement.
/// </summary>
public sealed class PickNotPutBackException : SolidWorksStopException
{
    public PickNotPutBackException(string message)
        : this(message, null)
    {
    }

    private PickNotPutBackException(string message, string? unfinished)
        : base(message, unfinished)
    {
    }

    /// <summary>
    /// Each After builds a new exception that keeps this type, so callers that add context still
    /// see a pick that was not put back.
    /// </summary>
    public override SolidWorksStopException After(string unfinished)
        => new PickNotPutBackException(MessageAfter(unfinished), UnfinishedAfter(unfinished));
}

/// <summary>
/// What lets a pick-and-place wait be interrupted safely: the drawing is copied once
/// before the tool picks, and when the pick leaves SolidWorks poisoned the drawing is
/// closed unsaved and put back from that copy.
/// </summary>
internal sealed class PickPutBack
{
    private readonly DrawingWriter _writer;
    private readonly DrawingSnapshotStore _snapshots;

    public PickPutBack(DrawingWriter writer, DrawingSnapshotStore snapshots)
    {
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
    }

    /// <summary>
    /// Runs <paramref name="place"/> and returns its receipt, unless it poisoned
    /// SolidWorks, in which case the drawing is put back as it was before.
    /// </summary>
    public ToolReceipt Around(ISldWorks swApp, string drawingPath, string tool, Func<ToolReceipt> place)
    {
        ArgumentNullException.ThrowIfNull(swApp);
        ArgumentNullException.ThrowIfNull(place);

        IModelDoc2? open = OpenDocument.At(swApp, drawingPath);
        // With no open document, or a path the guard refuses, the placement runs with no snapshot
        // and therefore cannot be put back.
        if (open == null || ProtectedPathGuard.RefusalForPath(drawingPath, ProtectedPathStance.Guarded) != null)
        {
            return place();
        }

        string file = Path.GetFileName(drawingPath);
        DrawingWriteTarget.InPlace? target = DrawingWriteTarget.InPlace.For(open);
        // A drawing that cannot be written in place cannot be restored in place, so nothing is
        // placed.
        if (target == null)
        {
            return NothingPlaced(
                tool,
                file,
                DrawingAuthorship.RefusalForSavingInPlace(open) ?? "VELLAFEN does not write it");
        }

        // The put-back is checked before the snapshot is taken, so a drawing that could not be
        // restored is refused before any copy or pick.
        string? refusal = DrawingDocumentCycle.WouldNotPutBack(swApp, open, drawingPath);
        if (refusal != null)
        {
            return NothingPlaced(tool, file, refusal);
        }

        string path = _snapshots.NextCopy();
        SnapshotResult taken = _writer.Snapshot(open, DrawingWriteTarget.Scratch.In(_writer.Records, path));

        // The snapshot is what protects the drawing, so a failed one stops the
        // placement rather than letting it run over the drawing it exists to
        // protect.
        if (!taken.Taken)
        {
            // The reserved copy path is released even though no copy was written to it.
            _snapshots.Discard(path);
            return NothingPlaced(
                tool,
                file,
                "no copy of it could be taken (" + taken.Failure + ")");
        }

        ToolReceipt placed = place();
        // When the placement does not poison the session, the snapshot is not needed and is
        // discarded whatever the receipt's status.
        if (!placed.Poisoned)
        {
            _snapshots.Discard(path);
            return placed;
        }

        return PutBack(swApp, open, target, tool, path, placed);
    }

    /// <summary>
    /// Closes the drawing unsaved and reopens it from the copy taken just before the
    /// pick.
    /// </summary>
    private ToolReceipt PutBack(
        ISldWorks swApp,
        IModelDoc2 open,
        DrawingWriteTarget.InPlace target,
        string tool,
        string copy,
        ToolReceipt picked)
    {
        string file = Path.GetFileName(target.Path);
        Logger.Warn($"[DrawingKernel] {picked.Message}; '{file}' is closed unsaved and put back as it was before {tool}");

        DrawingPutBack putBack = DrawingDocumentCycle.PutBack(swApp, _writer, open, target, copy);
        switch (putBack)
        {
            case DrawingPutBack.Reopened reopened:
                // Once the drawing has reopened from the copy, the copy is no longer needed.
                _snapshots.Discard(copy);
                return ToolReceipt.Refused(
                    "RC-PLACEMENT-REFUSED: " + picked.Message + ". '" + file +
                    "' was closed unsaved and reopened from the copy taken just before " + tool +
                    ", so it is as it was before the call", picked.ElapsedMs)
                    .WithWarnings(reopened.Notices);

            case DrawingPutBack.NotReopened notReopened:
                // The copy is already back on disk at the drawing's path, so the snapshot is
                // discarded and only the reopen failed.
                _snapshots.Discard(copy);
                throw new PickNotPutBackException(
                    picked.Message + ". '" + file + "' was closed unsaved and its copy " +
                    "from just before " + tool + " was put back on disk, but it did not reopen (" +
                    notReopened.Failure + "); open it from " + Path.GetDirectoryName(target.Path) + ".");

            // In this case and the next the drawing was not restored, so Kept preserves the
            // snapshot rather than discarding it.
            case DrawingPutBack.NotReplaced notReplaced:
                throw new PickNotPutBackException(
                    picked.Message + ". '" + file + "' was closed unsaved, but " +
                    notReplaced.Reason + ". " + Kept(tool, copy));

            case DrawingPutBack.NotClosed stuck:
                throw new PickNotPutBackException(
                    picked.Message + ". '" + file +
                    "' could not be closed to put it back (" + stuck.Reason + "), so nothing more reads or " +
                    "changes it: close it without saving once anything else you need is saved. " + Kept(tool, copy));

            // A put-back result this switch does not handle fails loudly rather than being treated
            // as a success.
            default:
                throw new InvalidOperationException(
                    putBack.GetType().Name + " is not a put-back the kernel knows");
        }
    }

    private string Kept(string tool, string copy)
    {
        string? kept = _snapshots.Keep(copy);
        return kept == null
            ? "No copy of the drawing from before " + tool + " could be kept."
            : "The drawing as it was just before " + tool + " is kept at " + kept +
              " for " + 7 + " days.";
    }

    /// <summary>
    /// The refusal for a placement that was not attempted, because the drawing could
    /// not have been put back had the placement gone wrong.
    /// </summary>
    private static ToolReceipt NothingPlaced(string tool, string file, string why)
    {
        return ToolReceipt.Refused(
            "RC-NO-SNAPSHOT: " + tool + ": nothing was placed, because '" + file + "' could not be put back " +
            "if SolidWorks took the point as a pick: " + why, 0L);
    }
}
