using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using Vellafen.Shared;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline;
using Vellafen.Drawings;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Drives a Bedrock Converse tool-use loop for the SolidWorks agent: routes tool
/// names via <see cref="ToolPackRouter"/>, applies the host guards after each native tool round,
/// and warms the provider's prompt cache with the stable prefix a turn leads with.
/// </summary>
public sealed partial class BedrockToolAgentRunner
{
    /// <summary>
    /// Applies every host-authoritative consequence of one native tool round — declared-plan capture plus
    /// surfacing, scope escalation, the upfront-plan nudge, inspection pushes, tool-result handling,
    /// and the COM hard aborts — in that order, then hands over to the planning-phase guards.
    /// </summary>
    private LoopStepVerdict ApplyPostDispatchGuards(
        AgentLoopState state, ModelMessage syntheticOutput, ToolUseStepResult stepResult)
    {
        var ctx = state.Ctx;
        var messages = state.Messages;
        var session = state.Session;
        var step = state.Step;
        var phase = state.Phase;
        var toolResults = stepResult.ToolResults;
        var toolUseBlocks = stepResult.ToolUseBlocks;
        // Mirror the structured plan the moment the model emits it, so the guards below see it on the
        // very next pass.
        var plan = ctx.StructuredPlan;
        if (plan is { StructuredAuthoring: true })
        {
            // Revision-gated so the stream carries each distinct plan once.
            if (plan.Revision > state.LastSurfacedPlanRevision)
            {
                state.LastSurfacedPlanRevision = plan.Revision;
                state.PlanSurfaced = true;
            }

            // Whether the user sees the plan depends on the turn scope and the number of plan
            // steps, as decided by ShouldSurfacePlanToUser.
            state.SurfacePlan(plan, AgentTurnScopePolicy.ShouldSurfacePlanToUser(state.Scope, plan.Steps.Count));
        }

        // Planning-only work can reveal a compound build only AFTER discovery. Escalate once at that boundary.
        TryEscalateTurnScope(state, toolResults);

        // Upfront-plan nudge (build scope): a multi-step creation turn started executing native
        // tools without committing a plan — fire ONE targeted reminder, in the same round.
        if (state.Scope == AgentTurnScope.Build && !state.ReadOnlyMode
            && phase == AgentPhase.Planning && !state.PlanSurfaced && !state.PlanGateNudged
            && ctx.Ledger.NativeFeatureEngineInvokedThisLoop
            // A declared plan means the model already committed to its approach.
            && ctx.StructuredPlan is not { StructuredAuthoring: true }
            // Once real work has completed, a follow-up native creation is a continuation of a run that is
            // already past its first-plan decision.
            && !AgentRunOrchestrator.RunHasCompletedRealWork(ctx))
        {
            // This flag limits the reminder to once per loop, even when later rounds still have no
            // plan.
            state.PlanGateNudged = true;
            Vellafen.AddIn.Utils.Logger.Info(
                $"[Agent] Step {step} ({phase}): multi-step build with no [PLAN] yet — injecting one upfront-plan reminder.");

            RecordRawInjection(state, "upfront-plan-reminder", NudgeIntent.Correct, null);
            toolResults.Add(new ModelPart
            {
                Text =
                    "Before building further, commit your plan with update_plan — ONE deliverable per step, in build order "
                    + "(e.g. 1. base boss, 2. shell, 3. holes, or one step per part of a multi-part build), all "
                    + "status=pending. Send it in the SAME round as your next tool call. Then work the plan step by "
                    + "step with native tools, marking each step completed in the round that finishes it."
            });
        }

        // After several inspection-only steps, push the model to act — or, for a finished single action,
        // to report and finish.
        if (!state.ReadOnlyMode
            && (AgentRunOrchestrator.RequiresMultiStepExecution(ctx) || ctx.Scope == AgentTurnScope.Action)
            && phase == AgentPhase.Planning
            && !state.NudgeController.UpdateBuildProgress(
                BuildControlLoop.TotalNativeSuccessCount(ctx),
                BuildStepClassifier.Classify(
                    toolUseBlocks.Select(tb => tb.Name), stepResult.VerificationWasRequiredBeforeThisStep))
            && !ctx.Gate.PostMutationVerificationRequired
            && !ctx.Ledger.NativeFeatureEngineFailedThisLoop
            && state.NudgeController.ConsumeInspectionPush(MaxBuildInspectionStreak))
        {
            // Report-and-finish applies only to an action-scoped turn that does not need
            // multi-step execution. Every other case gets the push to act.
            var reportAndFinish = ctx.Scope == AgentTurnScope.Action
                && !AgentRunOrchestrator.RequiresMultiStepExecution(ctx);
            Vellafen.AddIn.Utils.Logger.Warn(
                $"[Agent] Step {step} ({phase}): 4 inspection-only steps; " +
                $"injecting {(reportAndFinish ? "report-and-finish" : "push-to-action")} nudge.");
            RecordRawInjection(
                state,
                reportAndFinish ? "inspection-wrap-up" : "inspection-push-to-action",
                reportAndFinish ? NudgeIntent.PushToReport : NudgeIntent.PushToAct,
                null);
            if (reportAndFinish)
            {
                toolResults.Add(new ModelPart
                {
                    Text =
                        "The change you were asked for is made and the host has verified it. There is nothing further "
                        + "to build and nothing left to check — further probes cannot change the model or tell you "
                        + "anything new. Report what you did in ONE plain sentence and finish with [ANSWER]. Do NOT "
                        + "start additional work the user did not ask for."
                });
            }
            else
            {
                toolResults.Add(new ModelPart
                {
                    Text =
                        "STOP INSPECTING — you have probed/re-read the drawing several times without creating a feature. "
                        + "Re-reading will not change the geometry. Act NOW: take the next piece of work and call its "
                        + "native tool with concrete numbers (create_sketch → create_boss_extrude / create_cut_extrude, "
                        + "create_hole_wizard, create_fillet / create_chamfer, create_shell with openFaceSelector). If "
                        + "the feature you created most recently is wrong, revert_last_step peels it and you can re-create "
                        + "it; anything older must be fixed forward. Do NOT emit a macro. "
                        + "If you genuinely cannot proceed, "
                        + "output [ANSWER] naming the blocked step and why."
                });
            }
        }

        // Nudges added above to toolResults travel in the same tool-result message as the round's
        // outputs. That is why they must be appended before this call.
        AppendToolResults(messages, toolResults, stepResult.ProbesAwaitedBeforeThisStep);

        // Only the just-completed round may keep binary attachments inline.
        StripTopLevelBinaryAttachmentBlocks(messages, Math.Max(0, state.TurnStartMessageCount - 1));

        // The connection-lost check runs after the tool results are appended, so the failed
        // round's results stay in the transcript of the aborted run.
        if (!string.IsNullOrWhiteSpace(ctx.Gate.ComConnectionLostSummary))
        {
            // The SolidWorks connection is gone mid-run: every remaining native call would fail, so abort
            // honestly instead of handing the wreckage to a repair nudge.
            Vellafen.AddIn.Utils.Logger.Error(
                $"[Agent] Step {step} ({phase}): SolidWorks connection lost — aborting run honestly.");
            // The captured macro is discarded before failing, so no macro is handed over from a
            // run without a live SolidWorks connection.
            ctx.DiscardCapturedMacro(MacroDiscardReason.ComConnectionLost);
            return LoopStepVerdict.Return(state.Fail(new FailureOutcome(ctx.Gate.ComConnectionLostSummary)
            {
                SavedAttachments = session.LastSavedAttachments
            }));
        }

        // This check runs after the connection-lost check. A lost connection therefore takes
        // precedence when both summaries are set.
        if (!string.IsNullOrWhiteSpace(ctx.Gate.RunnerBlockHardStopSummary))
        {
            // Ceiling of the runner-block backstop: the model kept issuing blocked tool calls, so end the run
            // with the coded summary rather than letting it vanish.
            Vellafen.AddIn.Utils.Logger.Warn(
                $"[Agent] Step {step} ({phase}): runner-block hard stop after {ctx.Gate.RunnerBlockedToolCount} blocked tool call(s).");
            ctx.DiscardCapturedMacro(MacroDiscardReason.RunnerBlockHardStop);
            return LoopStepVerdict.Return(state.Fail(new FailureOutcome(ctx.Gate.RunnerBlockHardStopSummary)
            {
                SavedAttachments = session.LastSavedAttachments
            }));
        }

        return ApplyPlanningPhaseGuards(state, syntheticOutput);
    }

