/*
 * Undoes the features that a failed step's checkpoints added, then reads the same checkpoints
 * again to report whether any partial features remain. Partial features are added feature names
 * minus those kept for repair, compared case-insensitively. A receipt is produced only when
 * partial features existed before the revert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Dispatch;

internal sealed record FailedStepRollbackOutcome(
    IReadOnlyList<string> Reverted,
    RollbackReceipt Receipt);

/// <summary>
/// Reverts feature-tree evidence owned by a failed mutating step. The caller still owns graph rollback
/// and journal status so rollback cannot report restoration without fresh SOLIDWORKS verification.
/// </summary>
internal static class FailedStepRollback
{
    internal static FailedStepRollbackOutcome Run(
        IReadOnlyList<BuildCheckpoint> checkpoints,
        IReadOnlyCollection<string> retainedForRepair)
    {
        // This snapshot is taken before reverting; when it is empty, the receipt is null, though
        // Reverted still lists whatever the checkpoints returned.
        List<string> partial = PartialFeatures(checkpoints, retainedForRepair);
        List<string> reverted = [];

        foreach (BuildCheckpoint checkpoint in checkpoints)
        {
            // Each checkpoint is reverted in isolation, so one throwing does not stop the rest;
            // anything it left behind can only surface through the second PartialFeatures read.
            try
            {
                if (checkpoint.HasNewFeatures)
                    reverted.AddRange(checkpoint.RevertTo(retainedForRepair));
            }
            catch { }
        }

        if (partial.Count == 0)
            return new FailedStepRollbackOutcome(reverted, null);

        // Re-reads after reverting. For example, partial {Boss1, Fillet2} leaving {Fillet2} gives
        // VerificationFailed with Remaining [Fillet2].
        List<string> remaining = PartialFeatures(checkpoints, retainedForRepair);
        return new FailedStepRollbackOutcome(reverted, new RollbackReceipt
        {
            Attempted = true,
            State = remaining.Count == 0 ? VerificationState.VerifiedChanged : VerificationState.VerificationFailed,
            Summary = remaining.Count == 0
                ? "Partial features from the failed mutation were removed and the feature-tree baseline was restored."
                : "ROLLBACK FAILED: feature-tree evidence shows partial features still present.",
            Restored = reverted,
            Remaining = remaining
        });
    }

    private static List<string> PartialFeatures(
        IEnumerable<BuildCheckpoint> checkpoints,
        IReadOnlyCollection<string> retainedForRepair)
    {
        // Names differing only in case, such as Boss1 and BOSS1 from two checkpoints, collapse to
        // one entry.
        return checkpoints
            .SelectMany(checkpoint => checkpoint.AddedFeatureNamesOrEmpty())
            .Where(name => !retainedForRepair.Contains(name, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
