using System.Diagnostics;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.FeatureRename;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FeatureRenameBatch;

/// <summary>
/// Applies a batch of renames. Each item runs the single-rename path
/// (<see cref="FeatureRenameExecutor"/> via <see cref="FeatureRenameInputNormalizer.Build"/>).
/// A failing item is reported as a per-item FAILURE, never a silent skip. No rebuild.
/// </summary>
public sealed class FeatureRenameBatchExecutor
{
    /// <summary>
    /// Label used in results: the malformed label, a placeholder when the current name is missing,
    /// else the current name.
    /// </summary>
    private static string LabelOf(FeatureRenameBatchItem item) =>
        item.Malformed is { } bad ? bad.Label
        : string.IsNullOrWhiteSpace(item.CurrentName) ? "(missing currentName)"
        : item.CurrentName!;

    public BatchOperationResult Execute(
        IModelDoc2 doc,
        FeatureRenameBatchSpec spec)
    {
        // Checked before the renames count, so an empty batch on a drawing reports the
        // document-type failure.
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
        {
            return BatchOperationResult.NoTargetsFound(
                FeatureEngineErrors.RequiresPartOrAssembly("rename_batch"));
        }

        if (spec.Renames.Count == 0)
        {
            return BatchOperationResult.NoTargetsFound("rename_batch received no renames.");
        }

        // Chained / cyclic collision: a NEW name that is ALSO another item's CURRENT name.
        // Sequential renames would then hit the wrong target, so the whole call is refused
        // before any rename is attempted.
        if (FindRenameCollision(spec.Renames) is { } collision)
        {
            return BatchOperationResult.PreconditionFailed(
                $"rename_batch found a chained/colliding rename: '{collision}' is both a new name "
                + $"and another item's current name. Sequential renames would target the wrong feature. "
                + $"Rename these in separate calls, or use distinct intermediate names.",
                "Split the conflicting renames into separate rename/rename_batch calls.");
        }

        var stopwatch = Stopwatch.StartNew();
        var items = new List<BatchItemResult>(spec.Renames.Count);
        var evidence = new List<VerificationEvidence>(spec.Renames.Count);

        // Rebuilds are deferred for the whole loop.
        using var _ = RebuildDeferral.Begin();

        // Results for items the batch stopper skips are added to items through items.Add, so the
        // tallies still cover them.
        foreach (var entry in BatchSteps.UntilStopped(spec.Renames, "rename_batch", LabelOf, items.Add))
        {
            var stepwatch = Stopwatch.StartNew();

            if (entry.Malformed is { } bad)
            {
                items.Add(new BatchItemResult
                {
                    TargetName = bad.Label,
                    Success = false,
                    ErrorType = "VALIDATION_FAILED",
                    UserFacingMessage = bad.Reason,
                    DurationMs = stepwatch.ElapsedMilliseconds
                });
                // A malformed entry never reaches Build; its parse reason becomes the message.
                continue;
            }

            var itemLabel = LabelOf(entry);
            IOperationResult result;
            try
            {
                // A per-item componentPath or entityType takes precedence over the shared one;
                // only null falls back, not blank.
                var (renameSpec, buildFailure) = FeatureRenameInputNormalizer.Build(
                    entry.CurrentName,
                    entry.NewName,
                    entry.ComponentPath ?? spec.ComponentPath,
                    entry.EntityType ?? spec.EntityType);
                // renameSpec is non-null whenever buildFailure is null, which is what Build
                // returns.
                result = buildFailure ?? new FeatureRenameExecutor().Execute(doc, renameSpec!);
            }
            catch (Exception ex)
            {
                // An exception fails only this item; the loop continues with the next one.
                result = OperationResult.Error($"'{itemLabel}': {ex.Message}");
            }

            // Collect each item's verification evidence for the batch receipt.
            if (result.MutationReceipt is { } itemReceipt)
            {
                evidence.AddRange(itemReceipt.Verification.Evidence);
            }

            items.Add(new BatchItemResult
            {
                TargetName = itemLabel,
                Success = result.Success,
                ErrorType = result.Success ? null : result.ErrorType ?? "ERROR",
                UserFacingMessage = result.Success ? result.UserFacingMessage : (result.UserFacingMessage ?? "rename failed."),
                DurationMs = stepwatch.ElapsedMilliseconds
            });
        }

        stopwatch.Stop();

        // Evidence is merged only from items that produced a receipt.
        var batchResult = BatchOperationResult.Tallied(items, BatchSubject.Rename, parts: 1,
            receiptClaiming: landed =>
                BatchReadbackEvidence.Merge("rename_batch", landed, evidence)) with
        {
            DurationMs = stopwatch.ElapsedMilliseconds,
            Warnings = ["Names are assigned via SolidWorks' native Name properties; equations or drawings that reference an OLD name by string are NOT automatically updated."]
        };

        return batchResult;
    }

    // A NEW name that is also — as another item's CURRENT name — elsewhere in the batch.
    // Self-renames (same key on both sides) never trigger: that's one item, not a chain.
    // Matching is case-insensitive.
    internal static string? FindRenameCollision(IReadOnlyList<FeatureRenameBatchItem> renames)
    {
        // Set of all non-blank new names, compared case-insensitively, matching the same-name
        // check in Build.
        var newNames = new HashSet<string>(
            renames.Select(r => (r.NewName ?? string.Empty).Trim()).Where(n => n.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        foreach (var renameItem in renames)
        {
            var current = (renameItem.CurrentName ?? string.Empty).Trim();
            if (current.Length == 0)
            {
                continue;
            }

            // An item renaming to its own name, ignoring case, is skipped here. Build later
            // rejects it on its own.
            if (string.Equals(current, (renameItem.NewName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (newNames.Contains(current))
            {
                // Returns the first clash found, in item order. Only one name is reported even
                // when several collide.
                return current;
            }
        }

        return null;
    }
}