    /// <summary>
    /// Escalates an action-scoped planning turn to a multi-step build once discovery shows it is one, and
    /// injects the build contract in place of the single-action rules.
    /// </summary>
    private static void TryEscalateTurnScope(AgentLoopState state, List<ModelPart> toolResults)
    {
        // Escalation only happens from a writable planning phase and only when the policy allows
        // it. Read-only turns never escalate.
        if (state.ReadOnlyMode || state.Phase != AgentPhase.Planning
            || !AgentTurnScopePolicy.ShouldEscalate(state.Ctx))
        {
            return;
        }

        // Setting the scope to Build first means the guards that run later in this pass already
        // see build scope.
        state.Ctx.Scope = AgentTurnScope.Build;
        Vellafen.AddIn.Utils.Logger.Info(
            $"[Agent] Step {state.Step}: scope escalated Action → Build " +
            $"(planSteps={state.Ctx.PlanSteps.Count}, committed={state.Ctx.Ledger.CommittedFeaturesThisRun.Count}) " +
            "— injecting the multi-step build contract.");
        RecordRawInjection(state, "scope-escalated-to-build", NudgeIntent.Correct, null);

        // Three cases: a structured plan is kept and only status deltas are requested, a
        // prose-only plan is re-sent as structured, or a new plan is requested when none exists.
        var planCommitted = state.Ctx.StructuredPlan is { StructuredAuthoring: true };
        var proseOnlyPlan = !planCommitted && state.Ctx.PlanSteps.Count > 0;
        var planInstruction = planCommitted
            ? "Your committed plan stands — do NOT re-send it. Report progress with the status-only delta "
              + "(update_plan(progress=[{id:N,status:\"completed\"}])) in the SAME round as the work that finished the step."
            : proseOnlyPlan
                ? "You wrote your plan as prose, which nothing here can track — no step of it can be marked complete "
                  + "and no step of it can be reported as outstanding. Send the SAME plan through update_plan now, "
                  + "then keep it current in the SAME round as the work that finishes each step."
                : "Plan the work with update_plan and keep it current in the SAME round as the work that finishes each step.";

        toolResults.Add(new ModelPart
        {
            Text =
                "SCOPE CHANGE — this turn is a multi-step build after all.\n"
                + "WITHDRAW the single-action instructions you were given at the start of this turn: "
                + ActionContract.SingleActionRules + " NO LONGER APPLY. " + planInstruction
                + " Everything you were told about native tool routing, face targeting, plane direction and VBA still stands.\n\n"
                + (planCommitted ? MultiStepBuildContractAfterPlan : MultiStepBuildContract)
        });
    }

