using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The committed-feature ledger: which features a successful creating tool put on the live part this run, the Undo legs that retire them, and the working-document resolution the
/// reopen checks read. Held apart from NativeHoleAccounting because it is not about sketches or holes — it is the record the reopen checks and the recovery hard-stop are answered from.
/// </summary>
internal static class CommittedFeatureLedger
{
    private const string MutationReceiptKey = "mutationReceipt";

    private const string TargetDocumentKey = "TargetDocument";

    private static readonly string[] RemovedFeatureArrayKeys = ["removedFeatures", "revertedFeatures"];

    internal static bool IsUndoTool(string toolName) => FeatureToolNames.IsUndoTool(toolName);

    /// <summary>
    /// The features this run committed and later saw reported as removed, each named once, in the order they were committed.
    /// </summary>
    internal static IReadOnlyList<string> BuiltThenDiscarded(LoopExecutionContext ctx)
    {
        var discarded = new List<string>();
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var committed in ctx.Ledger.CommittedFeaturesThisRun)
        {
            // The reported set keeps a feature committed more than once from being listed twice,
            // while the first commit fixes its place in the order.
            if (ctx.Ledger.FeaturesRemovedThisRun.Contains(committed.Name) && reported.Add(committed.Name))
            {
                discarded.Add(committed.Name);
            }
        }

