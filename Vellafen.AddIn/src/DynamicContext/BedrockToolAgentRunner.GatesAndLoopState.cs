/*
 * Defines the checks run when the model ends a turn without more tool calls, the mutable state of
 * one agent run, and the handling of one tool_use response. Each end-turn gate reads the parsed
 * reply, the run state and the execution context, and either passes or returns an outcome: a nudge
 * request, a termination, a disclosure to the user, or a save done by the host. AgentLoopState
 * holds the message list, budget, step counter and plan bookkeeping. Its Fail methods either keep
 * an answer the user already saw or save the partial turn to history. ProcessToolUseStepAsync
 * surfaces plans from reasoning text, caps the number of tool calls, runs the rest, and returns
 * their results together with snapshots taken before execution.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Drives the tool-use agent loop: sends messages with enabled tools,
/// <c>stop_reason=tool_use</c> until the model finishes (or the step ceiling is reached).
/// </summary>
public sealed partial class BedrockToolAgentRunner
{
    /// <summary>
    /// Asks for a correction when a read-only run still emitted an action.
    /// </summary>
    private sealed class ReadOnlyModeActionGate : IEndTurnGate
    {
        public string Name => "read-only mode action";

        public GateOutcome Evaluate(EndTurnGateContext gate)
        {
            // Only a read-only run whose reply parsed as an action is caught; every other
            // combination passes.
            if (!gate.State.ReadOnlyMode || !gate.Parsed.IsAction)
            {
                return GateOutcome.Pass;
            }

            // Captured once so both deferred lambdas use the same policy; the correction text and
            // reason are built only when AskFor invokes them.
            var policy = gate.State.TurnPolicy;
            return gate.AskFor(
                "ReadOnlyModeAction",
                NudgeIntent.Correct,
                different: () => EndTurnCorrections.ReadOnlyMode(policy),
                extraPerNudgeCallCap: gate.Budget.CorrectionLifetimeCap,
                reason: () => EndTurnCorrections.ReadOnlyModeLabel(policy) + ": the model emitted [ACTION]");
        }
    }

    /// <summary>
    /// Handles an action whose VBA is blank in a multi-step run by steering the model to continue
    /// with native tools.
    /// </summary>
    private sealed class BlankMacroNativeContinuationGate : IEndTurnGate
    {
        public string Name => "blank-VBA action then native continuation";

        public GateOutcome Evaluate(EndTurnGateContext gate)
        {
            var state = gate.State;
            // Passes unless all of these hold: multi-step execution is required, the run is not
            // read-only, an action was emitted, its VBA is blank, and Step is still below
            // MaxSteps.
            if (!AgentRunOrchestrator.RequiresMultiStepExecution(gate.Ctx) ||
                state.ReadOnlyMode ||
                !gate.Parsed.IsAction ||
                !string.IsNullOrWhiteSpace(gate.Parsed.GeneratedVbaCode) ||
                state.Step >= state.MaxSteps)
            {
                return GateOutcome.Pass;
            }

            // Runs before AskFor and regardless of its result, so the blank macro is dropped
            // whether or not a nudge is actually sent.
            gate.Ctx.DiscardCapturedMacro(MacroDiscardReason.BlankMacroContinuation);

            return gate.AskFor(
                "BlankMacroContinuation",
                NudgeIntent.PushToAct,
                different: () => EndTurnCorrections.BlankMacroSoContinueNatively,
                extraPerNudgeCallCap: gate.Budget.CorrectionLifetimeCap,
                reason: () => "multi-step run: an action was emitted with blank VBA, so it continues natively");
        }
    }

    /// <summary>
    /// Fires on the complement of the blank-VBA gate: same run conditions, but the action carries
    /// non-blank VBA.
    /// </summary>
    private sealed class ProseMacroRedirectGate : IEndTurnGate
    {
        public string Name => "prose macro redirect";

        public GateOutcome Evaluate(EndTurnGateContext gate)
        {
            var state = gate.State;
            // The VBA test is the reverse of BlankMacroNativeContinuationGate's, so at most one of
            // the two gates can fire for a given reply.
            if (!AgentRunOrchestrator.RequiresMultiStepExecution(gate.Ctx) ||
                state.ReadOnlyMode ||
                !gate.Parsed.IsAction ||
                string.IsNullOrWhiteSpace(gate.Parsed.GeneratedVbaCode) ||
                state.Step >= state.MaxSteps)
            {
                return GateOutcome.Pass;
            }

            // Unlike the blank-VBA gate, the captured macro is discarded only inside onAccepted,
            // so it survives when that callback does not run.
            return gate.AskConfigured(
                "BuildMacroRedirect",
                reason: () => "prose macro redirect",
                onAccepted: () => gate.Ctx.DiscardCapturedMacro(MacroDiscardReason.ProseMacroRedirect));
        }
    }

    /// <summary>
    /// Catches an action whose payload or metadata failed contract validation.
    /// </summary>
    private sealed class InvalidActionContractGate : IEndTurnGate
    {
        public string Name => "invalid action contract";

        public GateOutcome Evaluate(EndTurnGateContext gate)
        {
            // Non-action replies and valid contracts pass.
            if (!gate.Parsed.IsAction || gate.Parsed.IsValidActionContract)
            {
                return GateOutcome.Pass;
            }

            // With ReturnInvalidActionContract set, the reply is returned as it stands instead of
            // asking the model to retry.
            if (gate.State.ReturnInvalidActionContract)
            {
                return GateOutcome.Terminate(() => AnswerAsItStands(gate));
            }

            // The retry text embeds ActionContractError verbatim, so the model sees exactly which
            // field failed.
            return gate.AskFor(
                "InvalidActionContract",
                NudgeIntent.Correct,
                different: () =>
                    "Your emit_solidworks_macro payload or action metadata was invalid: " + gate.Parsed.ActionContractError +
                    ". Call emit_solidworks_macro again with corrected fields (vba, targetScope, executionSummary, finalUserSummary, " +
                    "plus component_part paths when needed), then end with a short summary.",
                extraPerNudgeCallCap: gate.Budget.CorrectionLifetimeCap,
                reason: () => "invalid action contract: " + gate.Parsed.ActionContractError);
        }
    }

    /// <summary>
    /// Reports an unconstrained assembly when a non-action reply ends the turn.
    /// </summary>
    private sealed class UnconstrainedAssemblyGate : IEndTurnGate
    {
        public string Name => "unconstrained assembly";

        public GateOutcome Evaluate(EndTurnGateContext gate)
        {
            // Checked only for mutating runs where the model answered instead of acting.
            if (gate.State.ReadOnlyMode || gate.Parsed.IsAction || !AssemblyConstraintGate.AssemblyIsUnconstrained(gate.Ctx))
            {
                return GateOutcome.Pass;
            }

            // This gate discloses a finding to the user rather than asking the model for anything.
            return GateOutcome.Disclose(() => AssemblyConstraintGate.UnfixedFinding(gate.Ctx));
        }
    }

    /// <summary>
    /// Hands the end of turn to the host whenever the turn left unsaved work.
    /// </summary>
    private sealed class UnsavedMutationsGate : IEndTurnGate
    {
        public string Name => "unsaved mutations";

        public GateOutcome Evaluate(EndTurnGateContext gate)
        {
            if (!gate.EndTurnCtx.UnsavedWork.Any)
            {
                return GateOutcome.Pass;
            }

            // Unsaved work is resolved by the host saving the turn's changes; the model is not
            // involved.
            return GateOutcome.HostResolved(() => gate.Runner.HostSavesWhatTheTurnChanged(gate.Ctx));
        }
    }

    /// <summary>
    /// Pushes a multi-step build forward when the model stopped with neither an action nor an
    /// answer.
    /// </summary>
    private sealed class BuildContinueGate : IEndTurnGate
    {
        public string Name => "build continue";

        public GateOutcome Evaluate(EndTurnGateContext gate)
        {
            var state = gate.State;
            var ctx = gate.Ctx;
            // Passes when the run is not multi-step, is read-only, acted, already captured a
            // macro, is blocked on a user precondition, produced an answer token, or has no steps
            // left.
            if (!AgentRunOrchestrator.RequiresMultiStepExecution(ctx) ||
                state.ReadOnlyMode ||
                gate.Parsed.IsAction ||
                ctx.Step.CapturedMacroEmit != null ||
                ctx.Gate.PlanningBlockedOnUserPrecondition ||
                gate.HasAnswerToken ||
                state.Step >= state.MaxSteps)
            {
                return GateOutcome.Pass;
            }

            // Build progress is refreshed from the native success count, with this step counted as
            // an inspection, before the nudge is requested.
            state.NudgeController.UpdateBuildProgress(
                BuildControlLoop.TotalNativeSuccessCount(ctx),
                BuildStepKind.Inspection);

            // ExitToAnswer is the exit path given to AskConfigured; its log message treats
            // reaching it as running out of continue nudges.
            return gate.AskConfigured(
                "BuildContinue",
                reason: () => "build mode — the turn ended without an action or an answer",
                exitToAnswer: () => ExitToAnswer(gate));
        }

        /// <summary>
        /// Ends a build that kept receiving continue nudges without progress.
        /// </summary>
        private static GateOutcome ExitToAnswer(EndTurnGateContext gate)
        {
            var state = gate.State;
            var ctx = gate.Ctx;
            Logger.Warn(
                $"[Agent] Step {gate.Step} ({gate.Phase}): build mode — no new feature after " +
                $"{state.NudgeController.GetFireCount("BuildContinue")} continue nudges; exiting to answer.");
            // A stalled outcome takes precedence over the plain answer: the run fails with the
            // turn's findings and the session's last saved attachments, instead of returning
            // narration as success.
            var stalled = TryBuildStalledBuildOutcome(ctx);
            if (stalled != null)
            {
                Logger.Warn(
                    $"[Agent] Step {gate.Step} ({gate.Phase}): stalled after committed build work — " +
                    "honest incomplete instead of shipping loop narration.");
                return GateOutcome.Terminate(() => LoopStepVerdict.Return(state.Fail(WithTheTurnsFindings(stalled, ctx) with
                {
                    SavedAttachments = gate.Session.LastSavedAttachments
                })));
            }

            // When there is no stalled outcome, the reply is returned unchanged.
            return GateOutcome.Terminate(() => AnswerAsItStands(gate));
        }
    }

    /// <summary>
    /// Nudges the model toward an action when it ended the turn without one.
    /// </summary>
    private sealed class MacroEmitNudgeGate : IEndTurnGate
    {
        public string Name => "macro nudge";

        public GateOutcome Evaluate(EndTurnGateContext gate)
        {
            var state = gate.State;
            // Skipped for read-only runs, action replies, a macro already captured this step,
            // cases ShouldSkipMacroEmitNudge rules out for this text and phase, and an exhausted
            // step ceiling.
            if (state.ReadOnlyMode ||
                gate.Parsed.IsAction ||
                gate.Ctx.Step.CapturedMacroEmit != null ||
                ShouldSkipMacroEmitNudge(gate.Ctx, gate.Text, gate.Phase) ||
                state.Step >= state.MaxSteps)
            {
                return GateOutcome.Pass;
            }

            return gate.AskConfigured(
                "MacroNudge",
                reason: () => "the model ended the turn without an action");
        }
    }

    /// <summary>
    /// Turns an answer given with an unsatisfied plan into a failure outcome.
    /// </summary>
    private sealed class HonestIncompleteGate : IEndTurnGate
    {
        public string Name => "honest incomplete";

        public GateOutcome Evaluate(EndTurnGateContext gate)
        {
            var state = gate.State;
            // A null result means there is nothing incomplete to report, and the gate passes.
            var incomplete = TryBuildIncompleteBuildOutcome(
                gate.Ctx,
                gate.HasAnswerToken,
                state.ReadOnlyMode);
            if (incomplete == null)
            {
                return GateOutcome.Pass;
            }

            Logger.Warn(
                $"[Agent] Step {gate.Step} ({gate.Phase}): [ANSWER] with an unsatisfied [PLAN] — returning honest incomplete outcome instead of a success answer.");
            return GateOutcome.Terminate(() => LoopStepVerdict.Return(
                state.Fail(AnsweredButIncomplete(gate, incomplete))));
        }

        /// <summary>
        /// The measured answer text and the host ledger are combined into one string, used as both
        /// Reason and PartialAssistantText, so the stated failure and the kept partial text match.
        /// </summary>
        private static FailureOutcome AnsweredButIncomplete(EndTurnGateContext gate, FailureOutcome incomplete)
        {
            var measured = AnswerMeasurementAudit.Compose(gate.Parsed.CleanText, gate.Ctx);
            var composed = WithHostLedgerAppended(measured.Text, incomplete.Reason);
            return incomplete with
            {
                Reason = composed,
                PartialAssistantText = composed,
                Findings = measured.Findings,
                SavedAttachments = gate.Session.LastSavedAttachments
            };
        }
    }

    /// <summary>
    /// Mutable state for one agent run, shared by the gates, the tool step and the failure paths.
    /// </summary>
    internal sealed class AgentLoopState
    {
        /// <summary>
        /// Caps how much of a follow-up failure reason StandOn writes to the log.
        /// </summary>
        private const int FollowUpFailureLogChars = 200;

        public required List<ModelMessage> Messages { get; init; }
        public required List<ModelToolSpec> ToolSpecs { get; init; }
        public required AgentSession Session { get; init; }
        public required AgentPhase Phase { get; init; }
        public required int MaxStepCeiling { get; init; }
        /// <summary>
        /// Recomputed on every read from the ceiling, the current step and the calls left in the
        /// budget, so its value can change as Step and Budget change.
        /// </summary>
        public int MaxSteps => ResolveStepCeiling(MaxStepCeiling, Step, Budget.CallsRemaining);
        public required bool ReadOnlyMode { get; init; }
        public AgentTurnScope Scope => Ctx.Scope;
        public string DocType { get; init; }
        /// <summary>
        /// PrefixForHistory falls back to DocType when this is null.
        /// </summary>
        public string FollowedDocType { get; set; }
        public required bool ReturnInvalidActionContract { get; init; }
        public required CancellationToken CancellationToken { get; init; }
        public required bool PersistHistory { get; init; }
        public required bool PlanningHints { get; init; }
        public required string SessionMode { get; init; }
        public required string UserText { get; init; }
        public required TurnExecutionPolicy TurnPolicy { get; init; }
        public required bool SuppressBuildGuidance { get; init; }
        public required bool SuppressConceptProposal { get; init; }
        /// <summary>
        /// Settable; when streaming is off, ProcessToolUseStepAsync emits reasoning text to the
        /// feed itself.
        /// </summary>
        public required bool UseStreaming { get; set; }
        public ModelRestart PendingRestart { get; set; }
        public int RestartsUsed { get; set; }

        public ModelHop TurnHop { get; set; }
        public ModelHop RoundHop { get; set; }
        public bool ExecutorRungWarmed { get; set; }
        public int Step { get; set; }
        public required LoopExecutionContext Ctx { get; init; }
        public required AgentActivityFeed Feed { get; init; }
        /// <summary>
        /// Cached lifecycle for the current round; RoundCalls replaces it as soon as its Round no
        /// longer equals Step.
        /// </summary>
        private ToolCallLifecycle _roundCalls;

        /// <summary>Every model call this round makes collects under this round's lifecycle.
        /// Recreated when the step number changes.</summary>
        public ToolCallLifecycle RoundCalls => _roundCalls is { Round: var round } roundCalls && round == Step
            ? roundCalls
            : _roundCalls = new ToolCallLifecycle(Step, Feed, Session);

        public bool ImageSanitizeRetryDone { get; set; }
        /// <summary>A step already retried once with the request shrunk after a provider rejected it as
        /// oversized.</summary>
        public bool ContextShrinkRetryDone { get; set; }
        public bool PlanSurfaced { get; set; }
        /// <summary>True once a <c>[PLAN]</c> block was surfaced this run.</summary>
        public bool PlanEmittedThisRun { get; set; }
        public bool PlanGateNudged { get; set; }
        /// <summary>Most recent plan outline surfaced to the user; used to avoid duplicate identical pulses.</summary>
        private PlanView _lastSurfacedPlan;
        public int LastSurfacedPlanRevision { get; set; }
        public int RequiredResearchSearchNudges { get; set; }
        public int NativeFailureRecoveryCount { get; set; }
        /// <summary>Truncation recovery attempts, including same-round retries.</summary>
        public int TruncationRecoveryAttempts { get; set; }
        /// <summary>Truncations recovered this run.</summary>
        public int TruncationRecoveriesThisRun { get; set; }
        public int? LastRoundInputTokens { get; set; }
        /// <summary>
        /// Advanced only by ConsumeStepMarkers, and only upward.
        /// </summary>
        public int PlanCurrentStep { get; set; }

        /// <summary>
        /// Only a marker above PlanCurrentStep advances the plan. For example, with PlanCurrentStep
        /// at 2, a [STEP 3] marker marks step 3 and resurfaces the plan, while a repeated [STEP 2]
        /// changes nothing. Markers are stripped from the returned text either way.
        /// </summary>
        public string ConsumeStepMarkers(string textBlock)
        {
            if (BedrockToolAgentRunner.TryExtractStepMarker(textBlock, out var marker) && marker > PlanCurrentStep)
            {
                PlanCurrentStep = marker;
                Session.ActivePlan?.MarkStepReached(marker);
                SurfacePlan(Session.ActivePlan);
            }

            return BedrockToolAgentRunner.StripStepMarkers(textBlock);
        }

        /// <summary>
        /// A null plan is ignored.
        /// </summary>
        public void SurfacePlan(ActivePlanState plan, bool toUser = true, bool startingStepInProgress = false)
        {
            if (plan == null)
            {
                return;
            }

            // A plan adopted as the turn starts shows its first step as under way.
            if (startingStepInProgress && plan.HighestStepReached == 0)
            {
                plan.MarkStepReached(1);
            }

            // The trace receives the plan texts on every call, even when the user-facing pulse is
            // suppressed.
            var view = plan.ToView();
            AgentTraceContext.Current?.SetPlan(view.Texts);
            // A view already shown, or a call with toUser false, stops here, so identical plans
            // are not pulsed twice.
            if (!toUser || view.Shows(_lastSurfacedPlan))
            {
                return;
            }

            // The view is remembered only once it has been emitted.
            _lastSurfacedPlan = view;
            Feed.Emit(new PlanActivity(Step, view));
        }

        public AnswerTheUserSaw AnswerTheUserSaw { get; private set; }

        /// <summary>
        /// Records the message count at this point, so StandOn can later cut history back to the
        /// answer the user saw.
        /// </summary>
        public void NoteTheAnswerTheUserSaw(AgentResponseParseResult parsed) =>
            AnswerTheUserSaw = new AnswerTheUserSaw(parsed, Messages.Count);

        public AgentOutcome Fail(FailureOutcome outcome) => Fail(outcome, outcome.Reason);

        /// <param name="whatTheChatKeeps">What remains in history to resume with — the marker
        /// text, which is not always the outcome reason (e.g. a user stop's reason differs).</param>
        public AgentOutcome Fail(FailureOutcome outcome, string whatTheChatKeeps)
        {
            // Once the user has seen an answer, a later failure does not replace it; the turn
            // stands on that answer.
            if (AnswerTheUserSaw is { } seen)
            {
                return StandOn(seen, outcome);
            }

            // Otherwise the partial turn is saved, with whatTheChatKeeps transcribed together with
            // the outcome's findings as the final assistant text.
            PersistPartialTurnOnFailure(
                Session,
                Messages,
                TurnStartMessageCount,
                PersistHistory,
                HostFinding.Transcribe(whatTheChatKeeps, outcome.Findings),
                composedUnder: PrefixForHistory());
            return outcome;
        }

        /// <summary>
        /// Later rounds are dropped from saved history by taking only seen.MessagesThroughIt
        /// messages. The follow-up's disclosure and findings are still added to the ledger before
        /// the outcome is rebuilt from the answer that was seen.
        /// </summary>
        private AgentOutcome StandOn(AnswerTheUserSaw seen, FailureOutcome followUp)
        {
            Logger.Warn(
                $"[Agent] Step {Step} ({Phase}): a round after the answer the user already saw ended without " +
                $"finishing ({TextTruncation.Ellipsize(followUp.Reason, FollowUpFailureLogChars)}); " +
                "that answer is the turn's outcome.");

            if (PersistHistory)
            {
                SaveHistory(
                    Session,
                    Messages.Take(seen.MessagesThroughIt).ToList(),
                    composedUnder: PrefixForHistory());
            }

            if (followUp.Disclosure is { } followUpText)
            {
                Ctx.Ledger.FindingsTheTurnEndedOn.Add(HostFinding.Report(followUpText));
            }

            Ctx.Ledger.FindingsTheTurnEndedOn.AddRange(followUp.Findings);
            return BuildOutcome(seen.Parsed, Ctx, Session);
        }

        /// <summary>
        /// Saves only when AgentStopPersistence allows it, based on the persist flag and how many
        /// messages the turn added.
        /// </summary>
        private static void PersistPartialTurnOnFailure(
            AgentSession session,
            List<ModelMessage> messages,
            int turnStartMessageCount,
            bool persistHistory,
            string finalAssistantText,
            ChatPrefix? composedUnder)
        {
            if (!AgentStopPersistence.ShouldPersistPartialTurn(
                    persistHistory, messages.Count, turnStartMessageCount))
            {
                return;
            }

            // Gives a trailing tool call with no result a placeholder result, so the saved history
            // has a result for each call.
            CloseOrphanedTrailingToolUse(messages, "Not executed — the run ended before this tool ran.");
            // A blank final text is replaced with a fixed placeholder, so the saved turn always
            // ends with assistant text.
            SaveHistory(
                session,
                messages,
                composedUnder,
                AssistantTextMessage(
                    string.IsNullOrWhiteSpace(finalAssistantText)
                        ? "(Stopped before a response was produced.)"
                        : finalAssistantText));
        }
        /// <summary>
        /// When set, PrefixForHistory returns null and history is saved without a prefix.
        /// </summary>
        public bool HistoryRewrittenThisTurn { get; set; }
        public bool PreviousRequestLeftNoCheckpoint { get; set; }
        public List<ModelPart> SystemBlocks { get; set; } = [];

        public DocumentGuidance AnnouncedDocumentGuidance { get; set; } = DocumentGuidance.None;
        /// <summary>
        /// Keys compare case-insensitively.
        /// </summary>
        public Dictionary<string, string> GuidanceThisTurnHasSent { get; } = new(
            StringComparer.OrdinalIgnoreCase);

        public string PrefixModelId { get; set; } = string.Empty;
        public IReadOnlyList<string> UnlockedOnWire { get; set; } = [];

        /// <summary>
        /// Snapshot of the model, mode, policy, document types, guidance and unlocked tools that
        /// history is saved under.
        /// </summary>
        public ChatPrefix? PrefixForHistory()
        {
            if (HistoryRewrittenThisTurn)
            {
                return null;
            }

            return new ChatPrefix(
                PrefixModelId,
                TurnPolicy.SelectedModeToken,
                TurnPolicy.IsEffectivelyReadOnly,
                TurnPolicy.Purpose,
                DocType,
                FollowedDocType ?? DocType,
                AnnouncedDocumentGuidance,
                UnlockedOnWire.ToList());
        }

        public SystemPromptParts StaticSystemPrompt { get; set; }
        public ChatPrefix CarriedPrefix { get; init; }
        public required NudgeController NudgeController { get; init; }
        public required AgentRunBudget Budget { get; init; }
        public IReadOnlyCollection<string> RoutedToolNames { get; set; }
        public TruncationCarryOver TruncatedAnswer { get; } = new();
        public UndoChurnStreak UndoChurn { get; } = new();
        /// <summary>
        /// Compared with Messages.Count to decide whether the turn added anything worth saving.
        /// </summary>
        public int TurnStartMessageCount { get; set; }
    }

    private readonly partial record struct ModelRoundResult(LoopStepVerdict Verdict, ModelMessage? Output, string? StopReason);

    /// <summary>
    /// Processes one <c>tool_use</c> response: executes up to <see cref="MaxToolsPerStep"/> of its
    /// tool calls and collects their results.
    /// </summary>
    private async Task<ToolUseStepResult> ProcessToolUseStepAsync(
        AgentLoopState state,
        ModelMessage syntheticOutput)
    {
        var ctx = state.Ctx;
        var messages = state.Messages;
        var session = state.Session;
        var step = state.Step;
        var phase = state.Phase;

        // ── Tool-use result turn ──────────────────────────────────────────────

        // Log model reasoning text blocks if any
        foreach (var part in syntheticOutput.Parts)
        {
            if (!string.IsNullOrWhiteSpace(part.Text))
            {
                var text = part.Text.Trim();
                // The snapshot means the plan block is stripped only from the part that first set
                // PlanEmittedThisRun; later parts are not passed through StripPlanBlock.
                var planEmittedBefore = state.PlanEmittedThisRun;

                // Reasoning parts can carry [PLAN] / [STEP X] markers; surface the plan and strip
                // the markers before the text is logged or shown.
                if (state.TurnPolicy.CanMutate)
                {
                    // Plans are surfaced only when the policy can mutate; read-only runs log
                    // reasoning with any plan text left in place.
                    state.PlanEmittedThisRun = SurfacePlanIfPresent(
                        text,
                        state.PlanEmittedThisRun,
                        ctx,
                        state,
                        session,
                        state.TurnPolicy);
                    // PlanSurfaced is sticky: once true, it stays true.
                    state.PlanSurfaced = state.PlanSurfaced || state.PlanEmittedThisRun;
                }

                if (!planEmittedBefore && state.PlanEmittedThisRun)
                {
                    text = BedrockToolAgentRunner.StripPlanBlock(text);
                }

                text = state.ConsumeStepMarkers(text);
                Logger.Info($"[Agent] Step {step} ({phase}): reasoning: {TextTruncation.Ellipsize(text, 200)}");
                // With streaming on, narration is not emitted here.
                if (!state.UseStreaming && !string.IsNullOrWhiteSpace(text))
                {
                    state.Feed.Emit(new NarrationActivity(step, text));
                }
            }
        }

        // Only parts that carry a tool call are kept; text parts were handled above.
        var toolCallParts = syntheticOutput.Parts.Select(c => c.ToolCall).OfType<ModelToolCall>().ToList();

        // Bound per-step tool width: calls past the cap are not executed and get a synthetic result.
        var toolUseBlocks = toolCallParts.Take(MaxToolsPerStep).ToList();
        // Everything past the cap overflows; with a cap of 4 and 6 calls, the first 4 run and the
        // last 2 overflow.
        var overflowToolUse = toolCallParts.Skip(toolUseBlocks.Count).ToList();

        // Calls past the cap never execute; withdraw them from the pane here.
        UnexecutedCalls.WithdrawFromThePane(state.Feed, toolUseBlocks, overflowToolUse);

        var toolUseCallsInResponse = toolCallParts.Count;
        if (toolUseCallsInResponse > toolUseBlocks.Count)
        {
            var overflow = overflowToolUse.Select(block => block.Name).ToList();
            Logger.Warn(
                $"[Agent] Step {step} ({phase}): model emitted {toolUseCallsInResponse} tool calls this round; " +
                $"executing the first {toolUseBlocks.Count} (cap {MaxToolsPerStep}). Not executed: {string.Join(", ", overflow)}.");
            // Names of overflowed calls are recorded in the ledger.
            ctx.Ledger.DroppedPastTheRoundCap.AddRange(overflow);
        }

        // Defensive: stop_reason=tool_use with zero blocks would spin forever. Treat as failure.
        if (toolUseBlocks.Count == 0)
        {
            // Without a tool block the loop would request again indefinitely, so the step fails
            // with an unexpected-stop summary.
            Logger.Warn($"[Agent] Step {step} ({phase}): stop_reason=tool_use but no tool blocks in response; treating as failure.");
            return ToolUseStepResult.Handled(LoopStepVerdict.Return(state.Fail(new FailureOutcome(
                BuildUnexpectedStopReasonSummary("tool_use")) { SavedAttachments = session.LastSavedAttachments })));
        }

        // Flags an expected plan commit only for non-read-only Auto build turns with no surfaced
        // plan, where the step both mutates and commits a plan first.
        if (!state.ReadOnlyMode &&
            phase == AgentPhase.Auto &&
            !state.PlanSurfaced &&
            state.Scope == AgentTurnScope.Build &&
            toolUseBlocks.Any(tb => IsMutatingAction(tb.Name)) &&
            StepCommitsPlanBeforeMutation(toolUseBlocks))
        {
            ctx.Step.PlanCommitExpectedThisStep = true;
        }

        // The assistant message is appended before execution, so it precedes the tool results in
        // history.
        messages.Add(syntheticOutput);

        // Snapshot the verification gate before the tools run; their execution can open or close it.
        var verificationWasRequiredBeforeThisStep = ctx.Gate.PostMutationVerificationRequired;
        // Both values are captured before the tools run, because running them can open or close
        // the verification gate.
        var probesAwaitedBeforeThisStep = BuildControlLoop.ProbesTheOpenGateIsWaitingOn(ctx);

        var toolResults = await ExecuteToolUseBlocksAsync(
            toolUseBlocks, step, phase, session, ctx, state.ReadOnlyMode, state.Feed, state.RoundCalls,
            state.CancellationToken).ConfigureAwait(false);

        foreach (var executed in toolUseBlocks)
        {
            // After execution, each executed call's name is removed from the dropped-names
            // collection.
            ctx.Ledger.DroppedPastTheRoundCap.Remove(executed.Name);
        }

        // Overflowed calls get synthetic results, so each tool call in the response has a result.
        toolResults.AddRange(UnexecutedCalls.ResultsFor(overflowToolUse, ctx.Step));

        // On cancellation, results are appended here because this path returns before the normal
        // result handling.
        if (state.CancellationToken.IsCancellationRequested)
        {
            // Append the results so every tool call in history has its matching result.
            AppendToolResults(messages, toolResults, probesAwaitedBeforeThisStep);
            return ToolUseStepResult.Handled(LoopStepVerdict.Return(HandleUserCancellation(state)));
        }

        // On the normal path, results are not appended here; they are returned together with the
        // pre-step snapshots.
        return new ToolUseStepResult(
            LoopStepVerdict.Pass,
            toolUseBlocks,
            toolResults,
            verificationWasRequiredBeforeThisStep,
            probesAwaitedBeforeThisStep);
    }

    /// <remarks>
    /// Derived from the catalog order in <see cref="AttachmentMediaTypes.All"/>.
    /// </remarks>
    private static readonly string ReadableFormatList = string.Join(
        ", ",
        AttachmentMediaTypes.All.SelectMany(m => m.Extensions).Select(e => e.TrimStart('.').ToUpperInvariant()));

    /// <summary>
    /// AsyncLocal, so a value set in one async flow is not seen by other flows.
    /// </summary>
    internal static readonly AsyncLocal<bool?> AutoSatisfyOverrideForTests = new();

    /// <summary>
    /// Resolved once, when the type is initialized.
    /// </summary>
    private static readonly int _configuredMaxTokens = ResolveMaxTokens();

    /// <summary>
    /// Matches markers such as "[STEP 3]" or "[step  12]", capturing the digits (3 or 12).
    /// </summary>
    private static readonly Regex StepMarkerRegex = new(
        @"\[STEP\s+(\d+)\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A fixed array of nine gates, kept in this order.
    /// </summary>
    private static readonly IReadOnlyList<IEndTurnGate> EndTurnGates = new IEndTurnGate[]
    {
        new ReadOnlyModeActionGate(),
        new BlankMacroNativeContinuationGate(),
        new ProseMacroRedirectGate(),
        new InvalidActionContractGate(),
        new UnconstrainedAssemblyGate(),
        new UnsavedMutationsGate(),
        new BuildContinueGate(),
        new MacroEmitNudgeGate(),
        new HonestIncompleteGate()
    };

    /// <summary>
    /// The document-opening tools plus two more names, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> DocumentNavigationTools = new(
        BuildDocuments.OpeningTools,
        StringComparer.OrdinalIgnoreCase)
    {
        "close_document",
        "switch_configuration"
    };

    /// <summary>
    /// A five-second timeout.
    /// </summary>
    private static readonly TimeSpan PromptSettleTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Serialized once into a JSON object with a single error field.
    /// </summary>
    private static readonly string AbortedAfterAHungCallJson = JsonSerializer.Serialize(new
    {
        error = "Not executed — the run was aborted after a preceding tool call hung."
    });

    /// <summary>
    /// Serialized once; the payload reports success false and status skipped, together with the
    /// message.
    /// </summary>
    private static readonly string ConceptsProposedFirstJson = JsonSerializer.Serialize(new
    {
        success = false,
        status = "skipped",
        message = "Not executed — design concepts were proposed earlier in this step. Concepts are presented before any modeling; the build runs after the user picks one."
    });
}