    /// <summary>
    /// Planning-phase guards after a native tool round: the repeated-failure nudge, the native-success
    /// ladder, precondition recovery, and the captured concept-proposal and macro hand-offs.
    /// </summary>
    private LoopStepVerdict ApplyPlanningPhaseGuards(AgentLoopState state, ModelMessage syntheticOutput)
    {
        // Every guard below applies only in the planning phase. Other phases pass through
        // unchanged.
        if (state.Phase != AgentPhase.Planning)
        {
            return LoopStepVerdict.Pass;
        }

        var ctx = state.Ctx;
        var messages = state.Messages;
        var session = state.Session;
        var step = state.Step;
        var phase = state.Phase;
        if (ctx.Ledger.NativeFeatureEngineSucceededThisLoop)
        {
            // Whether the success was an undo tool is recorded before any guard reads the
            // undo-churn streak.
            state.UndoChurn.RecordNativeToolSuccess(CommittedFeatureLedger.IsUndoTool(
                ctx.Ledger.LastNativeFeatureEngineToolName));
        }

        // Repeated failures of the same native tool: stop re-rolling and either change a parameter or hand
        // the step back. Nudge at the third same-signature failure; when the errors differ but share a goal,
        // nudge once the goal signature reaches four.
        if (RepeatedFailureGuard.IsEnabled())
        {
            var failureSignature = ctx.Gate.LastNativeFailureSignature;
            if (failureSignature != null)
            {
                var failingTool = ctx.Gate.LastNativeFailureToolName ?? "the native tool";
                ctx.Gate.RepeatedNativeFailureCounts.TryGetValue(failureSignature, out var repeated);

                var goalSignature = ctx.Gate.LastNativeFailureGoalSignature;
                var goalRepeated = 0;
                if (goalSignature != null)
                {
                    ctx.Gate.RepeatedNativeFailureCounts.TryGetValue(goalSignature, out goalRepeated);
                }

                // The goal signature takes over only while the exact error has repeated fewer than
                // three times and the shared goal has failed at least four. For example,
                // same-signature count 2 and goal count 4 give a goal nudge at threshold 4, while
                // same-signature count 3 always takes the exact-signature path at threshold 3.
                var useGoalSignature = repeated < 3
                    && goalSignature is not null
                    && goalRepeated >= 4;
                var activeSignatureInGate = useGoalSignature
                    ? goalSignature!
                    : failureSignature;
                var activeRepeated = useGoalSignature ? goalRepeated : repeated;
                var activeNudgeThreshold = useGoalSignature ? 4 : 3;

                // HashSet.Add returns false for a signature already nudged, so each signature,
                // exact or goal, draws this nudge at most once per gate. The step check keeps the
                // nudge off the final allowed step, where no round remains to act on it.
                if (activeRepeated >= activeNudgeThreshold && step < state.MaxSteps
                    && ctx.Gate.RepeatedFailureNudgedSignatures.Add(activeSignatureInGate))
                {
                    var nudgeMessage = RepeatedFailureGuard.BuildNudgeMessage(
                        failingTool, activeRepeated, ctx.Gate.LastNativeFailureMessage,
                        goalLevel: useGoalSignature);

                    Vellafen.AddIn.Utils.Logger.Warn(
                        $"[Agent] Step {step} ({phase}): repeated-failure guard — {failingTool} failed {activeRepeated}x " +
                        (useGoalSignature ? "with DIFFERING errors" : "with the same error") +
                        "; injecting stop-retrying nudge.");
                    RecordRawInjection(state,
                        "repeated-failure-warning",
                        NudgeIntent.Correct,
                        $"repeated-failure-warning{(useGoalSignature ? "-goal" : "")}: {failingTool} x{activeRepeated}");

                    messages.Add(UserTextMessage(nudgeMessage));
                    // Clearing the precondition block here keeps the precondition recovery below
                    // from firing in the same pass as this nudge. Discarding the captured macro
                    // means a stale macro cannot be handed over after the model is told to change
                    // course.
                    ctx.Gate.PlanningBlockedOnUserPrecondition = false;
                    ctx.DiscardCapturedMacro(MacroDiscardReason.PreconditionRetry);
                    return LoopStepVerdict.Continue;
                }
            }
        }

        if (ctx.Ledger.NativeFeatureEngineSucceededThisLoop)
        {
            var ladderVerdict = ApplyNativeToolSuccessLadder(state);
            // A Pass verdict from the ladder falls through to the precondition and captured-output
            // checks below.
            if (ladderVerdict.IsReturn || ladderVerdict.IsContinue)
            {
                return ladderVerdict;
            }
        }

        // A multi-step run blocked on a user precondition first gets one nudge to retry autonomously.
        if (AgentRunOrchestrator.RequiresMultiStepExecution(ctx) && ctx.Gate.PlanningBlockedOnUserPrecondition
            && step < state.MaxSteps)
        {
            NudgeEvalContext retryContext = NudgeEvalContext.ForHostGuard(
                ctx, step, phase, state.ReadOnlyMode, state.MaxSteps, true);
            NudgeResult retry = state.NudgeController.TryFireSpecific("BuildPreconditionRetry", retryContext);
            if (retry != null)
            {
                ctx.Gate.PlanningBlockedOnUserPrecondition = false;
                ctx.DiscardCapturedMacro(MacroDiscardReason.PreconditionRetry);
                Vellafen.AddIn.Utils.Logger.Warn(
                    $"[Agent] Step {step} ({phase}): [{retry.Name}] #{retry.FireCount}: multi-step run — precondition block; nudging autonomous retry.");
                messages.Add(UserTextMessage(retry.Message));
                return LoopStepVerdict.Continue;
            }
        }

        if (ctx.Gate.PlanningBlockedOnUserPrecondition)
        {
            // The macro is discarded before recovery is tried, so every branch below leaves no
            // captured macro.
            ctx.DiscardCapturedMacro(MacroDiscardReason.PlanningBlockedOnUserPrecondition);
            if (!state.ReadOnlyMode && step < state.MaxSteps)
            {
                NudgeEvalContext recoveryContext = NudgeEvalContext.ForHostGuard(
                    ctx, step, phase, state.ReadOnlyMode, state.MaxSteps,
                    AgentRunOrchestrator.RequiresMultiStepExecution(ctx));
                var attempt = state.NudgeController.Attempt("PreconditionRecovery", recoveryContext);
                NudgeResult recovery = attempt.Result;
                if (recovery is not null)
                {
                    ctx.Gate.PlanningBlockedOnUserPrecondition = false;
                    Vellafen.AddIn.Utils.Logger.Warn(
                        $"[Agent] Step {step} ({phase}): [{recovery.Name}] #{recovery.FireCount}: precondition blocked — recovery nudge.");
                    messages.Add(UserTextMessage(recovery.Message));
                    return LoopStepVerdict.Continue;
                }

                // A deferred attempt still has budget, so the block is cleared and the loop
                // continues. Falling through would end the run with a failure the model was never
                // nudged about.
                if (attempt.WasDeferred)
                {
                    ctx.Gate.PlanningBlockedOnUserPrecondition = false;
                    Vellafen.AddIn.Utils.Logger.Warn(
                        $"[Agent] Step {step} ({phase}): recovery nudge deferred to a later step by the " +
                        "one-injection-per-step arbiter with budget left — continuing instead of ending the run.");
                    return LoopStepVerdict.Continue;
                }
            }

            // Writable runs that exhaust recovery end with a coded incomplete-build refusal that
            // carries the findings so far.
            if (!state.ReadOnlyMode)
            {
                Vellafen.AddIn.Utils.Logger.Warn(
                    $"[Agent] Step {step} ({phase}): precondition recovery exhausted — FailureOutcome fallback.");
                return LoopStepVerdict.Return(state.Fail(
                    new FailureOutcome(AgentPromptLibrary.ExhaustedRunSummary.Text)
                    {
                        Refusal = new CodedRefusal(
                            "agent.buildIncomplete", AgentPromptLibrary.ExhaustedRunSummary.Text, null),
                        Findings = IncompleteBuildSummary.Findings(ctx),
                        SavedAttachments = session.LastSavedAttachments
                    }));
            }

            // Ask mode: answer with guidance on the unmet precondition.
            var blockedAnswer = BuildBlockedPreconditionAnswer(ModelMessageText.Joined(syntheticOutput));
            // In Ask mode the guidance becomes the assistant's answer and is saved before the
            // outcome is returned.
            messages.Add(AssistantTextMessage(blockedAnswer));
            if (state.PersistHistory) SaveTheAnswer(state);
            Vellafen.AddIn.Utils.Logger.Info(
                $"[Agent] Step {step} ({phase}): precondition not met — Ask mode guidance.");
            return LoopStepVerdict.Return(new PreconditionOutcome(blockedAnswer, ctx.Ledger.WebSearchSources)
            {
                SavedAttachments = session.LastSavedAttachments
            });
        }

        // A captured concept proposal ends planning before any captured macro is handled. If both
        // are present, the proposal wins.
        if (ctx.Step.CapturedConceptProposal != null && phase == AgentPhase.Planning)
        {
            var proposal = ctx.Step.CapturedConceptProposal;
            // History is saved without an extra assistant message, because the outcome itself
            // carries the proposal.
            if (state.PersistHistory) SaveHistory(state, (ModelMessage?)null);
            Vellafen.AddIn.Utils.Logger.Info(
                $"[Agent] Step {step} ({phase}): propose_design_concepts captured — ending planning loop for the Bridge concept phase (count={proposal.ConceptCount}).");
            return LoopStepVerdict.Return(
                ConceptProposalOutcome.OnTheTask(session, state.UserText, proposal.ConceptCount, ctx.Ledger.WebSearchSources) with
                {
                    Focus = proposal.Focus,
                    ProposalCall = proposal.ProposalCall,
                    SavedAttachments = session.LastSavedAttachments
                });
        }

        // The captured macro is converted through a fresh parse result, so BuildOutcome sees it as
        // if the model had emitted it.
        if (ctx.Step.CapturedMacroEmit != null)
        {
            var parsed = new AgentResponseParseResult();
            ApplyCapturedMacroEmit(ctx, parsed);
            if (state.PersistHistory) SaveHistory(state, (ModelMessage?)null);
            Vellafen.AddIn.Utils.Logger.Info(
                $"[Agent] Step {step} ({phase}): emit_solidworks_macro captured and this host cannot run it — handing it to the caller.");
            return LoopStepVerdict.Return(BuildOutcome(parsed, ctx, session));
        }

        return LoopStepVerdict.Pass;
    }

