/*
 * Undoes what the current run changed by asking the run checkpoint registry to revert, then turns
 * its report into an operation result. A missing document or an inactive checkpoint stops it
 * before any revert is attempted. Otherwise three lists in the report decide both the success flag
 * and the message: features deleted, features that could not be deleted, and in-place changes that
 * deletion cannot undo.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.RevertBuild;

public sealed class RevertBuildExecutor
{
    public IOperationResult Execute(IModelDoc2? doc, RevertBuildSpec spec)
    {
        if (doc == null)
        {
            return OperationResult.PreconditionFailed("No SolidWorks document is currently open.", "");
        }

        // No checkpoint = nothing to undo.
        if (!RunCheckpointRegistry.IsActive)
        {
            return OperationResult.PreconditionFailed(
                "There is no active run checkpoint to revert to — no mutating tool has run since the current run began (or the run was already reverted).",
                "Nothing to undo. If a specific feature is wrong, use delete_feature or revert_last_step.");
        }

        // The stopwatch brackets only the registry call, so DurationMs measures the revert and not
        // the message building below.
        var sw = Stopwatch.StartNew();
        RunRevertReport? report;
        try
        {
            report = RunCheckpointRegistry.RevertRun();
        }
        catch (System.Exception ex)
        {
            // A revert that throws becomes an error result carrying the exception's message
            // instead of escaping to the caller.
            return OperationResult.Error($"revert_build failed: {ex.Message}", 0);
        }
        sw.Stop();

        // null = no run was active
        if (report == null)
        {
            // The registry can still return no report after IsActive passed, so a null report is
            // treated as the same precondition failure.
            return OperationResult.PreconditionFailed("There is no active run checkpoint to revert to.",
                "Nothing to undo. If a specific feature is wrong, use delete_feature or revert_last_step.");
        }

        // success is reserved for a revert that restored the run's starting state; in-place value edits
        // left standing mean it did not.
        bool fullyRestored = report.CouldNotRevert.Count == 0 && report.NotUndoable.Count == 0;
        // This tracks deletion alone, so it can be true while fullyRestored is false, for example
        // with 3 features deleted and 1 in-place edit left standing.
        bool deletedAllCreatedFeatures = report.CouldNotRevert.Count == 0;
        var parts = new List<string>();
        parts.Add(report.Reverted.Count > 0
            ? $"Deleted {report.Reverted.Count} feature(s) created this run: {string.Join(", ", report.Reverted)}."
            : "No features created this run needed deleting.");
        if (!deletedAllCreatedFeatures)
        {
            parts.Add($"COULD NOT delete {report.CouldNotRevert.Count} feature(s): {string.Join(", ", report.CouldNotRevert)} "
                + "— remove them with delete_feature.");
        }

        // When in-place changes remain, the restored sentence is never added, even if every
        // created feature was deleted.
        if (report.NotUndoable.Count > 0)
        {
            parts.Add(
                "THE REVERT IS INCOMPLETE — the run's starting state has NOT been restored. " +
                $"{report.NotUndoable.Count} in-place change(s) still hold their new values and deletion cannot " +
                $"put the originals back: {string.Join("; ", report.NotUndoable)}. Read the current value of each " +
                "one and re-apply the original with the matching edit tool, or tell the user plainly which values you could not restore. Do not report this run as undone.");
        }
        else if (fullyRestored)
        {
            parts.Add("The model is back to its state at the start of this run.");
        }

        // Example: Reverted 3, CouldNotRevert 0 and NotUndoable 1 give Success false, ErrorType
        // ERROR, FeatureCountDelta -3, and a message ending in the incomplete-revert notice.
        return new OperationResult
        {
            Success = fullyRestored,
            ErrorType = fullyRestored ? null : "ERROR",
            FeatureCountDelta = -report.Reverted.Count,
            DurationMs = sw.ElapsedMilliseconds,
            UserFacingMessage = string.Join(" ", parts),
            Details = new Dictionary<string, object?>
            {
                ["revertedFeatures"] = report.Reverted,
                ["couldNotRevert"] = report.CouldNotRevert,
                ["notUndoable"] = report.NotUndoable
            }
        };
    }
}
