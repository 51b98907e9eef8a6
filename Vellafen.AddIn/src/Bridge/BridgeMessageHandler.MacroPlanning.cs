/*
 * Carries one agent turn from reading the request, through planning, to the terminal chat reply it
 * sends over the web-view bridge. StartReadingTheTurn launches the preflight, object-read and
 * request-reading tasks without awaiting them, and OpenTheTurnAsync awaits the reading to decide
 * whether to hand off to another mode or open a concept phase. RunPlanningPhaseAsync runs the
 * tool-agent planner, and ConsumePlanningOutcomeAsync copies each outcome kind onto the shared,
 * mutable GenerateMacroTurn that every later stage reads. The reply builders share one order:
 * stamp findings on the payload, seal it, persist the assistant turn, then send or return it.
 * StartReadingTheTurn must run before OpenTheTurnAsync, or opening throws.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine;
using Vellafen.FeatureEngine.Contracts;
using System.Security.Cryptography;
using System.Text.Json;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.Shared;
using Vellafen.AddIn.Core.Usage;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>
        /// Ends a build-mode turn in which no macro runs. The reply text is the trimmed final
        /// summary when the target has one, otherwise the fixed incomplete transcript. Steps run in
        /// this order: Completed progress, persist the assistant turn, send the terminal plan, then
        /// send the chat-response.
        /// </summary>
        private async Task SendBuildModeCompletionAsync(
            IWebViewBridge bridge,
            BridgeEnvelope envelope,
            MacroExecutionTarget executionTarget,
            GenerateMacroTurn turn)
        {
            var chatId = turn.ChatId;
            var planHasBlockedStep = turn.PlanHasBlockedStep;
            // A whitespace-only summary counts as missing, so it produces the "Build incomplete."
            // path and its localization key.
            var haveFinalSummary = !string.IsNullOrWhiteSpace(executionTarget.FinalUserSummary);
            string honestText;
            string progressText;
            if (haveFinalSummary)
            {
                progressText = "Build complete.";
                honestText = executionTarget.FinalUserSummary.Trim();
                Logger.Info("[Agent] Build mode: completed with [ANSWER] summary.");
            }
            else
            {
                progressText = "Build incomplete.";
                honestText = BuildIncompleteTranscript;
                Logger.Warn(
                    "[Agent] Build mode: planner ended without [ANSWER] and without a macro — build incomplete (honest report).");
            }

            await SendMacroProgressAsync(bridge, envelope.RequestId, MacroProgressPhase.Completed, progressText,
                routingMode: executionTarget.RoutingMode);

            // The second field is false when any planned step was blocked, otherwise null. The
            // payload therefore never claims the build is complete, only flags a blocked plan.
            var softPayload = AgentProgressWire.ToJObject(new BuildModeCompletionPayload(
                honestText,
                planHasBlockedStep ? false : null));
            // Only the incomplete path gets a localization key. The completed text comes from the
            // planner, so no fixed key applies to it.
            if (!haveFinalSummary)
            {
                LocalizedPayload.Stamp(softPayload, "agent.buildIncomplete");
            }
            HostFindingWire.Stamp(softPayload, turn.Findings);
            SealEngineerFacingChatPayload(softPayload);
            await PersistAssistantTurnAsync(
                chatId, envelope.RequestId,
                HostFindingWire.Transcript(honestText, turn.Findings), "chat-response", softPayload, turn.TraceId);
            // The terminal plan goes out before the chat-response, so the plan is settled by the
            // time the reply arrives.
            await SendTerminalPlanAsync(bridge, envelope.RequestId, turn).ConfigureAwait(false);
            await bridge.SendAsync(
                new BridgeEnvelope { Type = "chat-response", RequestId = envelope.RequestId, Payload = softPayload });
        }

        /// <summary>
        /// Replies when planning produced nothing to run. Nothing was executed, so the turn reports
        /// "No changes made." and gives guidance instead of an error.
        /// </summary>
        private async Task SendNoMacroGuidanceAsync(
            IWebViewBridge bridge,
            BridgeEnvelope envelope,
            MacroExecutionTarget executionTarget,
            GenerateMacroTurn turn)
        {
            var chatId = turn.ChatId;
            var looksLikeAttachmentBuild = LooksLikeBuildFromAttachmentRequest(turn.Request.UserText);
            // The same LooksLikeBuildFromAttachmentRequest result picks both this English text and
            // the localization key below, so the two always describe the same case.
            var noMacroText = looksLikeAttachmentBuild
                ? "I don't see a drawing to build from. Attach the dimensioned drawing or image " +
                  "with the paperclip, then send your build request again — I'll build it one feature at a time and verify each step."
                : "I planned your request but didn't produce any steps to run, so nothing was changed. " +
                  "Add a little more detail about what to create or modify (or attach a drawing to build from) and I'll try again.";
            Logger.Warn("[Agent] Planner produced no macro and no native features (non-build-mode, no attachment). " +
                $"looksLikeBuild={looksLikeAttachmentBuild}. Returning honest guidance instead of the single-agent error.");
            await SendMacroProgressAsync(bridge, envelope.RequestId, MacroProgressPhase.Completed, "No changes made.",
                routingMode: executionTarget.RoutingMode);
            var noMacroPayload = LocalizedPayload.Text(
                looksLikeAttachmentBuild
                    ? "agent.noStepsFromAttachment"
                    : "agent.noStepsPlanned",
                noMacroText);
            SealEngineerFacingChatPayload(noMacroPayload);
            await PersistAssistantTurnAsync(
                chatId, envelope.RequestId, noMacroText, "chat-response", noMacroPayload, turn.TraceId);
            await bridge.SendAsync(
                new BridgeEnvelope { Type = "chat-response", RequestId = envelope.RequestId, Payload = noMacroPayload });
        }

        /// <summary>
        /// Composes, persists and returns the payload for a successful execution but does not send
        /// it; the caller sends it. It first registers entities changed by the action, then builds
        /// text from the verification summary, falling back to the target's success text.
        /// </summary>
        private async Task<JObject> BuildSuccessResponseAsync(
            AgentSession? agentSession,
            AgentActionTarget? agentActionTarget,
            string? verificationSummaryText,
            IReadOnlyList<WebSearchResult>? verificationWebSources,
            MacroExecutionTarget executionTarget,
            MacroExecutionResult executionResult,
            string chatId,
            string requestId,
            string traceId,
            IReadOnlyList<HostFinding> findings,
            bool planHasBlockedStep = false)
        {
            RegisterModifiedEntitiesFromAction(agentSession, agentActionTarget);
            // Blank verification text becomes null. Otherwise a leading error prefix is stripped,
            // so a successful reply does not open with failure wording.
            var verification = !string.IsNullOrWhiteSpace(verificationSummaryText)
                ? StripLeadingErrorPrefix(verificationSummaryText) : null;
            var respFallback = BuildSuccessResponseText(executionTarget);
            // The text is left empty only when all three hold: no verification, an empty fallback,
            // and at least one finding. For example, verification null, respFallback "" and
            // findings.Count 2 give "", and the stamped findings carry the reply alone.
            var terminalText = verification is null && respFallback.Length == 0 && findings.Count > 0
                ? string.Empty
                : AgentResultPresenter.FormatFinalSummary(verification, success: true, respFallback);
            // `complete` is true only when no planned step was blocked.
            var responsePayload = AgentProgressWire.ToJObject(new MacroSuccessResponsePayload(
                terminalText, !planHasBlockedStep, true));
            // The macro path is exposed only when the runtime keeps macro artifacts and the
            // execution actually reports a path.
            if (VellafenRuntimeMode.KeepMacroArtifacts &&
                !string.IsNullOrWhiteSpace(executionResult.MacroPath))
            {
                responsePayload.Add("macro_path", executionResult.MacroPath);
            }
            AnswerSourceCitations.MergeToolResultsInto(responsePayload, verificationWebSources);
            HostFindingWire.Stamp(responsePayload, findings);
            SealEngineerFacingChatPayload(responsePayload);
            // The transcript reads "text" back from the payload after citations are merged,
            // findings stamped and the payload sealed, and uses terminalText only when that field
            // is absent or null.
            await PersistAssistantTurnAsync(chatId, requestId,
                HostFindingWire.Transcript(
                    responsePayload["text"]?.ToString() ?? terminalText, findings),
                "chat-response", responsePayload, traceId, true);
            // The title/summary update runs only for chats that can be persisted, and the call is
            // not awaited here.
            if (CanPersistFor(chatId)) { TryUpdateChatSummaryAsync(chatId, TitleMoment.AfterASuccessfulExchange); }
            return responsePayload;
        }

        // The model's own authored words survive into the transcript. With no verification
        // text, prefer the error text, then the planner's answer.
        internal static string ModelAuthoredTerminalText(
            string? verificationSummaryText,
            string? executionError,
            MacroExecutionTarget executionTarget)
        {
            if (string.IsNullOrWhiteSpace(verificationSummaryText))
            {
                return string.IsNullOrWhiteSpace(executionError)
                    ? PlanningAnswerOf(executionTarget)
                    : executionError!;
            }
            return verificationSummaryText;
        }

        /// <summary>
        /// The failure counterpart of BuildSuccessResponseAsync. It draws the authored text from
        /// ModelAuthoredTerminalText, then formats it as a failure, persists it and returns the
        /// payload without sending it.
        /// </summary>
        private async Task<JObject> BuildErrorResponseAsync(
            string? verificationSummaryText,
            MacroExecutionTarget executionTarget,
            MacroExecutionResult executionResult,
            string chatId,
            string requestId,
            string traceId,
            IReadOnlyList<HostFinding> findings)
        {
            var authored = ModelAuthoredTerminalText(
                verificationSummaryText, executionResult.ErrorMessage, executionTarget);
            // Three cases. If authored text exists, it is used. If there is none but findings
            // exist, the text is empty and the findings speak. If there is neither, resultFallback
            // uses OperationFailedTranscript plus the "agent.operationFailed" key. For example,
            // authored null with 0 findings gives the generic failure text.
            var findingsSelfSufficient = authored is null && findings.Count > 0;
            var resultFallback = authored is null && !findingsSelfSufficient;
            var terminalText = findingsSelfSufficient
                ? string.Empty
                : AgentResultPresenter.FormatFinalSummary(
                    StripLeadingErrorPrefix((authored ?? OperationFailedTranscript).Trim()),
                    success: false, null);

            // The payload keeps the raw execution error message next to the formatted text.
            var responsePayload = AgentProgressWire.ToJObject(new MacroErrorResponsePayload(
                terminalText, false, executionResult.ErrorMessage, false));
            if (resultFallback)
            {
                LocalizedPayload.Stamp(responsePayload,
                    "agent.operationFailed");
            }
            HostFindingWire.Stamp(responsePayload, findings);
            SealEngineerFacingChatPayload(responsePayload);
            await PersistAssistantTurnAsync(chatId, requestId,
                HostFindingWire.Transcript(
                    (string?)responsePayload["text"] ?? terminalText, findings),
                "chat-response", responsePayload, traceId, false);
            return responsePayload;
        }

        /// <summary>
        /// Flattens the agent session into a plain-text block for macro generation. A null session
        /// gives "". The observations header is always written, even with no observations. Each
        /// later section appears only when its value is non-blank, and the result is trimmed.
        /// </summary>
        private static string BuildAgentMacroContext(AgentSession? session, AgentActionTarget? actionTarget)
        {
            if (session == null)
            {
                return "";
            }

            var sb = new StringBuilder();

            sb.AppendLine("AGENT OBSERVATIONS:");
            foreach (var observation in session.ToolObservations)
            {
                sb.AppendLine(observation);
            }

            if (!string.IsNullOrWhiteSpace(session.ObservationsSummary))
            {
                sb.AppendLine();
                sb.AppendLine("SUMMARY:");
                sb.AppendLine(session.ObservationsSummary);
            }

            if (actionTarget != null && !string.IsNullOrWhiteSpace(actionTarget.ExecutionSummary))
            {
                sb.AppendLine();
                sb.AppendLine("ACTION SUMMARY:");
                sb.AppendLine(actionTarget.ExecutionSummary);
            }

            // With a resolved sketch name, the block tells the macro to select the sketch by that
            // name instead of walking extrude subfeatures.
            if (actionTarget != null && !string.IsNullOrWhiteSpace(actionTarget.SketchFeatureName))
            {
                sb.AppendLine();
                sb.AppendLine(
                    $"RESOLVED SKETCH FEATURE (mandatory for sketch ops): {actionTarget.SketchFeatureName}");
                sb.AppendLine(
                    "Use FeatureByName/SelectByID2 with this sketch name — do not rely only on walking Boss-Extrude subfeatures.");
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// The execution-target block always comes first. Any existing context is trimmed and
        /// appended after one blank line, and blank existing context yields the target block alone.
        /// </summary>
        private static string BuildMacroGenerationContext(string existingContext, MacroExecutionTarget target)
        {
            var executionContext = BuildExecutionContextBlock(target);
            if (string.IsNullOrWhiteSpace(existingContext))
            {
                return executionContext;
            }

            return executionContext + Environment.NewLine + Environment.NewLine + existingContext.Trim();
        }

        /// <summary>
        /// Writes scope and document type, then one of two instruction sets. When the target
        /// document must be activated, the add-in opens it and rebuilds it and the parent assembly,
        /// and component name, pid and path are listed only if non-blank. Otherwise the active
        /// document is the target.
        /// </summary>
        private static string BuildExecutionContextBlock(MacroExecutionTarget target)
        {
            var sb = new StringBuilder();
            sb.AppendLine("TARGET EXECUTION CONTEXT:");
            sb.AppendLine($"- target_scope: {target.TargetScope}");
            sb.AppendLine($"- target_document_type: {target.TargetDocumentType}");

            if (target.RequiresTargetDocumentActivation)
            {
                if (!string.IsNullOrWhiteSpace(target.ComponentName))
                {
                    sb.AppendLine($"- component_name: {target.ComponentName}");
                }
                if (!string.IsNullOrWhiteSpace(target.ComponentPid))
                {
                    sb.AppendLine($"- component_pid: {target.ComponentPid}");
                }
                if (!string.IsNullOrWhiteSpace(target.ReferencedDocumentPath))
                {
                    sb.AppendLine($"- referenced_document_path: {target.ReferencedDocumentPath}");
                }
                sb.AppendLine("- The add-in will open and activate the referenced component document before executing the macro.");
                sb.AppendLine("- Do NOT open, activate, close, or save documents inside the macro unless the user explicitly requested that behavior.");
                sb.AppendLine("- The add-in will rebuild the referenced component document and then rebuild the parent assembly after macro execution.");
            }
            else
            {
                sb.AppendLine("- The active document is already the execution target.");
                sb.AppendLine("- Do NOT open, activate, close, or save other documents inside the macro unless the user explicitly requested that behavior.");
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Builds an indeterminate receipt through VerificationReceiptPolicy.
        /// </summary>
        private static VerificationReceipt IndeterminateVerification(string summary) =>
            VerificationReceiptPolicy.Indeterminate(summary);

        /// <summary>
        /// Returns true when the turn was stopped and a reply already sent; false means go on. The
        /// mode-entitlement check runs before the over-limit check. A null usage limit matches
        /// neither pattern, so the turn goes on and the model resolves with a null plan.
        /// </summary>
        private async Task<bool> TryBlockOnQuotaAndResolveModelAsync(
            IWebViewBridge bridge,
            BridgeEnvelope envelope,
            GenerateMacroTurn turn,
            Task<UsageLimitInfo?> usageLimitTask,
            CancellationToken ct)
        {
            var usageLimit = await usageLimitTask.ConfigureAwait(false);
            if (usageLimit is { AgentAllowed: false } && !ModeEntitlements.IsFree(turn.TurnPolicy.SelectedModeToken))
            {
                await SendModeUpgradeAsync(bridge, envelope.RequestId, turn.ChatId,
                    turn.TurnPolicy.SelectedModeToken);
                return true;
            }
            if (usageLimit is { OverLimit: true })
            {
                await SendLimitReachedAsync(bridge, envelope.RequestId, turn.ChatId, usageLimit);
                return true;
            }
            // The model id is rewritten only on the unblocked path, resolved against the plan from
            // the usage limit.
            turn.ModelId = ModelCatalog.ResolveAgentRunModel(turn.ModelId, usageLimit?.Plan);
            return false;
        }
        /// <summary>
        /// Returns true to continue to execution and false when the turn was already answered. With
        /// no pipeline manager it returns true at once and skips the document-context fallback.
        /// Planning runs only when no VBA is present yet and a chat client exists; otherwise it
        /// goes straight to the fallback.
        /// </summary>
        private async Task<bool> RunPlanningPhaseAsync(
            IWebViewBridge bridge,
            BridgeEnvelope envelope,
            GenerateMacroTurn turn,
            CancellationToken ct)
        {
            if (_contextPipelineManager == null)
            {
                return true;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(turn.AgentGeneratedVbaCode) && _bedrockChatClient != null)
                {
                    var reading = await turn.ReadingWithItsObjectAsync().ConfigureAwait(false);
                    var planningTrace = await RunToolAgentPlanningAsync(
                        bridge,
                        envelope.RequestId,
                        turn.Request,
                        turn.ActiveDocType,
                        turn.ModelId,
                        turn.ProgressSequence,
                        turn.TurnPolicy,
                        isRepairAttempt: false,
                        reading: reading,
                        requirePreflight: turn.RequirePreflight(),
                        globalCancellationToken: ct,
                        chatId: turn.ChatId,
                        requestPayload: envelope.Payload,
                        attachments: turn.Attachments);
                    // The turn takes over the planner's trace, progress sequence, session, runner,
                    // document context and API target year before the outcome is consumed.
                    turn.PlanningTrace = planningTrace;
                    turn.ProgressSequence = planningTrace.ProgressSequence;
                    turn.AgentSession = planningTrace.Session;
                    turn.AgentRunner = planningTrace.Runner;
                    turn.DocumentContext = planningTrace.DocumentContext;
                    turn.MacroApiTargetYear = planningTrace.ApiTargetYear;
                    var planningOutcome = planningTrace.Outcome;
                    // The deferred user message is persisted with any attachments the outcome
                    // saved, before the outcome is acted on, whatever kind it is.
                    await TryPersistDeferredUserMessageAsync(envelope.RequestId, planningOutcome?.SavedAttachments)
                        .ConfigureAwait(false);
                    if (!await ConsumePlanningOutcomeAsync(
                            bridge, envelope, turn, planningOutcome, ct).ConfigureAwait(false))
                    {
                        return false;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so a stopped turn is not reported as a planning
                // failure.
                throw;
            }
            catch (Exception planningException)
            {
                // Any other exception is logged, reported with the "agent.planningFailed" key, and
                // ends the turn.
                Logger.Error($"Agent planning failed: {planningException}");
                await HandleFailureOutcomeAsync(
                        new FailureOutcome(PlanningFailedTranscript),
                        turn.ChatId, bridge, envelope.RequestId, turn.TraceId,
                        "agent.planningFailed")
                    .ConfigureAwait(false);
                return false;
            }

            // Runs after successful planning and also when planning was skipped because VBA was
            // already present or no chat client exists.
            turn.DocumentContext = await ResolveDocumentContextFallbackAsync(
                turn.DocumentContext, turn.Request.UserText, ct);
            return true;
        }
        /// <summary>
        /// Maps the planner's outcome onto the turn. True means proceed to execution; false means a
        /// reply was already sent. Corrections and findings are recorded first for every outcome,
        /// including null, and findings are appended to those already on the turn.
        /// </summary>
        private async Task<bool> ConsumePlanningOutcomeAsync(
            IWebViewBridge bridge,
            BridgeEnvelope envelope,
            GenerateMacroTurn turn,
            AgentOutcome? planningOutcome,
            CancellationToken ct)
        {
            turn.PlanningCorrections = planningOutcome?.HostCorrections ?? Array.Empty<string>();
            turn.Findings.AddRange(planningOutcome?.Findings ?? Array.Empty<HostFinding>());
            switch (planningOutcome)
            {
                case AnswerOutcome answer:
                    return await ConsumeAnswerOutcomeAsync(bridge, envelope, turn, answer).ConfigureAwait(false);
                case NativeToolOutcome native:
                    // A native-tool run has no planner-authored target, so one is built with the
                    // normalized default scope, and its summary serves as both the execution and
                    // the user summary.
                    turn.AgentActionTarget = new AgentActionTarget
                    {
                        TargetScope = AgentTargetScopes.Normalize(null),
                        ExecutionSummary = native.Summary,
                        FinalUserSummary = native.Summary,
                    };
                    turn.IsNativeExecution = true;
                    turn.MutationReceipt = native.MutationReceipt;
                    turn.PlanHasBlockedStep = native.PlanHasBlockedStep;
                    turn.HasUnmetConceptCriteria = native.HasUnmetConceptCriteria;
                    // Bridge verification is skipped only when the outcome asks for it and its
                    // receipt is a verified success. Only then is that receipt kept for later use.
                    turn.SkipBridgeVerification = native.SkipBridgeVerificationLoop
                        && native.VerificationReceipt is { IsVerifiedSuccess: true };
                    if (turn.SkipBridgeVerification)
                    {
                        turn.NativeVerifiedReceipt = native.VerificationReceipt;
                    }
                    return true;
                case PreconditionOutcome precondition:
                    await SendPlainAnswerAsync(bridge, envelope.RequestId, turn.ChatId,
                            precondition.Guidance)
                        .ConfigureAwait(false);
                    return false;
                // A concept proposal runs the concept phase here and ends this turn's planning
                // path.
                case ConceptProposalOutcome proposal:
                    await RunConceptPhaseAsync(bridge, envelope, proposal, turn, ct).ConfigureAwait(false);
                    return false;
                case FailureOutcome failure:
                    await HandleFailureOutcomeAsync(failure, turn.ChatId, bridge, envelope.RequestId, turn.TraceId)
                        .ConfigureAwait(false);
                    return false;
                // Scope is normalized and both summaries must pass RequireSummary under their
                // ACTION_JSON field names. The document context is then rebuilt from the session
                // and target, replacing the one set from the planning trace.
                case MacroOutcome macro:
                    turn.AgentActionTarget = macro.Target;
                    turn.AgentActionTarget.TargetScope =
                        AgentTargetScopes.Normalize(turn.AgentActionTarget.TargetScope);
                    turn.AgentActionTarget.ExecutionSummary = RequireSummary(
                        turn.AgentActionTarget.ExecutionSummary, "ACTION_JSON.executionSummary");
                    turn.AgentActionTarget.FinalUserSummary = RequireSummary(
                        turn.AgentActionTarget.FinalUserSummary, "ACTION_JSON.finalUserSummary");
                    turn.AgentGeneratedVbaCode = macro.Vba;
                    turn.DocumentContext = BuildAgentMacroContext(turn.AgentSession, turn.AgentActionTarget);
                    turn.PlanHasBlockedStep = macro.PlanHasBlockedStep;
                    turn.HasUnmetConceptCriteria = macro.HasUnmetConceptCriteria;
                    return true;
                // Reached by a null outcome as well, since type patterns do not match null.
                // Execution then continues with whatever the turn already holds.
                default:
                    return true;
            }
        }
        /// <summary>
        /// Starts the turn's reading work without awaiting it, and later stages await the stored
        /// tasks. ReadingInFlight must be set here before OpenTheTurnAsync runs. Without a pipeline
        /// manager, the handle and open task are null.
        /// </summary>
        private void StartReadingTheTurn(GenerateMacroTurn turn, BridgeEnvelope envelope, CancellationToken ct)
        {
            turn.Preflight = StartPlannerPreflight(turn.Request.UserText, ct);
            var sharp = turn.Start.Request.UserText;
            var handle = _contextPipelineManager?.GetActiveDocHandle();
            var openTask = _contextPipelineManager?.AgentSessionManager.OpenTaskOf(turn.ChatId, handle);
            // A request already read earlier reuses its object instead of reading it again.
            turn.ObjectRead = turn.Start.ReadBefore is { } readBefore
                ? Task.FromResult(readBefore.Object)
                : TheObjectThisTurnAsksFor(turn, openTask, sharp, envelope.Payload, ct);
            turn.ReadingInFlight = RequestIntentRouter.ReadTurnAsync(
                _bedrockChatClient, openTask, sharp, envelope.Payload, turn.Start.ReadBefore, handle,
                GetActiveDocumentType(), ct);
        }

        /// <summary>
        /// Returns true when this step fully answered the turn, either by a mode handoff or by a
        /// concept phase, and false to go on. It throws if the request reading was never started.
        /// </summary>
        private async Task<bool> OpenTheTurnAsync(
            IWebViewBridge bridge,
            BridgeEnvelope envelope,
            GenerateMacroTurn turn,
            CancellationToken ct)
        {
            var sharp = turn.Start.Request.UserText;
            var documentType = GetActiveDocumentType();
            ConceptProposalOutcome? proposal;
            var reading = await (turn.ReadingInFlight
                ?? throw new InvalidOperationException("The turn is opened only after its request read started.")
            ).ConfigureAwait(false);
            // A payload carrying an approved plan skips the mode-ownership check, so an approved
            // plan is not handed off.
            if (!ApprovedPlan.IsCarriedBy(envelope.Payload))
            {
                var handoff = OwningModeElsewhere(
                    turn.WireMode, reading, documentType,
                    DrawingSource.InHand(documentType, envelope.Payload));
                if (handoff is not null)
                {
                    await SendModeHandoffAsync(bridge, envelope.RequestId, turn.ChatId, handoff)
                        .ConfigureAwait(false);
                    return true;
                }
            }
            // Without a pipeline manager no concept opening is attempted, and the turn proceeds.
            var pipeline = _contextPipelineManager;
            if (pipeline is null)
            {
                return false;
            }

            // The session-turn start is passed as a callback rather than run here. A null proposal
            // means no concept phase opens.
            proposal = ImagineConceptPhase.Opening(
                turn.WireMode,
                new AgentOpeningTurn(
                    sharp, envelope.Payload, turn.TurnPolicy, turn.HasUploads, turn.IsApprovalPlanPass,
                    SuppressConceptProposal(
                        envelope.Payload,
                        ConceptTurnPayload.IsSelected(envelope.Payload),
                        true))
                , reading,
                () => BeginTheSessionTurn(pipeline, turn.ChatId, sharp, reading));
            if (proposal is null)
            {
                return false;
            }
            await RunConceptPhaseAsync(bridge, envelope, proposal, turn, ct).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Reads the object to build only when the turn may mutate or runs in imagine mode, and the
        /// payload carries no host reading. Otherwise it returns an already-completed Unstated
        /// result.
        /// </summary>
        private Task<ObjectToBuild> TheObjectThisTurnAsksFor(
            GenerateMacroTurn turn,
            OpenTask? openTask,
            string userText,
            JObject? payload,
            CancellationToken ct) =>
            (turn.TurnPolicy.CanMutate || TurnExecutionPolicy.IsMode(turn.WireMode, "imagine"))
            && HostReadingPayload.ReadingIn(payload) is null
                ? ObjectToBuildReader.ReadTurnAsync(_bedrockChatClient, openTask, userText, ct)
                : Task.FromResult(ObjectToBuild.Unstated);

        /// <summary>
        /// Reads the request the same way StartReadingTheTurn does, but passes null for an earlier
        /// reading, so nothing is reused.
        /// </summary>
        private Task<RequestReading?> ReadTheRequestAsync(
            string chatId, string userText, JObject? payload, CancellationToken ct)
        {
            var handle = _contextPipelineManager?.GetActiveDocHandle();
            return RequestIntentRouter.ReadTurnAsync(
                _bedrockChatClient,
                _contextPipelineManager?.AgentSessionManager.OpenTaskOf(chatId, handle),
                userText, payload, null, handle, GetActiveDocumentType(), ct);
        }
        /// <summary>
        /// Runs the concept phase under the turn policy. If concepts are unavailable, it records a
        /// failed concept phase, settles the proposal as failed with CONCEPTS_UNAVAILABLE, then
        /// refuses the turn, in that order. On cancellation it settles the proposal with
        /// STOPPED_MID_CALL before rethrowing.
        /// </summary>
        private async Task RunConceptPhaseAsync(
            IWebViewBridge bridge, BridgeEnvelope envelope, ConceptProposalOutcome proposal,
            GenerateMacroTurn turn, CancellationToken ct)
        {
            try
            {
                await ImagineConceptPhase.RunAsync(
                    turn.TurnPolicy,
                    () => HandleConceptPhaseAsync(
                        bridge, turn.Start, proposal, turn.ObjectRead, turn.AgentSession, turn.ModelId,
                        turn.WireMode,
                        turn.PlanningTrace?.TraceContext, ct),
                    async unavailable =>
                    {
                        _contextPipelineManager?.AgentSessionManager.NoteConceptPhase(
                            turn.ChatId, proposal.Brief, ConceptPhaseOutcome.Failed);
                        await SettleTheProposalAsync(
                            bridge, envelope.RequestId, proposal, ToolCallStage.Failed,
                            new ToolFailure("CONCEPTS_UNAVAILABLE"))
                            .ConfigureAwait(false);
                        await RefuseTurnAsync(bridge, envelope.RequestId, turn.ChatId, unavailable)
                            .ConfigureAwait(false);
                    }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await SettleTheProposalAsync(
                        bridge, envelope.RequestId, proposal, ToolCallStage.Failed, new ToolFailure("STOPPED_MID_CALL"))
                    .ConfigureAwait(false);
                throw;
            }
        }

        // A hand-off to any mode, or null.
        private static string? OwningModeElsewhere(
            string selectedMode, RequestReading? reading, string documentType, bool drawingInHand)
        {
            // The log dereferences reading, so a non-null handoff is taken to come with a non-null
            // reading.
            var handoff = ModeOwnership.HandoffFor(selectedMode, reading, drawingInHand);
            if (handoff is not null)
            {
                Logger.Info($"[Bridge] '{selectedMode}' turn handed to '{handoff}' before any model round " +
                            $"(work={reading!.WorkToken}, document={documentType}).");
            }

            return handoff;
        }

        /// <summary>
        /// Persists the deferred user message with no attachments first, then sends and persists
        /// the handoff reply, using its "text" field or "" as transcript.
        /// </summary>
        private async Task SendModeHandoffAsync(
            IWebViewBridge bridge, string requestId, string chatId, string targetMode)
        {
            await TryPersistDeferredUserMessageAsync(requestId, null).ConfigureAwait(false);
            var handoff = ModeHandoffReply.For(targetMode);
            await SendTerminalAndPersistAsync(
                    bridge,
                    new BridgeEnvelope { Type = "chat-response", RequestId = requestId, Payload = handoff },
                    chatId, (string?)handoff["text"] ?? string.Empty)
                .ConfigureAwait(false);
        }
        /// <summary>
        /// Sends Completed progress with "Answer ready." and no routing mode, then sends and
        /// persists the sealed plain-text reply.
        /// </summary>
        private async Task SendPlainAnswerAsync(
            IWebViewBridge bridge, string requestId, string chatId, string text)
        {
            await SendMacroProgressAsync(bridge, requestId, MacroProgressPhase.Completed, "Answer ready.");
            var payload = AgentProgressWire.ToJObject(new ChatTextPayload(text));
            SealEngineerFacingChatPayload(payload);
            var responseEnvelope = new BridgeEnvelope
                { Type = "chat-response", RequestId = requestId, Payload = payload };
            await SendTerminalAndPersistAsync(bridge, responseEnvelope, chatId, text);
        }
    }
}
