using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Core;
using Vellafen.FeatureEngine.Operations.HoleWizard;

namespace Vellafen.AddIn.Core.DynamicContext;

// Per-loop native success and mutation accounting. Writes <see cref="LoopLedger.NativeToolSuccessCounts"/>,
// <see cref="LoopLedger.SucceededNativeToolsThisLoop"/>, <see cref="LoopLedger.HolesCreatedThisLoop"/> and the
// acceptance-evidence fields; clears the pending-mutation gate slots.
internal static class NativeSuccessAccounting
{
    /// <summary>
    /// Only the first matching prefix is stripped, so "add_create_x" keeps its inner "create_" and
    /// renders as "create x".
    /// </summary>
    private static readonly string[] ActionPrefixes = ["create_", "add_", "insert_"];

    // Sum of <see cref="LoopLedger.NativeToolSuccessCounts"/> — how many native tool call(s) have committed this
    // loop.
    internal static int TotalSuccessCount(LoopExecutionContext ctx)
    {
        int count = 0;
        foreach (KeyValuePair<string, int> kv in ctx.Ledger.NativeToolSuccessCounts)
            count += kv.Value;

        return count;
    }

    // Per-tool success count — how many times <paramref name="toolName"/> has succeeded this loop.
    internal static int SuccessCount(LoopExecutionContext ctx, string toolName)
    {
        return ctx.Ledger.NativeToolSuccessCounts.TryGetValue(toolName, out int n) ? n : 0;
    }

    // Undo invalidates verification, reconciliation and completion tokens before the caller records the undo.
    internal static void RetireGateAfterUndo(LoopExecutionContext ctx, JsonElement root)
    {
        // Read the expected feature name before the undo outcome is recorded; the removal check needs it.
        string? strandedName = ctx.Gate.CurrentMutationReceipt?.ExpectedFeatureName;
        // Recording runs before the removal check, so a non-removing undo still has its outcome
        // recorded while leaving every gate slot below untouched.
        CommittedFeatureLedger.RecordUndoOutcome(ctx, root);
        if (!CommittedFeatureLedger.UndoRemoved(root, strandedName))
            return;

        // The gate slots are cleared only once the undo is confirmed to have removed something;
        // the receipt pointed at a feature that no longer exists.
        ctx.InvalidateAcceptanceEvidence();
        ctx.Gate.PostMutationVerificationRequired = false;
        ctx.Gate.PostMutationReceiptSelfVerified = false;
        ctx.Gate.ArmedMutationId = null;
        ctx.Gate.CurrentMutationReceipt = null;
    }

