/*
 * Runs one generate-macro chat turn from the webview envelope to its terminal response, and
 * resumes turns that were held for approval. The envelope's flags set the mode, review and
 * approval state. The service and protected-path checks can refuse the turn before anything is
 * registered. After that, cancellation and in-flight tracking are registered and a
 * GenerateMacroTurn carries state through the quota, opening, planning, execution and verification
 * steps. Each exit, whether success, cancellation, usage limit or error, passes through one
 * finally block that flushes the trace and undoes the registrations. ResumeTurnAsync refuses a
 * stale held turn, or re-enters the same run with the approved start.
 */
using System.Net.Http;
using System.Collections.Concurrent;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Text.Json;
using System.Security.Cryptography;
using Vellafen.AddIn.Core.Governance;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Handles messages sent from the webview to the host, dispatching to the appropriate endpoints.
/// </summary>
public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
{
    /// <summary>
    /// Runs one generate-macro turn from its start to the terminal response.
    /// </summary>
    private async Task RunGenerateMacroTurnAsync(TurnStart start, IWebViewBridge bridge)
    {
        var envelope = start.Envelope;
        var chatId = start.ChatId;
        // The wire mode and the turn policy both come from the envelope, and the policy decides
        // whether the turn is treated as read-only.
        var wireMode = BridgeTurnAuthority.ModeOf(envelope);
        var turnPolicy = BridgeTurnAuthority.For(envelope);
        TurnRecorder.Begin(envelope.RequestId, wireMode);
        _conceptSets.DropExpired();
        // The model id is read here only to cancel a prewarm in flight; it is read again on the
        // next line for the turn itself.
        CancelInFlightPrewarm(wireMode, TurnModelTier.ModelIdFrom(envelope.Payload), envelope.Payload);
        var modelId = TurnModelTier.ModelIdFrom(envelope.Payload);
        // A missing or null flag counts as false, so reviewMode true with reviewApproved absent
        // gives awaitingReview true, while both true gives false.
        var reviewMode = envelope.Payload?["reviewMode"]?.Value<bool?>() ?? false;
        var reviewApproved = envelope.Payload?["reviewApproved"]?.Value<bool?>() ?? false;
        var awaitingReview = reviewMode && !reviewApproved;
        // This is null when the payload has no permissionTier key.
        var permissionTier = envelope.Payload["permissionTier"]?.ToString();
        var readOnly = turnPolicy.IsEffectivelyReadOnly;

        // Everything inside this scope, including the catch and finally work, runs with usage
        // attributed to this chat.
        using (UsageRequestContext.EnterChat(chatId))
        {
            // The turn is opened in memory before any refusal path below, so refused turns go
            // through this step too.
            await OpenTheTurnInMemoryAsync(chatId, envelope.RequestId, start.Request.UserText).ConfigureAwait(false);

            TryInitializeMacroServices();
            // Only the runner and the knowledge base gate the turn; the executor's state is logged
            // but does not block it.
            if (_macroRunnerService == null || _knowledgeBase == null)
            {
                Vellafen.AddIn.Utils.Logger.Error($"Macro services not available. Runner: {_macroRunnerService != null}, KnowledgeBase: {_knowledgeBase != null}, Executor: {_macroExecutor != null}");
                await RefuseTurnAsync(bridge, envelope.RequestId, chatId,
                    "host.solidWorksUnavailable",
                    "Couldn't reach SolidWorks. Make sure a part or assembly is open, then try again.");
                return;
            }

            var attachments = start.Attachments.ToList();
            var hasUploads = attachments.Count > 0;

            // The default token is used because the request's cancellation token is not registered
            // until after this check.
            var hold = await _protectedPaths.ResolveAsync(readOnly, default).ConfigureAwait(false);
            var refusal = hold.Refusal;
            // A refusal returns before cancellation or in-flight registration, so the finally
            // block's cleanup is not needed on this path.
            if (refusal != null)
            {
                await RefuseTurnAsync(bridge, envelope.RequestId, chatId,
                    "agent.protectedPathRefused",
                    refusal,
                    LocalizedPayload.Detail(hold.DocumentPath));
                return;
            }

            // Approval goes through the React flow when a permission tier is supplied or when the
            // protected path needs approval, even without a tier.
            var useReactApproval = !string.IsNullOrEmpty(permissionTier) || hold.RequiresApproval;
            var isApprovalPlanPass = PermissionTierGating.ShouldRunApprovalPlanPass(
                permissionTier, readOnly, reviewApproved, awaitingReview, hold.RequiresApproval, wireMode);
            // The usage-limit read starts now and runs alongside setup; its task is awaited later
            // in the quota step.
            var usageLimitTask = GetUsageLimitAsync(UsageReadBudget.OneAttempt, default);
            var requestCts = RegisterRequestCancellation(envelope.RequestId, out var ct);
            var inflight = RegisterInflightChatRequest(
                envelope.RequestId, chatId, start.Request.UserText, start.UserMessagePersisted, hasUploads);

            Vellafen.AddIn.Utils.Logger.Info($"Bridge: generate-macro received (len={start.Request.ModelText.Length})");

            // A stop can arrive between registration and this point; both registrations are undone
            // and the method returns without sending a response.
            if (ct.IsCancellationRequested)
            {
                Vellafen.AddIn.Utils.Logger.Info($"Bridge: generate-macro {envelope.RequestId} was stopped before the turn started.");
                UnregisterInflightChatRequest(envelope.RequestId, null);
                UnregisterRequestCancellation(envelope.RequestId, requestCts);
                return;
            }

            // Request is the user's request with any approved plan from the payload layered onto
            // it.
            var turn = new GenerateMacroTurn
            {
                Start = start,
                ChatId = chatId,
                Request = ApprovedPlan.Onto(start.Request, envelope.Payload),
                ModelId = modelId,
                Attachments = attachments,
                HasUploads = hasUploads,
                WireMode = wireMode,
                TurnPolicy = turnPolicy,
                UseReactApproval = useReactApproval,
                IsApprovalPlanPass = isApprovalPlanPass
            };
            // The protected pattern and document are kept only when approval is required;
            // otherwise both are empty strings.
            turn.ProtectedPathPattern = hold.RequiresApproval ? hold.Pattern : string.Empty;
            turn.ProtectedPathDocument = hold.RequiresApproval ? hold.DocumentPath : string.Empty;

            try
            {
                StartReadingTheTurn(turn, envelope, ct);

                // A true result means the quota or model step has already dealt with the turn, so
                // the method returns and only the finally block runs.
                if (await TryBlockOnQuotaAndResolveModelAsync(bridge, envelope, turn, usageLimitTask, ct).ConfigureAwait(false))
                    return;

                if (await OpenTheTurnAsync(bridge, envelope, turn, ct).ConfigureAwait(false))
                    return;

                turn.ActiveDocType = GetActiveDocumentType();

                // An approval plan pass stops once the plan is handled, before the API year is
                // resolved or any planning, execution or verification runs.
                if (turn.IsApprovalPlanPass)
                {
                    await HandleApprovalPlanPassAsync(bridge, turn, ct);
                    return;
                }

                // The target API year is resolved from the payload together with the SolidWorks
                // instance taken from the executor.
                turn.MacroApiTargetYear = SolidWorksApiTargetYearResolver.Resolve(envelope.Payload, GetSldWorksFromExecutor());

                // The planning and execution phases return false to end the turn early; the
                // verification result does not gate the response.
                if (!await RunPlanningPhaseAsync(bridge, envelope, turn, ct).ConfigureAwait(false))
                    return;

                if (!await RunExecutionPhaseAsync(bridge, envelope, turn, ct).ConfigureAwait(false))
                    return;

                await RunVerificationPhaseAsync(bridge, envelope, turn, ct).ConfigureAwait(false);

                // Planning corrections are carried into the terminal text before the error flag is
                // resolved and the response is built from it.
                PlanningCorrectionCarry.IntoTerminalText(turn);
                var target = turn.ExecutionTarget;
                var result = turn.ExecutionResult;
                _executionLogger?.LogExecution(result);

                // This flag alone chooses between the error response and the success response; the
                // success builder also receives the agent session and any web sources.
                var hasErrors = ResolveTerminalHasErrors(turn);
                RecordTerminalRunFacts(turn, hasErrors);

                JObject response;
                if (hasErrors)
                {
                    response = await BuildErrorResponseAsync(
                        turn.VerificationSummaryText, target, result, turn.ChatId,
                        envelope.RequestId, turn.TraceId, turn.Findings);
                }
                else
                {
                    response = await BuildSuccessResponseAsync(
                        turn.AgentSession, turn.AgentActionTarget, turn.VerificationSummaryText,
                        turn.VerificationWebSources, target, result, turn.ChatId,
                        envelope.RequestId, turn.TraceId, turn.Findings, turn.PlanHasBlockedStep);
                }

                // The terminal plan is sent before the chat-response message, so it goes out
                // first.
                await SendTerminalPlanAsync(bridge, envelope.RequestId, turn).ConfigureAwait(false);
                await bridge.SendAsync(new BridgeEnvelope
                {
                    Type = "chat-response",
                    RequestId = envelope.RequestId,
                    Payload = response
                });

                Vellafen.AddIn.Utils.Logger.Info($"Bridge: macro generation and execution completed. Success: {result.Success}");
            }
            catch (OperationCanceledException)
            {
                // On cancellation, the deferred user message is saved with its resolved
                // attachments before the cancel is reported to the webview.
                turn.TraceStatusOverride = "cancelled";
                var savedAttachments = ResolveSavedAttachmentsForRequest(envelope.RequestId, chatId, null);
                await TryPersistDeferredUserMessageAsync(envelope.RequestId, savedAttachments).ConfigureAwait(false);
                await HandleUserCancelledRequestAsync(bridge, envelope.RequestId, chatId, null, savedAttachments).ConfigureAwait(false);
            }
            catch (UsageLimitException ex)
            {
                // A usage limit hit at any phase is reported as a limit-reached message rather
                // than a generic failure.
                turn.TraceStatusOverride = "failure";
                await SendLimitReachedAsync(bridge, envelope.RequestId, chatId, ex.Info);
            }
            catch (Exception ex)
            {
                turn.TraceStatusOverride = "failure";
                Vellafen.AddIn.Utils.Logger.Error("Bridge: macro generation error", ex);
                await RefuseTurnAsync(bridge, envelope.RequestId, chatId,
                    "agent.buildFailed",
                    "Something went wrong while building your model. Please try again.");
            }
            finally
            {
                // The trace is flushed on every exit from the try block, using the status override
                // that the catch blocks set.
                FlushAgentPlanningTrace(turn.PlanningTrace, turn.TerminalTraceReceipt, turn.TraceStatusOverride, true);
                // Abandoned-upload cleanup is scheduled while the in-flight entry is still
                // registered, and that entry is unregistered on the next line.
                ScheduleAbandonedUploadCleanup(envelope.RequestId, chatId, inflight);
                UnregisterInflightChatRequest(envelope.RequestId, inflight);
                UnregisterRequestCancellation(envelope.RequestId, requestCts);
            }
        }
    }

    /// <summary>
    /// Settles one held turn and runs it.
    /// </summary>
    private async Task ResumeTurnAsync(
        string requestId,
        IWebViewBridge bridge,
        Func<TurnStart, TurnStart> approve)
    {
        // TryApprove checks the held turn against the current active document; a false result
        // means there is no held turn to settle, so nothing is sent.
        if (!_approvalTurns.TryApprove(
                requestId,
                ActiveDocumentNow(),
                out var start,
                out var stale,
                out var done))
        {
            return;
        }
        // The handle from TryApprove is disposed only after the refusal or the whole resumed run
        // has finished.
        using (done)
        {
            // A stale turn is one whose document changed after it was held.
            if (stale)
            {
                // A stale disk approval is not an invitation to write it.
                await RefuseTurnAsync(
                    bridge,
                    start.RequestId,
                    start.ChatId,
                    "agent.approvalStale",
                    ApprovalStaleTranscript).ConfigureAwait(false);
                // The stored plan for this chat is dropped, so later turns do not reuse a plan
                // approved against the old document.
                _contextPipelineManager?.AgentSessionManager.ForgetThePlan(
                    start.ChatId, "its document changed before it was approved");
                return;
            }

            // The approve delegate rewrites the held start before it goes through the full
            // generate-macro run again.
            await RunGenerateMacroTurnAsync(approve(start), bridge).ConfigureAwait(false);
        }
    }
}