    /// <summary>
    /// Guards that run after a successful native tool call: create/revert churn, undo churn, the
    /// multi-step continuation nudge, and the host-emitted completion for a single-step request.
    /// </summary>
    private LoopStepVerdict ApplyNativeToolSuccessLadder(AgentLoopState state)
    {
        var ctx = state.Ctx;
        var messages = state.Messages;
        var session = state.Session;
        var step = state.Step;
        var phase = state.Phase;

        // Create/revert churn: the model keeps creating a feature and reverting it.
        if (CreateRevertChurnGuard.IsEnabled()
            && CommittedFeatureLedger.IsUndoTool(ctx.Ledger.LastNativeFeatureEngineToolName)
            && ctx.Gate.ConsecutiveCreateRevertCycles >= 2)
        {
            // The nudge check runs before the hard stop, so a cycle count that qualifies for both
            // is nudged first and stopped only on a later pass.
            if (CreateRevertChurnGuard.ShouldNudge(ctx.Gate.ConsecutiveCreateRevertCycles) && step < state.MaxSteps)
            {
                Vellafen.AddIn.Utils.Logger.Warn(
                    $"[Agent] Step {step} ({phase}): create/revert churn ({ctx.Gate.ConsecutiveCreateRevertCycles} cycles) — nudging honest reassessment.");
                RecordRawInjection(state, "create-revert-churn", NudgeIntent.PushToReport, null);
                messages.Add(UserTextMessage(CreateRevertChurnGuard.BuildNudge(ctx.Gate.ConsecutiveCreateRevertCycles)));
                // Clearing the success flag means this success is not treated as fresh progress
                // again once the nudge has been injected.
                ctx.Ledger.NativeFeatureEngineSucceededThisLoop = false;
                ctx.DiscardCapturedMacro(MacroDiscardReason.CreateRevertChurn);
                return LoopStepVerdict.Continue;
            }

            if (CreateRevertChurnGuard.ShouldHardStop(ctx.Gate.ConsecutiveCreateRevertCycles))
            {
                Vellafen.AddIn.Utils.Logger.Warn(
                    $"[Agent] Step {step} ({phase}): create/revert churn hard stop at {ctx.Gate.ConsecutiveCreateRevertCycles} cycles.");
                ctx.DiscardCapturedMacro(MacroDiscardReason.CreateRevertChurn);
                return LoopStepVerdict.Return(state.Fail(
                    new FailureOutcome(CreateRevertChurnGuard.BuildExitSummary(ctx.Gate.ConsecutiveCreateRevertCycles))
                    {
                        SavedAttachments = session.LastSavedAttachments
                    }));
            }
        }

        // Undo churn: consecutive clean undos with no progress. Warn once, then end the run with an honest
        // summary if the streak continues.
        if (AgentRunOrchestrator.ShouldHardStopUndoChurn(ctx, ctx.Ledger.LastNativeFeatureEngineToolName))
        {
            ctx.DiscardCapturedMacro(MacroDiscardReason.UndoChurn);
            NudgeEvalContext wrap = NudgeEvalContext.ForHostGuard(
                ctx, step, phase, state.ReadOnlyMode, state.MaxSteps,
                AgentRunOrchestrator.RequiresMultiStepExecution(ctx));
            // The nudge is not fired on the final allowed step, and undoWarn stays null.
            NudgeResult undoWarn = step < state.MaxSteps
                ? state.NudgeController.TryFireSpecific("UndoChurn", wrap)
                : null;
            if (undoWarn != null)
            {
                // Marks the streak as warned, so a later undo in the same streak ends the run
                // through the branch below.
                state.UndoChurn.RecordWarningDelivered();
                Vellafen.AddIn.Utils.Logger.Warn(
                    $"[Agent] Step {step} ({phase}): [{undoWarn.Name}] #{undoWarn.FireCount}: undo churn " +
                    $"({state.UndoChurn.ConsecutiveUndoSuccesses} in a row) — asking model to command exit via [ANSWER].");
                messages.Add(UserTextMessage(undoWarn.Message));
                // Clearing the success flag means this undo success is not treated as progress
                // after the warning.
                ctx.Ledger.NativeFeatureEngineSucceededThisLoop = false;
                return LoopStepVerdict.Continue;
            }
            // Failing is reserved for a streak the model was already warned about. A streak that
            // is armed but not yet warned falls through to the continue below.
            if (state.UndoChurn.ModelWarnedInThisStreak)
            {
                Vellafen.AddIn.Utils.Logger.Warn(
                    $"[Agent] Step {step} ({phase}): undo churn continued after the warning " +
                    $"({state.UndoChurn.ConsecutiveUndoSuccesses} undo steps in a row) — ending the run.");
                return LoopStepVerdict.Return(state.Fail(
                    new FailureOutcome(AgentRunOrchestrator.BuildUndoChurnExitSummary())
                    {
                        SavedAttachments = session.LastSavedAttachments
                    }));
            }
            // Reached when the warning could not be fired this step, including on the last allowed
            // step where undoWarn is null. The run continues rather than ending unwarned.
            Vellafen.AddIn.Utils.Logger.Warn(
                $"[Agent] Step {step} ({phase}): undo churn armed at {state.UndoChurn.ConsecutiveUndoSuccesses} " +
                $"undo step(s) in a row but the warning was not delivered this step — continuing rather than " +
                $"ending a run the model was never warned about.");
            return LoopStepVerdict.Continue;
        }

        // Multi-step plan but only the first step done: nudge for more instead of ending the run.
        if (AgentRunOrchestrator.RequiresMultiStepExecution(ctx))
        {
            string continuationNudge = AgentRunOrchestrator.BuildContinuationNudge(ctx);
            RecordRawInjection(state, "multi-step-continuation", NudgeIntent.PushToAct, null);
            messages.Add(UserTextMessage(continuationNudge));
            Vellafen.AddIn.Utils.Logger.Info(
                $"[Agent] Step {step} ({phase}): plan has {ctx.PlanSteps.Count} step(s) — continuing after native tool success.");
            ctx.DiscardCapturedMacro(MacroDiscardReason.MultiStepContinuation);
            // Clearing the success flag means the next pass acts only on a new native success.
            ctx.Ledger.NativeFeatureEngineSucceededThisLoop = false;
            // The model has demonstrated it is executing: reset the progress counters.
            state.NudgeController.ResetProgressCounters(BuildControlLoop.TotalNativeSuccessCount(ctx));
            return LoopStepVerdict.Continue;
        }

        // Single-step completion: the host emits the [ANSWER] from the engine's completion narration.
        if (AgentRunOrchestrator.MayHostEmitAfterNativeToolSuccess(ctx))
        {
            ctx.DiscardCapturedMacro(MacroDiscardReason.SingleStepCompletion);
            // The body is the engine's completion narration plus the host's findings — never a
            // host-authored claim of what happened.
            var completion = NativeToolCompletion.Of(ctx.Ledger.LastNativeFeatureEngineResultJson);
            // Without a completion narration nothing is emitted, and the ladder returns Pass.
            if (completion is not null)
            {
                // The host's save findings are added after the engine's own findings, and the same
                // list becomes the outcome's findings.
                var transcribed = completion.Findings.Concat(HostSavesWhatTheTurnChanged(ctx)).ToList();
                var body = "[ANSWER]\n" + HostFinding.Transcribe(completion.Text, transcribed);
                messages.Add(AssistantTextMessage(body));
                // Every host-emitting completion must persist before the client receives the outcome.
                if (state.PersistHistory) SaveTheAnswer(state);
                Vellafen.AddIn.Utils.Logger.Info(
                    $"[Agent] Step {step} ({phase}): host-emitting completion after {ctx.Ledger.LastNativeFeatureEngineToolName ?? "native tool"} " +
                    $"(planSteps={ctx.PlanSteps.Count}, scope={ctx.Scope}) — ending planning.");
                return LoopStepVerdict.Return(new NativeToolOutcome(completion.Text, ctx.Ledger.WebSearchSources)
                {
                    Findings = transcribed,
                    ModelChangeAttempted = true,
                    ModelChangeSucceeded = BuildControlLoop.HasVerifiedReceipt(ctx),
                    PlanHasBlockedStep = ctx.StructuredPlan?.HasBlockedStep ?? false,
                    HasUnmetConceptCriteria = AgentRunOrchestrator.HasMeasuredAcceptanceFailure(ctx),
                    VerificationReceipt = BuildControlLoop.CurrentVerificationReceipt(ctx),
                    MutationReceipt = ctx.Gate.CurrentMutationReceipt,
                    // Every mutation was host-verified: no second verification round is needed.
                    SkipBridgeVerificationLoop = BuildControlLoop.AllMutationsHostVerified(ctx),
                    SavedAttachments = session.LastSavedAttachments
                });
            }
        }

        return LoopStepVerdict.Pass;
    }