    // Accounting for a mutating call the runner has already verified: step count, hole credit, the runner-block
    // clears (a mutating call proves the agent is not immobile), the last-successful-mutation pointer, and
    // the pending-mutation slot reset.
    internal static void CommitVerifiedSuccess(
        LoopExecutionContext ctx,
        string toolName,
        JsonElement root,
        IReadOnlyDictionary<string, object?> input,
        string? mutationId)
    {
        // Captured before the mutating branch below overwrites it, so hole crediting sees the tool
        // that mutated before this call, not this call itself.
        string? priorMutationTool = ctx.Ledger.LastMutatingSuccessToolName;

        // The tool's count advances by the instances the call created.
        CreditLandedItems(
            ctx,
            toolName,
            landedItems: InstancesCreated(root));

        // A call that succeeded ended whatever identical-call streak it had.
        IdenticalCallLedger.ForgetTool(ctx.Gate, toolName);

        // Hole credit is measured as a before/after difference, so whatever CreditHolesCreated
        // adds (zero included) becomes this call's landed count.
        int holeCreditBefore = ctx.Ledger.HolesCreatedThisLoop;
        HoleCreditAccounting.CreditHolesCreated(ctx.Ledger, toolName, root, priorMutationTool, input);
        int holeHealing = ctx.Ledger.HolesCreatedThisLoop - holeCreditBefore;
        if (Vellafen.FeatureEngine.Operations.HoleWizard.HoleActionTurnClassifier.IsAtomicHoleCreateTool(toolName))
        {
            ctx.Ledger.LastHoleCreateRequestedCount =
                Vellafen.FeatureEngine.Operations.HoleWizard.HolePlacementCardinality.RequestedCountFromToolInput(
                    toolName,
                    input);

            // The landed count is this call's credited delta, not a ledger total; 4 requested and
            // 3 credited leaves 4 and 3 for comparison.
            ctx.Ledger.LastHoleCreateLandedCount = holeHealing;
        }

        // Only model-mutating tools clear the failure and runner-block state; a read-only success
        // leaves a prior block streak in place.
        if (AgentToolRegistry.IsModelMutating(toolName))
        {
            ctx.Gate.LastNativeMutationFailed = false;
            ctx.Gate.RunnerBlockedToolCount = 0;
            ctx.Gate.RunnerBlockedStreakByToolReason.Clear();

            // A recovery that genuinely landed is the agent doing its job, so the hard stop
            // steps aside.
            RunnerBlockAccounting.ClearHardStopUnlessRollbackFailed(ctx.Gate);
            ctx.Ledger.LastMutatingSuccessToolName = toolName;
        }

        // Record the circle-only signal for both the flat and the 3D sketch creators.
        if (string.Equals(toolName, "create_sketch", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(toolName, "create_3d_sketch", StringComparison.OrdinalIgnoreCase))
        {
            // The count is forced to zero when the sketch is not circle-only, so the two fields
            // never disagree.
            ctx.Ledger.LastSketchWasCircleOnly = SketchProfileFacts.SketchInputLooksCircleOnly(input);
            ctx.Ledger.LastCircleOnlySketchCircleCount = ctx.Ledger.LastSketchWasCircleOnly
                ? SketchProfileFacts.CountCircleEntities(input) : 0;

            // Remember which sketch just landed so a following wizard call that omits `sketchName`
            // resolves to THIS one. The input may not name it at all: create_sketch auto-generates
            // the name, and the result JSON is the only place that name surfaces.
            ctx.Ledger.LastSuccessfulSketchName =
                ToolPayloadReader.ReadString(input, "sketchName")
                ?? ToolPayloadReader.ReadSketchNameFromResult(root);
        }

        // A successful rename is recorded in the committed-feature ledger.
        if (string.Equals(toolName, "rename", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(toolName, "rename_batch", StringComparison.OrdinalIgnoreCase))
        {
            CommittedFeatureLedger.RecordRenameOutcome(ctx, root);
        }

        // Undo removal invalidates verification and completion tokens before the next turn.
        if (CommittedFeatureLedger.IsUndoTool(toolName))
        {
            RetireGateAfterUndo(ctx, root);
        }
        else
        {
            CommittedFeatureLedger.RecordCommittedFeature(
                ctx,
                toolName,
                root,
                holeHealing,
                mutationId);
        }

        // The pending slots are cleared last, after every ledger write above has read what it
        // needs from this call.
        ctx.Gate.PendingMutationToolName = null;
        ctx.Gate.PendingMutationResultJson = null;
        ctx.Gate.PendingMutationInput = null;
    }

    // Credits 1..n landed items to one call, one success each.
    internal static void CreditLandedItems(LoopExecutionContext ctx, string toolName, int landedItems)
    {
        // Zero or negative landedItems credits nothing; a five-placement result credits five
        // successes.
        for (int i = 0; i < landedItems; i++)
            IncrementSuccess(ctx, toolName);
    }

    private static int InstancesCreated(JsonElement root)
    {
        // A result without a "placements" array counts as one instance, so an empty array counts
        // as zero and credits nothing.
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("placements", out JsonElement placements)
            && placements.ValueKind == JsonValueKind.Array
            ? placements.GetArrayLength()
            : 1;
    }

    private static void IncrementSuccess(LoopExecutionContext ctx, string toolName)
    {
        // A missing key leaves prior at 0, so the first success stores 1.
        ctx.Ledger.NativeToolSuccessCounts.TryGetValue(toolName, out int prior);
        ctx.Ledger.NativeToolSuccessCounts[toolName] = prior + 1;
        ctx.Ledger.SucceededNativeToolsThisLoop.Add(toolName);
    }

    // Undo rollback and feature removal share one retired-credit rule.
    internal static void DecrementSuccess(LoopExecutionContext ctx, string toolName)
    {
        // Only a real prior count is decremented; a tool whose count reaches zero leaves the
        // succeeded set.
        if (!ctx.Ledger.NativeToolSuccessCounts.TryGetValue(toolName, out int prior) || prior <= 0)
            return;

        ctx.Ledger.NativeToolSuccessCounts[toolName] = prior - 1;
        // The set tracks tools with a positive count, so it shrinks exactly when the count reaches
        // zero; the entry itself stays in the dictionary at 0.
        if (prior - 1 == 0)
            ctx.Ledger.SucceededNativeToolsThisLoop.Remove(toolName);
    }

    // Renders the loop's succeeded steps as "N x verb" for the user-facing hard-stop message.
    // Ordered by count then name so the message reads consistently across runs.
    internal static string DescribeSucceededNativeSteps(LoopExecutionContext ctx)
    {
        // Zero counts left behind by DecrementSuccess are filtered out so retired tools do not
        // appear as "0 x ...".
        IEnumerable<string> parts = ctx.Ledger.NativeToolSuccessCounts
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Value == 1 ? HumanizeToolName(kv.Key) : $"{kv.Value} x {HumanizeToolName(kv.Key)}");

        return string.Join(", ", parts);
    }

    // create_extruded_boss → "extruded boss"; create_sketch → "sketch".
    internal static string HumanizeToolName(string toolName)
    {
        string core = toolName.Trim();
        foreach (string prefix in ActionPrefixes)
        {
            // Matching is ordinal and case-sensitive, so "Create_sketch" keeps its prefix and
            // renders as "Create sketch".
            if (core.StartsWith(prefix, StringComparison.Ordinal))
            {
                core = core.Substring(prefix.Length);
                break;
            }
        }

        return core.Replace('_', ' ');
    }
}