        return discarded;
    }

    // Recorded only for a tool the classifier puts in the CREATING intent. The receipt's target document, or else
    // the gate's current receipt, becomes the working document.
    internal static void RecordCommittedFeature(LoopExecutionContext ctx, string toolName, JsonElement root, int holesCredited, string? mutationId)
    {
        if (MutationIntentPolicy.Infer(toolName) != MutationIntent.Create)
        {
            return;
        }

        var targetedDocument = ReadReceiptTargetDocument(root);
        // A payload without a receipt target falls back to the gate's current receipt; when
        // neither names a document, the working document is left unchanged.
        targetedDocument ??= ctx.Gate.CurrentMutationReceipt?.TargetDocument;
        if (!string.IsNullOrWhiteSpace(targetedDocument))
        {
            ctx.Ledger.WorkingDocument = BuildDocument.Named(targetedDocument);
        }

        foreach (var featureName in CreatedNames(root))
        {
            RecordOne(ctx, toolName, featureName, holesCredited, mutationId, targetedDocument);
            // Noted once per created name, so a payload with three placements notes three later
            // builds.
            FeaturesKeptForRepair.NoteLaterFeatureBuilt(ctx);
        }
    }

    // A payload with placements names one created feature per placement.
    private static IEnumerable<string> CreatedNames(JsonElement root)
    {
        var namedInstance = false;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("placements", out var placements) && placements.ValueKind == JsonValueKind.Array)
        {
            foreach (var placement in placements.EnumerateArray())
            {
                if (placement.ValueKind == JsonValueKind.Object && placement.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
                {
                    var value = name.GetString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        namedInstance = true;
                        yield return value;
                    }
                }
            }
        }

        // A placements array that carries no readable name tells us nothing — the other accepted names stand in.
        if (namedInstance)
        {
            // Named placements replace the featureName and sketchName fallback entirely; they are
            // never added alongside it.
            yield break;
        }

        // featureName wins over sketchName when both are present.
        var fallback = ToolPayloadReader.ReadString(root, "featureName")
            ?? ToolPayloadReader.ReadString(root, "sketchName");
        if (!string.IsNullOrWhiteSpace(fallback))
        {
            yield return fallback;
        }
    }

    private static void RecordOne(LoopExecutionContext ctx, string toolName, string featureName, int holesCredited, string? mutationId, string? documentKey)
    {
        // Only the most recent entry is compared, so the same name committed again after a
        // different feature adds a second entry.
        if (ctx.Ledger.CommittedFeaturesThisRun.Count > 0)
        {
            var last = ctx.Ledger.CommittedFeaturesThisRun[^1];

            // The same tool committing the same name again collapses onto the earlier entry. A holeless repeat
            // must not wipe a hole the earlier entry credited.
            if (string.Equals(last.Name, featureName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(last.ToolName, toolName, StringComparison.OrdinalIgnoreCase))
            {
                // A repeat with holes replaces the earlier credit rather than adding to it, so
                // credits of 2 then 3 leave 3, not 5.
                if (holesCredited > 0)
                {
                    ctx.Ledger.CommittedFeaturesThisRun[^1] = last with { HoleCredits = Math.Max(holesCredited, 0) };
                }

                return;
            }
        }

        ctx.Ledger.CommittedFeaturesThisRun.Add(new CommittedFeature(
            featureName,
            toolName,
            Math.Max(holesCredited, 0),
            mutationId,
            documentKey));
    }

    // A rename carries the ledger entry of the first committed feature matching the old name over to the new name.
    internal static void RecordRenameOutcome(LoopExecutionContext ctx, JsonElement root)
    {
        var oldName = ToolPayloadReader.ReadString(root, "previousName");
        var newName = ToolPayloadReader.ReadString(root, "featureName");
        if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        for (var i = 0; i < ctx.Ledger.CommittedFeaturesThisRun.Count; i++)
        {
            // Only the first match is renamed; a later entry with the same old name keeps it.
            if (!FeatureNameNormalizer.SameFeature(ctx.Ledger.CommittedFeaturesThisRun[i].Name, oldName))
            {
                continue;
            }

            // newName is known not to be blank here from the guard above.
            ctx.Ledger.CommittedFeaturesThisRun[i] = ctx.Ledger.CommittedFeaturesThisRun[i] with { Name = newName! };
            Logger.Info($"[Ledger] rename followed: '{oldName}' -> '{newName}'");
            return;
        }
    }

    internal static void RecordUndoOutcome(LoopExecutionContext ctx, JsonElement root)
    {
        foreach (var removedName in ReadRemovedFeatureNames(root))
        {
            DebitCommittedFeature(ctx, removedName);
            FeaturesKeptForRepair.NoteRemoved(ctx, removedName);
        }
    }

    internal static bool UndoRemoved(JsonElement root, string featureName)
    {
        // A blank name counts as removed, so a caller asking about no feature is answered true.
        if (string.IsNullOrWhiteSpace(featureName))
        {
            return true;
        }

        foreach (var removedName in ReadRemovedFeatureNames(root))
        {
            if (string.Equals(removedName, featureName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    // Features a tool reports having removed are noted as removed this run.
    internal static void RecordReportedRemovals(LoopExecutionContext ctx, JsonElement root)
    {
        var targetedDocument = ReadReceiptTargetDocument(root);
        foreach (var removedName in ReadRemovedFeatureNames(root))
        {
            // Removal is recorded even for a feature this run never committed, so it still reaches
            // the reopen check by name alone.
            ctx.Ledger.FeaturesRemovedThisRun.Add(removedName);
            FeaturesKeptForRepair.NoteRemoved(ctx, removedName);

            // The plan steps checked off against the removed feature reopen now.
            ReopenPlanStepsBackedBy(ctx, null, removedName, targetedDocument);
        }
    }

    private static string? ReadReceiptTargetDocument(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(MutationReceiptKey, out var receipt))
        {
            return null;
        }

        return ToolPayloadReader.ReadString(receipt, TargetDocumentKey);
    }

    // A removed mutation leaves no feature for exit-verification to find, so a stale receipt would let the fallback
    // re-assert a plan step against an artifact the undo deleted.
    private static void ReopenPlanStepsBackedBy(LoopExecutionContext ctx, string? mutationId, string? featureName, string? documentKey)
    {
        // With no structured plan there is nothing to reopen and nothing is logged.
        var reopened = ctx.StructuredPlan?.ReopenStepsBuiltBy(mutationId, featureName, documentKey);
        if (reopened is { Count: > 0 })
        {
            Logger.Warn($"[Ledger] '{featureName ?? mutationId}' was removed from {documentKey ?? "the model"} — re-opened {reopened.Count} plan step(s) it was checked off " +
                $"against: {string.Join("; ", reopened)}");
        }
    }

    private static IEnumerable<string> ReadRemovedFeatureNames(JsonElement root)
    {
        // The top-level feature name stands in only when no removal array names a feature.
        var sawRemovedFeatureArray = false;
        if (root.ValueKind == JsonValueKind.Object)
        {
            // Names from both keys are yielded in key order, so a name listed under both is
            // yielded twice.
            foreach (var key in RemovedFeatureArrayKeys)
            {
                if (!root.TryGetProperty(key, out var features) || features.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var feature in features.EnumerateArray())
                {
                    // GetString throws on an array element that is neither a string nor null.
                    var value = feature.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        sawRemovedFeatureArray = true;
                        yield return value;
                    }
                }
            }
        }

        // An array holding only blank entries does not count, so the top-level featureName still
        // stands in.
        if (sawRemovedFeatureArray)
        {
            yield break;
        }

        var featureName = ToolPayloadReader.ReadString(root, "featureName");
        if (!string.IsNullOrWhiteSpace(featureName))
        {
            yield return featureName;
        }
    }

    private static void DebitCommittedFeature(LoopExecutionContext ctx, string removedName)
    {
        // The latest matching entry is debited, so an undo of a name committed twice leaves the
        // earlier entry on the ledger.
        var index = ctx.Ledger.CommittedFeaturesThisRun.FindLastIndex(feature => string.Equals(feature.Name, removedName, StringComparison.OrdinalIgnoreCase));
        // A removed name this run never committed changes no counts or plan steps.
        if (index < 0)
        {
            return;
        }

        var feature = ctx.Ledger.CommittedFeaturesThisRun[index];
        ctx.Ledger.CommittedFeaturesThisRun.RemoveAt(index);

        // Success is decremented per debited entry, keeping the per-tool success count in step
        // with the ledger.
        NativeSuccessAccounting.DecrementSuccess(ctx, feature.ToolName);

        // The plan steps this feature checked off reopen with it.
        ReopenPlanStepsBackedBy(ctx, feature.MutationId, feature.Name, feature.DocumentKey);

        // The removed feature's confirmation is no longer evidence of that targeted part — a later read
        // targeting the same part must not treat the retired mutation as the current verification basis.
        var removedMutation = feature.MutationId;
        if (removedMutation is { Length: > 0 })
        {
            ctx.Gate.ForgetMutationReceipt(removedMutation);
        }

        // Clamped at zero so a hole count already reduced elsewhere never goes negative.
        ctx.Ledger.HolesCreatedThisLoop = Math.Max(0, ctx.Ledger.HolesCreatedThisLoop - feature.HoleCredits);

        // Forget the now-stale circle-only flag only when the reverted feature was the very sketch they
        // describe.
        if (string.Equals(feature.Name, ctx.Ledger.LastSuccessfulSketchName, StringComparison.OrdinalIgnoreCase))
        {
            ctx.Ledger.LastSuccessfulSketchName = null;
            ctx.Ledger.LastSketchWasCircleOnly = false;
            ctx.Ledger.LastCircleOnlySketchCircleCount = 0;
        }
    }
}