    /// <summary>Tool names routed by <see cref="ToolPackRouter"/> for the current doc and turn policy.</summary>
    internal IReadOnlyList<string> ResolveRoutedToolNames(string? docType, TurnExecutionPolicy turnPolicy)
        => _router.GetTools(docType, turnPolicy);

    /// <summary>
    /// Tool names routed by <see cref="ToolPackRouter"/> for the current doc and turn policy. Returns
    /// <c>null</c> when routing fails.
    /// </summary>
    internal IReadOnlyList<string>? TryResolveAdvertisedToolNames(
        string? docType,
        TurnExecutionPolicy turnPolicy)
    {
        // A routing failure is logged and reported as null, so callers can go on without an
        // advertised tool list.
        try
        {
            return ResolveRoutedToolNames(docType, turnPolicy);
        }
        catch (Exception ex)
        {
            Vellafen.AddIn.Utils.Logger.Warn(
                $"[Agent] no tool list could be routed for docType={docType ?? "?"} " +
                $"mode={turnPolicy.SelectedModeToken}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Warms the provider's prompt cache with the EXACT stable prefix a real turn of this kind leads with.
    /// Convenience overload resolving the mode through <see cref="TurnExecutionPolicy.Resolve"/>.
    /// </summary>
    public Task<WarmedPrefix?> PrewarmAsync(
        string? docType,
        bool readOnlyMode,
        string? sessionMode,
        CancellationToken cancellationToken = default)
        => PrewarmAsync(docType, TurnExecutionPolicy.Resolve(sessionMode, readOnlyMode), cancellationToken);

    /// <summary>
    /// Warms the provider's prompt cache with the EXACT stable prefix a real turn of this kind leads with.
    /// Returns <c>null</c> when the warm was cancelled, failed, or did not store the prefix.
    /// </summary>
    public async Task<WarmedPrefix?> PrewarmAsync(
        string? docType,
        TurnExecutionPolicy turnPolicy,
        CancellationToken cancellationToken = default,
        ActivePlanState? resumes = null)
    {
        ArgumentNullException.ThrowIfNull(turnPolicy);
        try
        {
            // Tag this request for usage accounting before any await.
            using (UsageRequestContext.Enter(
                turnPolicy.BilledModeToken,
                UsageRequestContext.Current?.ChatId,
                hop: PrefixHop(turnPolicy, resumes)))
            {
                // Pin every config cache across this warm and the real turn that follows it.
                using var pin = RemotePromptCache.PinForRun();

                AgentPromptLibrary.PrimeAll();

                // Let the cached configuration the prompt is built from settle first, so the warm writes the
                // same prefix bytes the real turn will send.
                await RemotePromptCache.SettleAsync(PromptSettleTimeout, cancellationToken).ConfigureAwait(false);

                var (systemBlocks, toolSpecs) = BuildPrewarmPrefix(docType, turnPolicy);

                var request = new ToolRoundRequest
                {
                    BedrockClient = _bedrockClient,
                    VellafenModelId = _modelId,
                    ApiModelName = _modelId,
                    System = systemBlocks,
                    Messages = [UserTextMessage("warm")],
                    ToolSpecs = toolSpecs,
                    Inference = new ModelInference { MaxTokens = 1 },
                    CachingStrategy = _cachingStrategy,
                    Step = 0,
                    UseStreaming = false,
                    IsSpeculative = true,
                    Observer = null,
                };
                // The prefix is taken from the request before sending, so the returned
                // WarmedPrefix describes exactly what was sent.
                var prefix = BedrockToolRoundTransport.PrefixOf(request);
                var result = await _roundTransport.ExecuteAsync(request, cancellationToken)
                    .ConfigureAwait(false);

                static string DescribePrefix(WarmPrefix prefix, string? docType, TurnExecutionPolicy turnPolicy)
                    => $"docType={docType ?? "?"} mode={turnPolicy.SelectedModeToken} " +
                       $"readOnly={turnPolicy.IsEffectivelyReadOnly} {prefix.Describe()}";

                var settings = DescribePrefix(prefix, docType, turnPolicy);
                // Cancellation here is reported by the transport result, not thrown. The warm is
                // abandoned and null is returned.
                if (result.WasCancelled)
                {
                    Vellafen.AddIn.Utils.Logger.Info(
                        "[Prewarm] stopped " + settings +
                        ": a turn started on another prefix before this warm landed.");
                    return null;
                }

                // A failed warm returns null; the error text is shortened to PrewarmErrorLogChars
                // for the log.
                if (!result.Success)
                {
                    Vellafen.AddIn.Utils.Logger.Warn(
                        $"[Prewarm] FAILED {settings}: " +
                        $"{TextTruncation.Ellipsize(result.ErrorMessage ?? "no error text", PrewarmErrorLogChars)}. " +
                        "The first real round of this turn will pay a full cold prefix write.");
                    return null;
                }

                // Without a cache write, a cache read, or a prefix long enough for a provider that caches
                // implicitly, the warm proves only that the model replied.
                var cacheWrite = result.Usage?.CacheWriteTokens;
                var cached = result.Usage?.CachedInputTokens;
                var input = result.Usage?.InputTokens;
                string describeUsage() =>
                    $"cacheWrite={cacheWrite?.ToString() ?? "null"} cacheRead={cached?.ToString() ?? "null"} " +
                    $"inputTokens={input?.ToString() ?? "null"} " +
                    $"cacheTiers={PrefixBillingDiagnostics.CacheTiers(result.Usage)}";
                // An implicit store is assumed only for a model that does not mark its own cache
                // boundary and only when at least 1024 input tokens were sent. For example, 900
                // input tokens with no counters counts as not cached.
                var implicitlyStoredPrefix = !ModelCatalog.ModelMarksItsOwnCacheBoundary(_modelId)
                    && (input ?? 0) >= 1024;
                // `is not > 0` is true for both null and zero counters. The warm counts only when
                // some counter shows a store or a hit, or when an implicit store is assumed.
                if (cacheWrite is not > 0 && cached is not > 0 && !implicitlyStoredPrefix)
                {
                    Vellafen.AddIn.Utils.Logger.Warn(
                        $"[Prewarm] NOT CACHED {settings}: the round succeeded but the provider reported {describeUsage()}, so " +
                        "the prefix is neither stored nor already warm.");
                    return null;
                }

                // The suffix records which evidence made the warm count. Reasons are checked in
                // priority order: write, then read, then length.
                var how = (cacheWrite ?? 0) > 0 ? ""
                    : (cached ?? 0) > 0 ? " (already warm — nothing to rewrite)"
                    : " (provider reports no cache-write counter — stored implicitly by prefix length)";
                Vellafen.AddIn.Utils.Logger.Info($"[Prewarm] prefix warm {settings} {describeUsage()}{how}");
                // A null write counter is reported as 0 cache-write tokens, which covers the
                // read-only and implicit cases.
                return new WarmedPrefix(prefix, cacheWrite ?? 0);
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            Vellafen.AddIn.Utils.Logger.Debug($"[Prewarm] skipped ({ex.GetType().Name}): {ex.Message}");
            return null;
        }
    }

    /// <summary>The effort level the upcoming run header would assign for this chat state.</summary>
    internal static string? PrefixReasoningEffort(
        TurnExecutionPolicy turnPolicy, string modelId, ActivePlanState? resumes = null) =>
        ModelRegistry.EffortFor(PrefixHop(turnPolicy, resumes), modelId);

    /// <summary>
    /// The hop a speculative warm request is tagged with so it shares the real first round's cache partition:
    /// the planning hop for the turn policy, adjusted for a resumed plan.
    /// </summary>
    private static ModelHop PrefixHop(TurnExecutionPolicy turnPolicy, ActivePlanState? resumes)
        => AgentReasoningEffort.RoundHop(
            AgentReasoningEffort.HopFor(AgentPhase.Planning, turnPolicy), resumes, Array.Empty<CommittedFeature>());

    internal (List<ModelPart> SystemBlocks, List<ModelToolSpec> ToolSpecs) BuildPrewarmPrefix(
        string? docType,
        bool readOnlyMode,
        string? sessionMode)
        => BuildPrewarmPrefix(docType, TurnExecutionPolicy.Resolve(sessionMode, readOnlyMode));

    internal (List<ModelPart> SystemBlocks, List<ModelToolSpec> ToolSpecs) BuildPrewarmPrefix(
        string? docType,
        TurnExecutionPolicy turnPolicy)
    {
        // The read-only flag both drives routing and is passed negated as the tool builder's flag,
        // so read-only turns advertise a different tool set.
        var routingNow = turnPolicy.IsEffectivelyReadOnly;

        var toolSpecs = ToolSpecificationBuilder.Build(
            ResolveRoutedToolNames(docType, turnPolicy), turnPolicy, !routingNow, _apiTargetYear,
            _modelId, docType);

        var advertisedToolNames = toolSpecs.Select(s => s.Name).ToList();
        // Routing is resolved from the names actually built into specs, not from the raw routed
        // list, so the prompt describes only tools that are advertised.
        var routing = ResolveAdvertisedTools(routingNow, advertisedToolNames);

        // The exact block the run leads its FIRST round with.
        var buildKnobs = AgentRunBudget.FromEnvironment(turnPolicy);
        // The run budget and static prompt are composed the same way as the real first round. Any
        // difference in bytes would make the warm write a prefix the turn never reads.
        var systemBlocks = BuildCachedSystemBlocks(
            buildKnobs,
            ComposeStaticSystemPrompt(turnPolicy, routing, PromptAssembly.SuppressesBuildGuidance(turnPolicy), docType));

        // The caching strategy's view of the system blocks is what the request carries, so the
        // warm and the real round share the same cache markers.
        return (_cachingStrategy.SystemView(systemBlocks), toolSpecs);
    }
}
