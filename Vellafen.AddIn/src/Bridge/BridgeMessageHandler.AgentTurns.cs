using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Observability;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Contracts;
using ChatAttachment = Vellafen.Shared.ChatAttachment;
using PersistedAttachmentWire = Vellafen.Shared.PersistedAttachmentWire;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// The steps the chat turn and the model-change turn share: reading the uploads off the request,
    /// opening the turn in the chat's memory, the planner's lookups, the tool-agent planning run and
    /// its trace, the verification phase, and the approvals that resume a parked turn.
    /// </summary>
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>
        /// The files a request carries, in request order: inline entries as sent, chunked entries from
        /// the completed uploads. An upload that never finished is left out and logged.
        /// </summary>
        private List<FileAttachment> ExtractAttachments(JObject? payload)
        {
            var resolved = AttachmentPayloadResolver.Resolve(payload, _attachmentChunkReassembler);
            foreach (var missed in resolved.Missing)
                Logger.Warn($"[Bridge] The attachment '{missed}' did not finish uploading; the turn runs without it.");
            return resolved.Attachments.ToList();
        }

        /// <summary>
        /// The saved attachments as the chat stores them on the user message; null when nothing was saved.
        /// </summary>
        private static List<ChatAttachment>? ToChatAttachments(List<PersistedAttachmentWire>? saved)
        {
            var attachments = saved?
                .Where(attachment => attachment != null && !string.IsNullOrWhiteSpace(attachment.S3Key))
                .Select(attachment => new ChatAttachment
                {
                    S3Key = attachment.S3Key,
                    FileName = attachment.FileName ?? "",
                    ContentType = attachment.ContentType ?? "",
                    SizeBytes = attachment.SizeBytes,
                })
                .ToList();
            return attachments is { Count: > 0 } ? attachments : null;
        }

        /// <summary>
        /// Opens the turn in the chat's agent memory. A chat this process holds no memory of is first
        /// rebuilt from its saved transcript, so the turn continues the conversation the user sees.
        /// </summary>
        private async Task OpenTheTurnInMemoryAsync(string? chatId, string requestId, string userText)
        {
            var pipeline = _contextPipelineManager;
            if (pipeline == null || string.IsNullOrWhiteSpace(chatId)) return;

            var handle = pipeline.GetActiveDocHandle();
            var sessions = pipeline.AgentSessionManager;
            if (!sessions.Remembers(chatId!) && CanPersistFor(chatId))
            {
                try
                {
                    var chat = await _chatPersistence.GetChatAsync(chatId).ConfigureAwait(false);
                    if (chat != null)
                        sessions.Rehydrate(chatId!, handle, chat.Messages, userText ?? string.Empty);
                }
                catch (Exception ex)
                {
                    // The turn still runs; it only starts without the earlier conversation.
                    Logger.Warn($"[Chat] chat {chatId} could not be read back into memory: {ex.Message}");
                }
            }

            sessions.OpenTurn(chatId!, handle, requestId, userText ?? string.Empty);
        }

        /// <summary>
        /// Starts the lookups a plan needs (the company rules and the retrieved document context) so
        /// they run while the request is read; planning awaits them.
        /// </summary>
        private PlannerPreflight StartPlannerPreflight(string userText, CancellationToken ct)
        {
            Task<string?> companyRules = ReadCompanyRulesAsync(ct);
            var pipeline = _contextPipelineManager;
            Task<string?>? documentContext = pipeline is { DocumentContextAvailable: true }
                ? ReadDocumentContextAsync(pipeline, userText, ct)
                : null;
            return new PlannerPreflight(companyRules, documentContext);
        }

        private async Task<string?> ReadCompanyRulesAsync(CancellationToken ct)
        {
            try
            {
                return await GetCompanyRulesTextAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn("[Agent] company rules could not be read; the turn plans without them: " + ex.Message);
                return null;
            }
        }

        private static async Task<string?> ReadDocumentContextAsync(
            ContextPipelineManager pipeline, string userText, CancellationToken ct)
        {
            try
            {
                return await pipeline.GetDocumentContextForMacroAsync(userText, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn("[Agent] document context could not be retrieved; the turn plans without it: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs the tool agent's planning loop for one turn through <see cref="BedrockToolAgentRunner"/>
        /// over the SolidWorks probe tools, streaming its activity to the pane under
        /// <paramref name="requestId"/>. <paramref name="startAtPlanner"/> false is a pass that only
        /// outlines (its trace is labelled as such); a repair attempt keeps the session's uploads.
        /// </summary>
        private async Task<AgentPlanningRunOutcome> RunToolAgentPlanningAsync(
            IWebViewBridge bridge,
            string requestId,
            TurnRequest request,
            string? activeDocType,
            string? modelId,
            int progressSequence,
            TurnExecutionPolicy turnPolicy,
            bool startAtPlanner = true,
            RequestReading? reading = null,
            PlannerPreflight? requirePreflight = null,
            CancellationToken globalCancellationToken = default,
            string? chatId = null,
            JObject? requestPayload = null,
            IReadOnlyList<FileAttachment>? attachments = null,
            bool isRepairAttempt = false)
        {
            var run = new AgentPlanningRunOutcome { TurnPolicy = turnPolicy, ProgressSequence = progressSequence };
            var ct = globalCancellationToken;
            var pipeline = _contextPipelineManager;
            var swApp = GetSldWorksFromExecutor();
            run.ApiTargetYear = SolidWorksApiTargetYearResolver.Resolve(requestPayload, swApp);
            var probeTools = _bedrockChatClient == null ? null : ProbeToolsFor(run.ApiTargetYear, _webSearchClient);
            if (pipeline == null || swApp == null || probeTools == null)
            {
                Logger.Warn("[Agent] planning cannot run: the context pipeline, SolidWorks or the model client is missing.");
                run.Outcome = new FailureOutcome(AgentToolsUnavailable.Transcript);
                return run;
            }

            // The lookups were started with the request; a caller that started none gets them now.
            var preflight = requirePreflight ?? StartPlannerPreflight(request.UserText, ct);
            var companyRules = preflight.CompanyRules == null ? null : await preflight.CompanyRules.ConfigureAwait(false);
            var documentContext = preflight.DocumentContext == null ? null : await preflight.DocumentContext.ConfigureAwait(false);
            run.DocumentContext = documentContext ?? string.Empty;

            var handle = pipeline.GetActiveDocHandle();
            var docId = handle?.Id.ToString("N");
            var baseline = string.IsNullOrWhiteSpace(docId) ? null : pipeline.BaselineCache.Get(docId);
            var session = pipeline.AgentSessionManager.GetOrCreate(
                chatId ?? string.Empty,
                request.UserText,
                handle,
                baseline,
                reading ?? RequestReading.OfABlankRequest(null));
            session.ApiTargetYear = run.ApiTargetYear;
            run.Session = session;

            if (!isRepairAttempt)
            {
                await ApplySessionAttachmentsAsync(
                    session, chatId ?? string.Empty, attachments ?? Array.Empty<FileAttachment>(), swApp,
                    modelId ?? string.Empty, ct).ConfigureAwait(false);
            }

            var runner = new BedrockToolAgentRunner(
                _bedrockChatClient!,
                probeTools,
                new ToolPackRouter(_sessionLevel.Plan),
                modelId,
                run.ApiTargetYear,
                null,
                companyRules,
                this);
            run.Runner = runner;

            var sequence = progressSequence;
            var progress = new AgentProgressSink(
                bridge, requestId, turnPolicy, () => Interlocked.Increment(ref sequence), ct);
            using (AgentTraceContext.Enter(chatId, startAtPlanner ? turnPolicy.SelectedModeToken : "approval-plan", request.ModelText))
            {
                var traceContext = AgentTraceContext.Current;
                run.TraceContext = traceContext;
                session.TraceId = traceContext?.TraceId;
                try
                {
                    run.Outcome = await runner.RunAsync(
                        request,
                        session,
                        progress,
                        activeDocType,
                        turnPolicy.IsEffectivelyReadOnly,
                        false,
                        ct,
                        turnPolicy.SelectedModeToken,
                        SuppressConceptProposal(requestPayload, ConceptTurnPayload.IsSelected(requestPayload)),
                        null,
                        turnPolicy.Purpose).ConfigureAwait(false);
                }
                finally
                {
                    // Everything the run streamed reaches the pane before the caller sends its terminal reply.
                    await progress.DisposeAsync().ConfigureAwait(false);
                    run.PlanShown = progress.ShowedPlan;
                    run.ProgressSequence = Volatile.Read(ref sequence);
                    run.TraceTotalSteps = session.StepCount;
                }
            }

            return run;
        }

        /// <summary>
        /// The chat's agent session for the document in front, opened for this turn's request.
        /// </summary>
        private static AgentSession BeginTheSessionTurn(
            ContextPipelineManager pipeline, string? chatId, string userText, RequestReading reading)
        {
            var handle = pipeline.GetActiveDocHandle();
            var docId = handle?.Id.ToString("N");
            var baseline = string.IsNullOrWhiteSpace(docId) ? null : pipeline.BaselineCache.Get(docId);
            return pipeline.AgentSessionManager.GetOrCreate(chatId ?? string.Empty, userText, handle, baseline, reading);
        }

        /// <summary>
        /// Sends the planning run's trace once. The status the turn ended on wins; otherwise the
        /// verification receipt or the planning outcome decides it.
        /// </summary>
        private void FlushAgentPlanningTrace(
            AgentPlanningRunOutcome? run,
            VerificationReceipt? receipt = null,
            string? statusOverride = null,
            bool turnEnded = false)
        {
            var traceContext = run?.TraceContext;
            if (run == null || traceContext == null || run.TraceFlushed) return;
            run.TraceFlushed = true;
            try
            {
                if (!traceContext.HasPayload) return;
                var outcome = statusOverride
                    ?? (run.Outcome is FailureOutcome failure
                        ? (failure.IsUserCancellation ? "cancelled" : "failure")
                        : receipt != null
                            ? (receipt.IsVerifiedSuccess ? "success" : "failure")
                            : "success");
                var output = run.Outcome switch
                {
                    AnswerOutcome answer => answer.Text,
                    NativeToolOutcome native => native.Summary,
                    PreconditionOutcome precondition => precondition.Guidance,
                    FailureOutcome failed => failed.Reason,
                    _ => null,
                };
                ObservabilityClient.Flush(traceContext.BuildReport(output, outcome, run.TraceTotalSteps));
                if (!turnEnded)
                    Logger.Debug($"[Agent] planning trace {traceContext.TraceId} sent before the turn ended ({outcome}).");
            }
            catch (Exception ex)
            {
                // A trace that cannot be sent never changes the turn.
                Logger.Debug("Planning trace flush failed (ignored): " + ex.Message);
            }
        }

        /// <summary>
        /// Verifies what the execution phase changed. A turn that executed nothing has nothing to verify.
        /// </summary>
        private async Task RunVerificationPhaseAsync(
            IWebViewBridge bridge,
            BridgeEnvelope envelope,
            GenerateMacroTurn turn,
            CancellationToken ct)
        {
            if (turn.ExecutionResult == null || turn.ExecutionTarget == null)
                return;

            ct.ThrowIfCancellationRequested();
            await CompleteMacroVerificationAsync(turn, bridge, envelope, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs a macro the agent emitted, against the document its target names, the way a repair
        /// step runs one: resolve the target, validate, execute, log. The model reads the JSON reply.
        /// </summary>
        async Task<string> IAgentMacroExecutor.RunAgentMacroAsync(
            string vba, AgentActionTarget? target, CancellationToken cancellationToken)
        {
            TryInitializeMacroServices();
            if (_macroRunnerService == null)
                return MacroReply(false, "MACRO_SERVICES_UNAVAILABLE",
                    "SolidWorks is not attached to VELLAFEN, so the macro could not be run.");

            var actionTarget = target ?? new AgentActionTarget();
            actionTarget.TargetScope = AgentTargetScopes.Normalize(actionTarget.TargetScope);
            var executionTarget = ResolveMacroExecutionTargetOnSolidWorksThread(actionTarget);
            if (!string.IsNullOrWhiteSpace(executionTarget.ErrorMessage))
                return MacroReply(false, "TARGET_UNRESOLVED", executionTarget.ErrorMessage);

            var apiYear = SolidWorksApiTargetYearResolver.Resolve(null, GetSldWorksFromExecutor());
            var validation = _macroRunnerService.ValidateMacro(vba, executionTarget.TargetDocumentType, apiYear);
            if (!validation.IsValid)
                return MacroReply(false, "VALIDATION_FAILED",
                    "The macro failed validation: " + string.Join("; ", validation.Errors.Select(e => e.Message)));

            cancellationToken.ThrowIfCancellationRequested();
            var result = await ExecuteMacroForTargetAsync(vba, executionTarget, apiYear).ConfigureAwait(false);
            try { _executionLogger?.LogExecution(result); }
            catch (Exception ex) { Logger.Debug($"Execution log write failed (ignored): {ex.Message}"); }

            return result.Success
                ? MacroReply(true, "EXECUTED", "The macro ran against " + (executionTarget.ComponentName ?? "the active document") + ".")
                : MacroReply(false, result.TimedOut ? "TIMED_OUT" : "EXECUTION_ERROR",
                    "The macro could not be run: " + result.ErrorMessage);
        }

        private static string MacroReply(bool success, string code, string userFacingMessage) =>
            System.Text.Json.JsonSerializer.Serialize(new { success, code, userFacingMessage });

        /// <summary>
        /// The engineer approved the pending action card: the parked turn runs as approved.
        /// </summary>
        private Task HandleApproveActionAsync(BridgeEnvelope envelope, IWebViewBridge bridge) =>
            ResumeTurnAsync(
                envelope.Payload?["requestId"]?.ToString() ?? string.Empty,
                bridge,
                start => start.Approved(start.RequestId));

        /// <summary>
        /// The engineer approved the plan the review pass put up: the parked turn runs as approved.
        /// </summary>
        private Task HandleAgentReviewApprovedAsync(BridgeEnvelope envelope, IWebViewBridge bridge) =>
            ResumeTurnAsync(
                envelope.Payload?["reviewRequestId"]?.ToString() ?? string.Empty,
                bridge,
                start => start.Approved(start.RequestId));
    }
}
