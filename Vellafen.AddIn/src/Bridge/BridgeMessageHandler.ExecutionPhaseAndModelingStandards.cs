using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Core.Bedrock;

using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Contracts;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>
        /// Returns true only when the native path already changed the model and the caller must go
        /// on to verification; false means the answer was sent and persisted here as the final
        /// reply.
        /// </summary>
        internal async Task<bool> ConsumeAnswerOutcomeAsync(
            IWebViewBridge bridge, BridgeEnvelope envelope, GenerateMacroTurn turn, AnswerOutcome answer)
        {
            if (!turn.IsReadOnlyMode && !answer.ModelChangeAttempted)
                Logger.Info("[Agent] Mutation-authorized turn ended without a model-changing tool or macro — answering with what the model said.");

            // Native execution succeeded (schema tool or macro path) — skip answer formatting and proceed to verification.
            if (!turn.IsReadOnlyMode && answer.ModelChangeSucceeded)
            {
                Logger.Info("[Agent] Multi-step native build answer — routing through the Bridge verification pass before responding.");
                // The model's own text serves as both summaries because no separate target was
                // planned; the scope is normalized from null to the default scope.
                turn.AgentActionTarget = new AgentActionTarget
                {
                    TargetScope = AgentTargetScopes.Normalize(null),
                    ExecutionSummary = answer.Text,
                    FinalUserSummary = answer.Text
                };
                turn.TheUserReadTheAnswer = true;
                turn.IsNativeExecution = true;
                turn.MutationReceipt = answer.MutationReceipt;
                turn.PlanHasBlockedStep = answer.PlanHasBlockedStep;
                turn.HasUnmetConceptCriteria = answer.HasUnmetConceptCriteria;
                // Bridge verification is skipped only when the model asked to skip it and also
                // carries a receipt that verified success; a skip request without a verified
                // receipt still goes through the full verification pass.
                turn.SkipBridgeVerification = answer.SkipBridgeVerificationLoop
                    && answer.VerificationReceipt is { IsVerifiedSuccess: true };
                // The verified receipt is kept only alongside the skip, so later verdict code
                // never reads a receipt that was not a verified success.
                if (turn.SkipBridgeVerification)
                    turn.NativeVerifiedReceipt = answer.VerificationReceipt;
                return true;
            }

            await SendMacroProgressAsync(bridge, envelope.RequestId, MacroProgressPhase.Completed, "Answer ready.");

            // The model's cited sources arrive as a trailing section behind the answer prose.
            var hasCitationTail = AnswerSourceCitations.TrySplitTrailingSection(answer.Text, out var prose, out var tail);

            var answerPayload = AgentProgressWire.ToJObject(new AgentAnswerPayload(
                Success: answer.PlanHasBlockedStep ? false : null,
                Text: hasCitationTail ? prose : answer.Text));

            // Sources are read from the tail only when the split succeeded, and an empty parse
            // adds no "sources" key at all.
            if (hasCitationTail)
            {
                var cited = AnswerSourceCitations.FromModelAuthoredTail(tail);
                if (cited != null && cited.Count > 0)
                    answerPayload.Add("sources", cited);
            }

            // Tool-found web sources are merged after the model's cited ones, so both reach the
            // pane in one list.
            AnswerSourceCitations.MergeToolResultsInto(answerPayload, answer.WebSearchSources);

            // Structured findings travel beside "text".
            HostFindingWire.Stamp(answerPayload, answer.Findings);

            // The mode-handoff offer rides on the message itself; ModeHandoff decides whether one is owed.
            ModeHandoff.StampOffer(answerPayload, turn.TurnPolicy, answer);

            // Sealing comes after every stamp so that the findings and handoff offer are part of
            // the sealed payload.
            SealEngineerFacingChatPayload(answerPayload);

            var answerResponse = new BridgeEnvelope
            {
                Type = "chat-response",
                RequestId = envelope.RequestId,
                Payload = answerPayload
            };

            // The transcript takes the payload text, which is the prose without its citation tail,
            // and falls back to the raw answer only when that text is missing.
            await SendTerminalAndPersistAsync(bridge, answerResponse, turn.ChatId,
                HostFindingWire.Transcript(answerPayload.Value<string>("text") ?? answer.Text, answer.Findings));
            return false;
        }

        private async Task<bool> RunExecutionPhaseAsync(IWebViewBridge bridge, BridgeEnvelope envelope, GenerateMacroTurn turn, CancellationToken ct)
        {
            // The turn is refused only when nothing can run: not native, no AI client, and no VBA
            // already produced. A turn that already holds VBA proceeds without the AI service.
            if (!turn.IsNativeExecution && _bedrockChatClient == null && string.IsNullOrWhiteSpace(turn.AgentGeneratedVbaCode))
            {
                await RefuseTurnAsync(
                    bridge, envelope.RequestId, turn.ChatId,
                    "host.aiUnavailable",
                    "The AI service is temporarily unavailable. Please try again in a moment.");
                return false;
            }

            // The model decided what to create — this picks where.
            var executionTarget = ResolveMacroExecutionTargetOnSolidWorksThread(turn.AgentActionTarget);
            // Any non-blank error from target resolution ends the turn before anything runs, and
            // the trace is marked as a failure.
            if (!string.IsNullOrWhiteSpace(executionTarget.ErrorMessage))
            {
                turn.TraceStatusOverride = "failure";
                var mapMsg = executionTarget.ErrorMessage;
                await SendMacroProgressAsync(bridge, envelope.RequestId, MacroProgressPhase.GenerationFailed, "Failed to prepare the target document.", error: mapMsg, routingMode: executionTarget.RoutingMode);
                await RefuseTurnAsync(
                    bridge, envelope.RequestId, turn.ChatId,
                    "agent.targetUnresolved",
                    mapMsg,
                    LocalizedPayload.Detail(mapMsg));
                return false;
            }

            turn.ExecutionTarget = executionTarget;
            var macroDocType = executionTarget.TargetDocumentType;

            // The context is rebuilt from the resolved target so that verification reads the
            // document the change was aimed at, not just the active one.
            turn.DocumentContext = BuildMacroGenerationContext(turn.DocumentContext, executionTarget);

            // Native C# path: the turn already executed during planning.
            // Skip the VBA generation/validation/execution steps — go straight to progress.
            if (turn.IsNativeExecution)
            {
                Logger.Info("[Agent] Native C# path: execution completed during planning — skipping VBA steps, proceeding to verification.");
                // A synthetic success with equal start and end times stands in for the run that
                // already happened, carrying the mutation receipt so the verdict logic can read it
                // like a macro result.
                turn.ExecutionResult = new MacroExecutionResult
                {
                    Success = true,
                    StartTime = DateTime.UtcNow,
                    EndTime = DateTime.UtcNow,
                    MutationReceipt = turn.MutationReceipt
                };
                return true;
            }

            return await RunVbaExecutionPathAsync(bridge, envelope, turn, executionTarget, macroDocType, ct).ConfigureAwait(false);
        }

        private async Task<bool> RunVbaExecutionPathAsync(
            IWebViewBridge bridge,
            BridgeEnvelope envelope,
            GenerateMacroTurn turn,
            MacroExecutionTarget executionTarget,
            string macroDocType,
            CancellationToken ct)
        {
            if (executionTarget.RequiresTargetDocumentActivation)
            {
                // The label prefers the component name, then the referenced file name without
                // extension, then the literal "component".
                var activatingLabel = executionTarget.ComponentName ?? Path.GetFileNameWithoutExtension(executionTarget.ReferencedDocumentPath ?? "component");

                await SendMacroProgressAsync(
                    bridge, envelope.RequestId,
                    MacroProgressPhase.TargetingDocument,
                    $"Preparing {activatingLabel}",
                    routingMode: executionTarget.RoutingMode);
            }

            if (!string.IsNullOrWhiteSpace(executionTarget.ExecutionSummary))
            {
                // Narration is numbered by incrementing the shared progress counter atomically,
                // keeping its order against other progress messages of this turn.
                await bridge.SendAsync(new BridgeEnvelope
                {
                    Type = "agent-token",
                    RequestId = envelope.RequestId,
                    Payload = AgentProgressWire.NarrationPayload(
                        turn.AgentSession?.StepCount ?? 0,
                        Interlocked.Increment(ref turn.ProgressSequence),
                        executionTarget.ExecutionSummary.Trim())
                });
            }

            if (string.IsNullOrWhiteSpace(turn.AgentGeneratedVbaCode))
            {
                // Having session attachments is what marks build mode here, so a turn without a
                // macro is finished differently depending on it.
                bool hasSessionAttachmentsForTurn = (turn.AgentSession?.Attachments?.Count ?? 0) > 0;
                Vellafen.FeatureEngine.Audit.BuildDiagnostics.Log(
                    "planner.noMacro",
                    new JsonObject
                    {
                        ["isBuildMode"] = hasSessionAttachmentsForTurn,
                        ["sessionAttachments"] = turn.AgentSession?.Attachments?.Count ?? -1,
                        ["haveFinalSummary"] = !string.IsNullOrWhiteSpace(executionTarget.FinalUserSummary),
                    });

                if (hasSessionAttachmentsForTurn)
                {
                    await SendBuildModeCompletionAsync(bridge, envelope, executionTarget, turn);
                    return false;
                }

                await SendNoMacroGuidanceAsync(bridge, envelope, executionTarget, turn);
                return false;
            }

            Logger.Info("Using VBA macro emitted directly by planning agent (single-agent path).");

            await SendMacroProgressAsync(
                bridge, envelope.RequestId,
                MacroProgressPhase.ValidatingMacro,
                "Planning changes",
                routingMode: executionTarget.RoutingMode);

            // Validation runs against the target's document type and API year, so the same macro
            // can pass for one target and fail for another.
            var validation = _macroRunnerService.ValidateMacro(
                turn.AgentGeneratedVbaCode,
                macroDocType,
                turn.MacroApiTargetYear);

            if (!validation.IsValid)
            {
                turn.TraceStatusOverride = "failure";
                var validationDetail = string.Join("; ", validation.Errors.Select(e => e.Message));
                var validationErrMsg = $"Macro validation failed: {validationDetail}";

                await SendMacroProgressAsync(
                    bridge, envelope.RequestId,
                    MacroProgressPhase.GenerationFailed,
                    "Planning failed.",
                    validationDetail,
                    executionTarget.RoutingMode);

                var validationPayload = LocalizedPayload.Error(
                    "agent.macroValidationFailed",
                    validationErrMsg,
                    LocalizedPayload.Detail(validationDetail));
                // The raw error list rides beside the localized message so the pane can show every
                // error, not only the joined text.
                validationPayload["validation_errors"] = JArray.FromObject(validation.Errors);

                // The failure is persisted before the error is sent, so a reloaded chat shows the
                // same failure the pane saw.
                await PersistAssistantTurnAsync(
                    turn.ChatId, envelope.RequestId, validationErrMsg,
                    terminalType: "error", terminalPayload: validationPayload,
                    traceId: turn.TraceId);

                await bridge.SendAsync(new BridgeEnvelope
                {
                    Type = "error",
                    RequestId = envelope.RequestId,
                    Payload = validationPayload
                });

                return false;
            }

            await SendMacroProgressAsync(
                bridge, envelope.RequestId,
                MacroProgressPhase.ExecutingMacro,
                !executionTarget.RequiresTargetDocumentActivation ? "Executing changes" : $"Applying changes to {executionTarget.ComponentName ?? "component"}",
                routingMode: executionTarget.RoutingMode);

            // This is the last cancellation point; once the macro is started it runs to the end,
            // since no token is passed to it.
            ct.ThrowIfCancellationRequested();

            turn.ExecutionResult = await ExecuteMacroForTargetAsync(
                turn.AgentGeneratedVbaCode,
                executionTarget,
                turn.MacroApiTargetYear);
            return true;
        }

        private static bool ResolveTerminalHasErrors(GenerateMacroTurn turn)
        {
            var exec = turn.ExecutionResult;
            // An unverified receipt always counts as an error, even after a successful run. A
            // successful run that also reported an error message is cleared only when verification
            // completed and verified success.
            var hasErrors = !exec.Success || !string.IsNullOrWhiteSpace(exec.ErrorMessage);
            if (!turn.VerificationReceipt.IsVerifiedSuccess)
                hasErrors = true;
            else if (turn.VerificationCompleted && turn.VerificationVerifiedSuccess && exec.Success)
                hasErrors = false;

            // Promised criteria that do not hold are a failed outcome in their own right — a
            // build whose pass/fail gate cannot pass must not report success on the model tools'
            // word, which also keeps the contradictory bottom card from rendering confident text.
            if (turn.HasUnmetConceptCriteria)
                hasErrors = true;
            // Unmet concept criteria are checked last so they override every earlier result.
            return hasErrors;
        }

        private static void RecordTerminalRunFacts(GenerateMacroTurn turn, bool hasErrors)
        {
            // Completion is the host's verified verdict, never the model's word for it.
            // A resumed plan retires only once a confirming verification has passed.
            if (!hasErrors && turn.VerificationReceipt.IsVerifiedSuccess &&
                turn.AgentSession?.ActivePlan is { Completed: false } plan)
            {
                // A structured plan whose steps are still failed or pending must
                // stay resumable even when this turn's verdict is positive: the
                // model declares success on a progress checklist it authored, and
                // force-completing it then erased the unfinished work with no
                // route back. Gate-pass plans carry no steps, so they still retire.
                if (!plan.StructuredAuthoring || plan.AllStepsResolved)
                {
                    // Completion is recorded only when this turn has no errors, holds a verified
                    // receipt, and the plan either is not structured or has every step resolved.
                    plan.MarkCompleted();
                }
                else
                {
                    Logger.Warn("[Agent] positive verdict but the structured plan still has pending steps — leaving it resumable instead of force-completing.");
                }
            }

            // A turn that finished without ever surfacing a plan is recorded for the gate audit.
            if (turn.AgentSession is { ActivePlan: null })
            {
                // Logged for any session with no active plan, whether the turn succeeded or not.
                Vellafen.FeatureEngine.Audit.BuildDiagnostics.Log("gates.planNeverSurfaced", new JsonObject
                {
                    ["native"] = turn.IsNativeExecution,
                    ["verdictSuccess"] = !hasErrors,
                    ["verificationCompleted"] = turn.VerificationCompleted
                });
            }
        }

        /// <summary>
        /// The turn's plan, once the run has finished. Nothing is sent when the plan was
        /// never shown or has no steps.
        /// </summary>
        internal static async Task SendTerminalPlanAsync(
            IWebViewBridge bridge, string requestId, GenerateMacroTurn turn)
        {
            // Both are needed: the plan must have been shown during planning and must still have
            // at least one step.
            if (turn.PlanningTrace is not { PlanShown: true } ||
                turn.AgentSession?.ActivePlan is not { Steps: { Count: > 0 } } plan)
                return;

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "agent-plan",
                RequestId = requestId,
                Payload = AgentPlanBroadcast.Payload(plan.ToView(), turn.TurnPolicy),
            }).ConfigureAwait(false);
        }

        #region Modeling standards

        private static string DistilInstruction =>
            "The attached document is this engineer's CAD modeling standard. Rewrite it as the " +
            "durable rules an assistant must follow when modelling or editing their parts: units " +
            "and tolerances, naming and numbering, sketch and feature conventions, material and " +
            "finish defaults, drawing and annotation requirements.\n\n" +
            "Write only the rules, as a flat markdown list grouped by short headings. Each rule " +
            "must be actionable and specific — keep every number, tolerance, code and standard " +
            "reference verbatim. Omit prose, history, revision tables, approvals and anything " +
            "that does not change how a model is built. Do not invent a rule the document does " +
            "not state. Reply with the rules and nothing else.\n\n" +
            "Your reply must fit in " + ModelingStandardsMaxChars + " characters. Cover every " +
            "part of the document rather than transcribing the beginning in detail and running " +
            "out: if space is short, state each rule more briefly. Feature rules such as fillets " +
            "and chamfers matter as much as the units and tolerances the document opens with.";

        /// <summary>
        /// The retry behind an over-budget first answer. It adds a demand for terser wording
        /// to the distil instruction, so the budget is stated again alongside it.
        /// </summary>
        private static string CondenseInstruction =>
            DistilInstruction + "\n\nYour previous attempt did not fit. Keep every rule and every " +
            "number, and cut wording instead: one line per rule, no restatement, no examples. " +
            "Dropping a rule is worse than phrasing it tersely, and dropping the later sections " +
            "is the worst outcome of all.";

        private async Task HandleModelingStandardsLoadAsync(IWebViewBridge bridge, BridgeEnvelope envelope)
        {
            // Load sends whatever the store returns; a null result reaches the pane as empty text
            // and not shared.
            var rules = await _companyRules.GetAsync(CancellationToken.None).ConfigureAwait(false);
            await SendModelingStandardsAsync(bridge, envelope.RequestId, rules).ConfigureAwait(false);
        }

        private async Task HandleModelingStandardsSaveAsync(IWebViewBridge bridge, BridgeEnvelope envelope)
        {
            var payload = envelope.Payload ?? new JObject();
            // A non-blank file name takes precedence, and pasted text in the same payload is
            // ignored.
            var fromAttachment = payload["fromAttachment"]?.ToString();
            var chatId = payload["chatId"]?.ToString();
            try
            {
                // An attached file is read HERE, via the chat's own session registry, rather
                // than uploaded by the client: the client supplies a file name and nothing
                // else, so the content cannot be swapped between this check and the save.
                var rulesText = string.IsNullOrWhiteSpace(fromAttachment)
                    ? payload["rulesText"]?.ToString() ?? ""
                    : await DeriveModelingStandardsAsync(fromAttachment, chatId).ConfigureAwait(false);

                // Saving replaces the note wholesale, so an attachment that yields nothing
                // readable must not be allowed to save the EMPTY string over the engineer's
                // existing note. Say so instead of saving.
                if (string.IsNullOrWhiteSpace(rulesText) && !string.IsNullOrWhiteSpace(fromAttachment))
                {
                    // Only the attachment route is refused on empty text; pasting blank text is
                    // saved and so clears the note on purpose.
                    await SendModelingStandardsAsync(bridge, envelope.RequestId, null,
                        "Could not read any modeling rules out of that document.").ConfigureAwait(false);
                    return;
                }
                var saved = await _companyRules.SaveAsync(rulesText).ConfigureAwait(false);
                // Null from the store means the save failed, and the pane is told so with an
                // error.
                if (saved == null)
                {
                    await SendModelingStandardsAsync(bridge, envelope.RequestId, null,
                        "Could not save your modeling standards.").ConfigureAwait(false);
                    return;
                }
                await SendModelingStandardsAsync(bridge, envelope.RequestId, saved).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error("[Bridge] modeling-standards save failed: " + ex.Message, ex);
                // A transport failure's own transcript is preferred, falling back to a general
                // description of the exception.
                var failure = TransportFailure.RefusalFor(ex);
                await SendModelingStandardsAsync(bridge, envelope.RequestId, null,
                    failure?.Transcript ?? UserFacingFailure.Describe(ex)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Distils the named session document into a rule note. It fails closed: a missing or
        /// unreadable attachment, or an unavailable AI service, throws and nothing is saved.
        /// </summary>
        private async Task<string> DeriveModelingStandardsAsync(string fileName, string chatId)
        {
            var document = FindSessionDocument(fileName, chatId)
                ?? throw new InvalidOperationException(
                    "'" + fileName + "' is no longer attached to this chat.");
            var format = AttachmentFormats.DocumentFormatFor(document.ContentType, document.FileName)
                ?? throw new InvalidOperationException(
                    "'" + fileName + "' is not a readable document.");
            if (_bedrockChatClient == null)
                throw new InvalidOperationException("The AI service is unavailable.");

            var rules = await DistilAsync(document, format, DistilInstruction).ConfigureAwait(false);
            // The first attempt is returned as-is when within the limit, even if empty; the save
            // handler then refuses to save that empty text.
            if (!Vellafen.Shared.ModelingStandardsLimits.Exceeds(rules))
                return rules;

            // Retry rather than save a partial file: when a distillation overruns, the model has
            // usually cut rules rather than written a sentence too long, and a sentence too many
            // is worth one more round trip while losing a rule is not worth saving at all.
            Logger.Warn($"[Bridge] distilled standards for '{fileName}' overran the {ModelingStandardsMaxChars}-char " +
                        $"limit ({rules.Length}); retrying once with a tighter budget.");
            // The retry sends the same document again with the longer instruction; it is the only
            // retry.
            var condensed = await DistilAsync(document, format, CondenseInstruction).ConfigureAwait(false);
            // An empty retry is rejected even though it fits, because it would pass the limit by
            // losing every rule.
            if (!Vellafen.Shared.ModelingStandardsLimits.Exceeds(condensed) && !string.IsNullOrWhiteSpace(condensed))
                return condensed;

            // Report the shorter of the two attempts, ignoring an empty retry.
            var reported = Math.Min(rules.Length, condensed.Length == 0 ? rules.Length : condensed.Length);
            throw new InvalidOperationException(
                $"'{fileName}' distils to {reported:N0} characters of rules, over the {ModelingStandardsMaxChars:N0} " +
                "limit even after condensing. Nothing was saved rather than save part of it and let the rest look " +
                "like it applies. Split the document, or paste the rules you want into the editor.");
        }

        private FileAttachment FindSessionDocument(string fileName, string chatId)
        {
            var sessions = _contextPipelineManager?.AgentSessionManager;
            if (sessions == null)
                return null;
            // Own chat first; otherwise any session naming it. The engineer picked this file
            // from the note they are editing, which is not tied to the chat it is open in.
            return DocumentNamed(sessions.GetSessionsForChat(chatId), fileName)
                ?? DocumentNamed(sessions.AllSessions(), fileName);
        }

        private static FileAttachment DocumentNamed(
            IEnumerable<AgentSession> sessions, string fileName)
        {
            foreach (var session in sessions)
            {
                var document = session.SessionDocuments.FirstOrDefault(
                    d => string.Equals(d.FileName, fileName, StringComparison.OrdinalIgnoreCase));
                if (document != null)
                    return document;
            }
            return null;
        }

        private static Task SendModelingStandardsAsync(
            IWebViewBridge bridge, string requestId, TextSetting rules, string error = null)
            => bridge.SendAsync(new BridgeEnvelope
            {
                Type = "modeling-standards",
                RequestId = requestId,
                Payload = new JObject
                {
                    ["rulesText"] = rules?.Text ?? "",
                    // Whether the note reaches colleagues, or is the author's alone.
                    ["sharedWithOrg"] = rules?.SharedWithOrg ?? false,
                    ["error"] = error
                }
            });

        #endregion

        /// <summary>
        /// What the dead turn was holding, for the pane to restore after a remount.
        /// Null when nothing worth coming back to is owed.
        /// </summary>
        internal PaneLostCopy PaneLostCopy => _paneCheckpoint.LostCopy;

        /// <summary>
        /// Cancels every turn that was underway, answers every place the student is being
        /// asked a question with a reason instead of a silence, and records what was lost.
        /// </summary>
        internal PaneInterruption InterruptForPaneLoss()
        {
            // Turn ids are copied to a list before closing, so the set is fixed and is the same
            // list later waited on during recovery.
            var interruptedTurns = _requestCancellations.Keys.ToList();
            foreach (var requestId in interruptedTurns)
                CloseTurn(requestId);

            // All four are cleared every time, with no short-circuit, and the sum is the number of
            // unanswered asks reported as lost.
            var waiting = _approvalTurns.DiscardEveryTurn()
                        + _conceptSets.ForgetEveryUnansweredSet()
                        + _drawingConsents.ForgetEveryConsent()
                        + _pendingStandardAsks.ForgetEveryAsk();

            var severed = new PaneInterruption(interruptedTurns, waiting);
            _paneCheckpoint.Lost(severed);
            return severed;
        }

        /// <summary>
        /// Remembers what the pane reports it holds, for recovery if the pane is lost.
        /// </summary>
        private void HandlePaneCheckpoint(BridgeEnvelope envelope)
            => _paneCheckpoint.Remember(envelope.Payload);

        /// <summary>
        /// Hands back what was lost with the old pane — exactly once per loss, to the pane
        /// that is actually here now. The interrupted turns are given time to settle first,
        /// so the restored chat is not read while they are still writing to it.
        /// </summary>
        private async Task SendPaneRecoveredAsync(IWebViewBridge bridge)
        {
            // Taking what is owed and then reporting it with Told only after the send succeeds
            // keeps it to exactly once. If the send throws, Told is not called.
            var owed = _paneCheckpoint.TakeOwed();
            if (owed is null) return;

            // The orphan is being stopped, or has been stopped; either way it must not be read.
            await WhenSettledAsync(owed.InterruptedTurns).ConfigureAwait(false);

            var recovered = new PaneRecoveredPayload(
                chatId: CanPersistFor(owed.ChatId) ? owed.ChatId : null,
                interrupted: owed.Interrupted);

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "pane-recovered",
                Payload = AgentProgressWire.ToJObject(recovered)
            }).ConfigureAwait(false);
            _paneCheckpoint.Told(owed);
        }

        private async Task WhenSettledAsync(IReadOnlyList<string> interruptedTurns)
        {
            var waited = System.Diagnostics.Stopwatch.StartNew();
            // Polls until none of the interrupted ids remain in flight or the budget runs out,
            // whichever comes first.
            while (interruptedTurns.Any(_requestCancellations.ContainsKey))
            {
                if (waited.Elapsed >= InterruptedTurnsSettleBudget)
                {
                    Logger.Warn($"[Pane] {interruptedTurns.Count(_requestCancellations.ContainsKey)} interrupted turn(s) "
                                + $"had not settled after {InterruptedTurnsSettleBudget.TotalSeconds:0} s; the restored chat "
                                + "is read without their stopped answer.");
                    return;
                }
                await Task.Delay(InterruptedTurnsPoll).ConfigureAwait(false);
            }
        }

        internal static string ChatIdOf(JObject payload)
        {
            var chatId = payload?["chatId"]?.ToString();
            // A blank or whitespace chat id is treated as absent.
            return string.IsNullOrWhiteSpace(chatId) ? null : chatId;
        }

        /// <summary>
        /// The first call's target, taken before its result is known. A read-only mode
        /// declares review unconditionally, so being read-only and asking for review are one
        /// test — the same signal the perception prefix and plan-pass branch already read.
        /// </summary>
        internal static TurnExecutionPolicy ResolveFirstRoundTarget(
            string mode,
            JObject payload)
        {
            var readOnly = VellafenModes.IsReadOnly(mode);
            // A missing or non-boolean flag counts as not approved.
            var reviewApproved = payload?["reviewApproved"]?.Value<bool?>() ?? false;
            var tier = payload?["permissionTier"]?.ToString();

            // requestReview (no reviewApproved) declares the reviewed prefix before the
            // plan pass so the perception warm caches the SAME prefix the main call reads.
            var reviewMode = payload?["reviewMode"]?.Value<bool?>() == true && !reviewApproved;
            return PermissionTierGating.ShouldRunApprovalPlanPass(
                       tier, readOnly, reviewApproved, reviewMode, false, mode)
                ? TurnExecutionPolicy.ApprovalPlanPass
                : TurnExecutionPolicy.Resolve(mode, readOnly);
        }

        /// Every input that selects a prefix: the document type, the billed mode and purpose,
        /// the model, the reasoning effort it resolves to, and the chat, so every chat owns its key.
        internal static string BuildPrewarmKey(
            string docType,
            TurnExecutionPolicy target,
            string modelId,
            string chatId)
            => $"{docType}|{target.BilledModeToken}|{target.Purpose}|{modelId}|"
             + $"{BedrockToolAgentRunner.PrefixReasoningEffort(target, modelId, PlanCache.TryRestore(chatId)?.Plan)}|{chatId}";

        // A selected concept always suppresses a new proposal; otherwise a payload without a
        // permission tier is treated as a legacy client and suppressed too, when so asked.
        internal static bool SuppressConceptProposal(
            JObject payload,
            bool conceptSelected,
            bool treatMissingTierAsLegacy = true)
        {
            if (conceptSelected) return true;
            // An empty tier counts as missing, just like an absent one.
            return treatMissingTierAsLegacy && string.IsNullOrEmpty(payload?["permissionTier"]?.ToString());
        }

        internal static string DeclinedBecause(string reason)
            => "[Prewarm] declined: " + reason + ". The first round of the next turn pays a full cold "
             + "prefix write, so a decline that repeats every turn is the prewarm being dead rather than idle.";

        /// <summary>
        /// Drawings turns never warm the AGENT loop's prefix, so the turn key is not built
        /// for them.
        /// </summary>
        internal static bool PrewarmWarmsTheAgentLoopPrefix(string mode)
            => Vellafen.AddIn.Core.DynamicContext.TurnExecutionPolicy
                   .Resolve(mode, hostReadOnly: false).EffectiveMode
               != Vellafen.AddIn.Core.DynamicContext.EffectiveMode.Drawings;

        /// <summary>
        /// Cancels a prewarm the student just made obsolete. For a mode that warms the agent
        /// loop the key is rebuilt the way the send builds it; when it cannot be derived (no
        /// mode, no model, no open document, or a Drawings mode) a null key is passed on.
        /// </summary>
        internal void CancelInFlightPrewarm(
            string turnMode = null,
            string turnModelId = null,
            JObject turnPayload = null)
        {
            // Without a mode no key is tried, and CancelUnlessWarming receives null.
            var turnPrewarmKey = turnMode is null
                ? null
                : TryBuildTurnKey(turnMode, turnModelId, turnPayload);
            PrefixWarmClaim.Session.CancelUnlessWarming(turnPrewarmKey);
        }

        private string TryBuildTurnKey(string turnMode, string turnModelId, JObject turnPayload)
        {
            // Without a model id the prefix cannot be named, so no key is built.
            if (string.IsNullOrWhiteSpace(turnModelId)) return null;
            try
            {
                var docType = GetActiveDocumentType();
                if (VellafenDocTypes.Is(docType, "Unknown")) return null;
                // The mode is trimmed and lowercased so it keys the same way a send with the same
                // mode would; a blank mode falls back to DrawingsAgentRun.
                var modeKey = string.IsNullOrWhiteSpace(turnMode) ? DrawingsAgentRun : turnMode.Trim().ToLowerInvariant();
                if (!PrewarmWarmsTheAgentLoopPrefix(modeKey)) return null;
                return BuildPrewarmKey(docType, ResolveFirstRoundTarget(modeKey, turnPayload),
                                       turnModelId, ChatIdOf(turnPayload));
            }
            catch { return null; }
        }

        private void HandlePrewarm(BridgeEnvelope envelope)
        {
            var payload = envelope.Payload;
            TriggerPrewarm(BridgeTurnAuthority.For(payload).SelectedModeToken,
                           TurnModelTier.ModelIdFrom(payload), payload);
        }
    }
}
