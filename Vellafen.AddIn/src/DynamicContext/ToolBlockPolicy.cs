using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The decisions made about a tool call <c>before</c> it runs — the only phase that can still say no.
/// Each method returns the refusal message, or null to let the call through.
/// </summary>
internal static class ToolBlockPolicy
{
    /// <summary>
    /// Refuses a call that already failed identically, a tool that keeps failing, a mutation when a
    /// plan commit was expected, an undo that would take out committed work, a geometry mutation
    /// while verification is outstanding, and a revert or delete that would strand a pending sketch.
    /// Nothing is refused in read-only mode.
    /// </summary>
    internal static string? Evaluate(
        LoopExecutionContext ctx,
        string toolName,
        IReadOnlyDictionary<string, object>? input,
        bool readOnlyMode)
    {
        // Read-only mode skips every check here, since a call that cannot mutate has nothing to
        // guard.
        if (readOnlyMode)
            return null;

        // Facts are derived once per call so every check below judges the same snapshot.
        var facts = RunFacts.Derive(ctx);
        var verificationGateActive = AgentRunOrchestrator.RequiresMultiStepExecution(ctx, facts);

        // Verification probes skip the failure checks so a run can always re-check its work.
        if (!BuildControlLoop.IsVerificationProbe(toolName))
        {
            // An identical call that already failed is refused before the distinct-failure count,
            // which it would also trip.
            if (IdenticalCallLedger.AlreadyExhausted(ctx.Gate, toolName, input) is { } failedCall)
                return BlockMessageFormatter.IdenticalCallAlreadyFailed(toolName, failedCall);

            var distinctFailures = facts.Recovery.DistinctFailuresOf(toolName, input);
            if (distinctFailures > 0)
                return BlockMessageFormatter.ToolExhausted(toolName, distinctFailures, ctx.Gate.LastNativeFailureMessage);
        }

        // A mutation is refused only when a plan commit was expected this step and no plan kind
        // was recorded.
        if (ctx.Step.PlanCommitExpectedThisStep &&
            facts.Plan.Kind == default &&
            AgentToolRegistry.IsModelMutating(toolName))
            return BlockMessageFormatter.PlanCommitFailed();

        // The undo guard runs before the verification gate, so a protected undo gets its own
        // reason.
        if (GuardsTheUndo(facts, toolName, verificationGateActive) &&
            UndoRefusal(ctx, facts, toolName, input) is { } undoRefusal)
            return undoRefusal;

        if (facts.Verification.Required &&
            MutationReceiptLedger.IsCorroboratedGeometryMutation(toolName) &&
            !BuildControlLoop.IsVerificationProbe(toolName))
        {
            // With something still outstanding, the block names it so the model knows what will
            // lift it.
            if (PostMutationGate.OutstandingRequirement(ctx) is { } outstanding)
                return BlockMessageFormatter.PostMutationVerifyRequired(outstanding);

            Logger.Warn("[Gate] the post-mutation gate was armed against " + toolName + " with nothing outstanding — the model already did everything the block asks for. Letting the call through; refusing it again would be a refusal no model action can lift.");
            // Clearing the gate here stops it firing again with nothing the model could do to lift
            // it.
            ctx.Gate.PostMutationVerificationRequired = false;
            ctx.Gate.PostMutationVerificationSatisfied = true;
        }

        // Reverting is refused while a sketch made this run awaits its feature, unless the revert
        // is a kept repair undo.
        if (string.Equals(toolName, "revert_last_step", StringComparison.OrdinalIgnoreCase) &&
            verificationGateActive &&
            !FeaturesKeptForRepair.IsUndoOf(ctx, toolName, input) &&
            facts.NewestFeature is { IsUnconsumedSketchCreatedThisRun: true } revertedSketch)
            return BlockMessageFormatter.RevertLockedByPendingSketch(
                SketchProfileFacts.ConsumeSketchHint(ctx.Ledger, revertedSketch.Name), revertedSketch.Name);

        // A delete is let through when it names the newest feature itself, so only deletes of
        // older features strand the pending sketch.
        if (DeletesByName(toolName) &&
            verificationGateActive &&
            facts.NewestFeature is { IsUnconsumedSketchCreatedThisRun: true } pendingSketch &&
            !DeletesTheNewestFeature(facts, input) &&
            !FeaturesKeptForRepair.IsUndoOf(ctx, toolName, input))
            return BlockMessageFormatter.DeleteLockedByPendingSketch(
                SketchProfileFacts.ConsumeSketchHint(ctx.Ledger, pendingSketch.Name), pendingSketch.Name);

        return null;
    }

    /// <summary>
    /// The feature a guarded delete names, whose dependents have to be read before the call is
    /// judged; null when the call is not a guarded delete by name.
    /// </summary>
    internal static string? UndoTargetToRead(
        LoopExecutionContext ctx,
        string toolName,
        IReadOnlyDictionary<string, object>? input,
        bool readOnlyMode)
    {
        // Only a guarded delete by name needs its dependents read before the call is judged.
        if (readOnlyMode || !DeletesByName(toolName))
            return null;

        var facts = RunFacts.Derive(ctx);
        if (!GuardsTheUndo(facts, toolName, AgentRunOrchestrator.RequiresMultiStepExecution(ctx, facts)))
            return null;

        var target = ToolPayloadReader.ReadDeleteTargetName(input);
        // A missing target name yields null, so no dependents read is requested.
        return string.IsNullOrEmpty(target) ? null : target;
    }

    /// <summary>
    /// The undo is guarded only in a multi-step plan that has already committed a build mutation.
    /// </summary>
    private static bool GuardsTheUndo(RunFacts facts, string toolName, bool verificationGateActive) =>
        CommittedFeatureLedger.IsUndoTool(toolName) &&
        verificationGateActive &&
        facts.Plan.StepCount > 1 &&
        facts.Evidence.HasCommittedBuildMutation;

    private static bool DeletesByName(string toolName) =>
        string.Equals(toolName, "delete_feature", StringComparison.OrdinalIgnoreCase);

    private static string? UndoRefusal(
        LoopExecutionContext ctx,
        RunFacts facts,
        string toolName,
        IReadOnlyDictionary<string, object>? input)
    {
        // Undo tools other than delete are refused only when the run has no feature of its own to
        // undo.
        if (!DeletesByName(toolName))
            return facts.NewestFeature is null ? BlockMessageFormatter.NothingOfItsOwnToUndo(toolName) : null;

        var target = ToolPayloadReader.ReadDeleteTargetName(input);
        // A delete with no target name is not refused here.
        if (string.IsNullOrEmpty(target))
            return null;

        var dependents = ctx.Gate.UndoTargetDependents;
        // Dependents read for another feature, or never read, block the call rather than let it
        // through unchecked.
        if (dependents is null || !dependents.IsOf(target))
            return BlockMessageFormatter.UndoDependentsUnread(target, "the host did not read them before this call");

        // A read that recorded why it failed is treated as unread, with that reason passed on.
        if (dependents.WhyUnread is { } whyUnread)
            return BlockMessageFormatter.UndoDependentsUnread(target, whyUnread);

        return dependents.Dependents.Count > 0
            ? BlockMessageFormatter.UndoBlocked(target, dependents.Dependents)
            : null;
    }

    private static bool DeletesTheNewestFeature(RunFacts facts, IReadOnlyDictionary<string, object>? input)
    {
        // When the ledger's newest feature may not be the tree's last, the delete is not treated
        // as taking out the newest one.
        if (facts.NewestFeature is not { LedgerTailMayNotBeTreeTail: false } newest)
            return false;

        var target = ToolPayloadReader.ReadDeleteTargetName(input);
        return !string.IsNullOrEmpty(target) && FeatureNameNormalizer.SameFeature(target, newest.Name);
    }
}
