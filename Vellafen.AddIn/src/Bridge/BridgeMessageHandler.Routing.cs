/*
 * Dispatches each message from the web view by its type through one route table, and lazily builds
 * the macro services that the model-driven handlers need. HandleAsync first checks the pending
 * mandatory-update gate, then takes the SolidWorks turn lease. It then refreshes protected paths
 * for routes that change documents and runs the handler, inside a usage-metering scope when the
 * route is billed. Any exception becomes one "error" envelope with the request's id. The remaining
 * static helpers clean agent summary and chat text before it reaches the engineer, and wrap
 * rebuilds and document-type checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Feedback;
using Vellafen.AddIn.Core.Governance;
using Vellafen.AddIn.Core.Lifecycle;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Core.Usage;
using Vellafen.Shared;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>
        /// Returns early when the executor has no SolidWorks application, so every service field
        /// stays null and a later TryInitializeMacroServices call tries again. Exceptions are
        /// logged and swallowed, which can leave some fields assigned and others null; the retry
        /// check covers this because it requires both the runner and the knowledge base.
        /// </summary>
        private void InitializeMacroServices(MacroExecutor macroExecutor)
        {
            var swApp = macroExecutor.SolidWorksApp;
            if (swApp == null)
            {
                Logger.Warn("SldWorks app is null, cannot initialize macro services");
                return;
            }

            try
            {
                // The knowledge base and the macro validator below are both built over
                // ToolRegistry.Shipped, so they agree on which tools exist.
                _knowledgeBase = new RegistryKnowledgeBase(ToolRegistry.Shipped);

                // The protected-path guard reads the active document from the host binding, not from
                // the executor's lazily bound COM reference.
                _protectedPaths.ReadsTheActiveDocumentFrom(() => swApp.IActiveDoc2);

                // The last argument is a delegate rather than a value, so the UI invoke target is
                // looked up from _contextPipelineManager each time it is needed; while that
                // manager is still null the delegate yields null.
                _macroRunnerService = new MacroRunnerService(
                    new MacroValidator(ToolRegistry.Shipped),
                    new MacroStorageService(),
                    macroExecutor,
                    swApp,
                    () => _contextPipelineManager?.GetUiInvokeTarget());

                _executionLogger = new ExecutionLogger();

                Logger.Info("Macro execution services initialized successfully (single-agent generation mode)");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to initialize macro services", ex);
            }
        }

        /// <summary>
        /// Safe to call repeatedly: once both the runner and the knowledge base exist it returns at
        /// once. The execution logger is not part of that check.
        /// </summary>
        public void TryInitializeMacroServices()
        {
            if (_macroRunnerService != null && _knowledgeBase != null)
                return;

            // _macroExecutor is only set once SolidWorks is attached, so until then this only logs
            // and leaves the services unbuilt.
            if (_macroExecutor != null)
            {
                Logger.Info("Attempting to initialize macro services (lazy initialization)");
                InitializeMacroServices(_macroExecutor);
            }
            else
            {
                Logger.Warn("Cannot initialize macro services: SolidWorks has not been attached to the bridge yet");
            }
        }

        /// <summary>
        /// Ordering matters here: update gate, then turn lease, then protected-path refresh, then
        /// the handler. Reordering them would let blocked clicks wait behind a model turn, or let
        /// mutating handlers run against a stale protected-path list.
        /// </summary>
        public async Task HandleAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // An envelope with no type cannot be matched to any route, so it is dropped without a
            // reply.
            if (envelope == null || string.IsNullOrWhiteSpace(envelope.Type))
                return;

            // An unknown type leaves route null. A null route counts as not surviving the update
            // gate, so during a pending update an unknown type gets the blocked error rather than
            // the unknown-type error.
            Routes.TryGetValue(envelope.Type, out var route);

            // The pending-update gate runs before the SolidWorks turn lease: a blocked click must
            // not queue behind an in-flight model turn, and its dedicated error must name the
            // mandatory update instead of surfacing as the connection-loss fallback.
            if (_hostUpdateGate?.IsMandatoryUpdatePending == true && route?.SurvivesMandatoryUpdate != true)
            {
                Logger.Warn($"Bridge: blocking '{envelope.Type}' — mandatory update pending.");
                await SendMandatoryUpdateBlockedAsync(bridge, envelope.RequestId, envelope.Type)
                    .ConfigureAwait(false);
                return;
            }

            // A null lease from the gate ends handling here, with no further reply from this
            // method. The lease is disposed at method exit, so it is still held while the error
            // envelope below is sent.
            using var solidWorksTurn = await SolidWorksTurnGate.EnterAsync(route, envelope, bridge, SendErrorAsync)
                .ConfigureAwait(false);
            if (solidWorksTurn == null)
                return;

            // The error envelope is built in the catch and sent after the try block. If sending it
            // fails, that exception is not caught here and goes to the caller.
            BridgeEnvelope errorEnvelope = null;
            try
            {
                // The refresh runs inside the try block, so a failing refresh is reported as an
                // ordinary error envelope. A null route never refreshes because the
                // null-conditional yields null, not true.
                if (route?.MutatesDocuments == true)
                    await _protectedPaths.RefreshAsync().ConfigureAwait(false);

                if (route == null)
                {
                    await SendErrorAsync(bridge, envelope.RequestId, "host.unknownMessageType",
                        "Unknown message type: " + envelope.Type,
                        new JObject { ["messageType"] = envelope.Type });
                    return;
                }

                // The usage mode is taken from the payload, so one message type may be metered or
                // not depending on its content. A null mode means the handler runs with no usage
                // context.
                var usageMode = route.BilledMode(envelope.Payload);
                if (usageMode == null)
                {
                    await route.Invoke(this, envelope, bridge);
                    return;
                }

                // The usage context covers only the awaited handler; disposing it ends metering
                // before any error envelope is sent.
                using (UsageRequestContext.Enter(usageMode, null))
                    await route.Invoke(this, envelope, bridge);
            }
            catch (Exception ex)
            {
                Logger.Error("Bridge handler error", ex);
                // HostFailure.Of supplies the code, transcript and args for the exception, falling
                // back to the generic code and text given here.
                var failure = HostFailure.Of(ex, "host.unexpectedError", "Something went wrong");
                errorEnvelope = new BridgeEnvelope
                {
                    Type = "error",
                    RequestId = envelope?.RequestId,
                    Payload = LocalizedPayload.Error(failure.Code, failure.Transcript, failure.Args)
                };
            }

            if (errorEnvelope != null)
                await bridge.SendAsync(errorEnvelope);
        }

        /// <summary>
        /// Every error reply goes out as type "error" and carries the original request id, so the
        /// web view can match it to the request that failed. args is optional and defaults to null.
        /// </summary>
        private static Task SendErrorAsync(IWebViewBridge bridge, string requestId, string code, string transcript,
            JObject args = null)
            => bridge.SendAsync(new BridgeEnvelope
            {
                Type = "error",
                RequestId = requestId,
                Payload = LocalizedPayload.Error(code, transcript, args)
            });

        /// <summary>
        /// The factories below differ only in the arguments they pass to BridgeRoute. Route and
        /// Metered differ in the usage mode, and a null mode makes HandleAsync skip metering.
        /// Mutating adds true as the fifth argument, and UpdateWallSurvivor adds true as the
        /// fourth.
        /// </summary>
        private static BridgeRoute Route(string messageType, BridgeRouteInvoker invoke)
            => new BridgeRoute(messageType, invoke, null);

        private static BridgeRoute Metered(string messageType, string usageMode, BridgeRouteInvoker invoke)
            => new BridgeRoute(messageType, invoke, usageMode);

        private static BridgeRoute Mutating(string messageType, BridgeRouteInvoker invoke)
            => new BridgeRoute(messageType, invoke, null, false, true);

        private static BridgeRoute MeteredMutating(string messageType, string usageMode, BridgeRouteInvoker invoke)
            => new BridgeRoute(messageType, invoke, usageMode, false, true);

        private static BridgeRoute UpdateWallSurvivor(string messageType, BridgeRouteInvoker invoke)
            => new BridgeRoute(messageType, invoke, null, true);

        // Adapters for the synchronous, model-free handlers: they run through the single table all the
        // same, so a new flag cannot be missed by leaving a second hand-written path uncovered.
        private static BridgeRoute Sync(string messageType, Action<BridgeMessageHandler, BridgeEnvelope> invoke)
            => new BridgeRoute(messageType,
                (handler, envelope, bridge) => { invoke(handler, envelope); return Task.CompletedTask; },
                null);

        /// <summary>
        /// Because of the with expression, this copies the synchronous route and only sets
        /// SurvivesMandatoryUpdate; the message type and the wrapped invoker stay the same.
        /// </summary>
        private static BridgeRoute SyncUpdateWallSurvivor(string messageType,
            Action<BridgeMessageHandler, BridgeEnvelope> invoke)
            => Sync(messageType, invoke) with { SurvivesMandatoryUpdate = true };

        /// <summary>
        /// Most entries are plain Route calls, so a pending mandatory update blocks them and they
        /// never trigger a protected-path refresh. Only the entries marked with AsSolidWorksTurn
        /// ask for the SolidWorks turn; generate-macro is metered under the DrawingsAgentRun mode,
        /// while the other metered entries use literal mode strings.
        /// </summary>
        private static IEnumerable<BridgeRoute> BuildRoutes() => new[]
        {
            Sync("prewarm", (h, e) => h.HandlePrewarm(e)),
            Metered("chat-message", "ask", (h, e, b) => h.HandleChatMessageAsync(e, b)).AsSolidWorksTurn(),
            MeteredMutating("generate-macro", DrawingsAgentRun, (h, e, b) => h.HandleGenerateMacroAsync(e, b))
                .AsSolidWorksTurn(),
            MeteredMutating("drawing-chat", "drawings",
                (h, e, b) => h.HandleDrawingChatAsync(e, b)).AsSolidWorksTurn(),
            MeteredMutating("drawing-execute", "drawings",
                (h, e, b) => h.HandleDrawingExecuteAsync(e, b)).AsSolidWorksTurn(),
            Route("chat-list", (h, e, b) => h.HandleChatListAsync(e, b)),
            Route("chat-load", (h, e, b) => h.HandleChatLoadAsync(e, b)),
            Route("get-attachment-url", (h, e, b) => h.HandleGetAttachmentUrlAsync(e, b)),
            Route("read-tool-screenshot", (_, e, b) => ToolScreenshotRequest.HandleAsync(e, b)),
            Route("open-document", (h, e, b) => OpenDocumentRequest.HandleAsync(e, b, h.GetSldWorksFromExecutor(), h.SolidWorksThread)),
            Route("attachment-chunk", (h, e, b) => h.HandleAttachmentChunkAsync(e, b)),
            Route("user-feedback", (_, e, _) => HandleUserFeedbackAsync(e)),
            SyncUpdateWallSurvivor("cancel-request", (h, e) => h.HandleCancelRequest(e)),
            Route("pick-reference-files", (h, e, b) => h.HandlePickReferenceFilesAsync(e, b)),
            Route("drawing-browse-template", (h, e, b) => h.HandleDrawingBrowseTemplateAsync(e, b)),
            Route("get-drawing-readiness", (h, e, b) => h.HandleGetDrawingReadinessAsync(e, b)),
            Mutating("drawing-overwrite-response", (h, e, b) => h.HandleDrawingOverwriteResponseAsync(e, b))
                .AsSolidWorksTurn(),
            Mutating("drawing-assembly-save-response",
                (h, e, b) => h.HandleDrawingAssemblySaveResponseAsync(e, b)).AsSolidWorksTurn(),
            Mutating("drawing-standard-answer", (h, e, b) => h.HandleDrawingStandardAnswerAsync(e, b))
                .AsSolidWorksTurn(),
            // The dialog closing must stop owning its document even if the confirm click never lands
            // (window shut first) — so dismissal writes the same outcome the click would have sent.
            Sync("drawing-batch-dismissed",
                (h, e) => h._unfinishedBatches.Dismissed(e.Payload?["continueBatch"]?.ToString())),
            Route("get-indexing-status", (h, _, b) => h.SendIndexingStatusWhenPipelineReadyAsync(b)),
            // Survives even a pending update: without it a rendered pane can never refresh its
            // own update cache, and the Ignore this very UI promises would be unreachable.
            UpdateWallSurvivor("bridge-ready", (h, e, b) => h.HandleBridgeReadyAsync(e, b)),
            SyncUpdateWallSurvivor("pane-checkpoint", (h, e) => h.HandlePaneCheckpoint(e)),
            Route("auth-signout", (h, e, b) => h.HandleAuthSignOutAsync(e, b)),
            Route("auth-signin", (h, e, b) => h.HandleAuthSignInAsync(e, b)),
            Route("auth-signin-browser", (h, e, b) => h.HandleAuthSignInBrowserAsync(e, b)),
            Route("auth-mfa", (h, e, b) => h.HandleAuthMfaAsync(e, b)),
            Route("auth-restore", (h, e, b) => h.HandleAuthRestoreAsync(e, b)),
            Sync("auth-forgot", (h, _) => h.OpenSiteRelative(ForgotPasswordPath)),
            Sync("auth-open-site", (h, e) => h.OpenSiteRelative(e.Payload?["path"]?.ToString() ?? DashboardPath)),
            UpdateWallSurvivor("get-account-status", (h, e, b) => h.SendAccountStatusAsync(b, e.RequestId)),
            UpdateWallSurvivor("save-settings", (h, e, b) => h.HandleSaveSettingsAsync(e, b)),
            UpdateWallSurvivor("recheck-updates", (h, e, b) => h.HandleRecheckUpdatesAsync(e, b)),
            Route("save-model-preference", (h, e, _) => h.HandleSaveModelPreferenceAsync(e)),
            Route("modeling-standards-load", (h, e, b) => h.HandleModelingStandardsLoadAsync(b, e)),
            Route("modeling-standards-save", (h, e, b) => h.HandleModelingStandardsSaveAsync(b, e)),
            Route("drawing-instructions-load", (h, e, b) => h.HandleDrawingInstructionsLoadAsync(b, e)),
            Route("drawing-instructions-save", (h, e, b) => h.HandleDrawingInstructionsSaveAsync(b, e)),
            Route("settings-standards-list", (h, e, b) => h.HandleSettingsStandardsListAsync(e, b)),
            Route("settings-standard-create", (h, e, b) => h.HandleSettingsStandardCreateAsync(e, b)),
            Route("settings-standard-rename", (h, e, b) => h.HandleSettingsStandardRenameAsync(e, b)),
            Route("settings-standard-delete", (h, e, b) => h.HandleSettingsStandardDeleteAsync(e, b)),
            Route("settings-standard-activate", (h, e, b) => h.HandleSettingsStandardActivateAsync(e, b)),
            Route("settings-standard-deactivate", (h, e, b) => h.HandleSettingsStandardDeactivateAsync(e, b)),
            Route("settings-standard-survey-references",
                (h, e, b) => h.HandleSettingsStandardSurveyReferencesAsync(e, b)),
            Route("settings-standard-commit-references",
                (h, e, b) => h.HandleSettingsStandardCommitReferencesAsync(e,
                    SettingsLearnBridge.For(b, e.RequestId))),
            Route("settings-standard-retry-reference",
                (h, e, b) => h.HandleSettingsStandardRetryReferenceAsync(e,
                    SettingsLearnBridge.For(b, e.RequestId))),
            Route("settings-standard-type-references",
                (h, e, b) => h.TypeSettling.TypeReferencesAsync(e, b)),
            Route("settings-standard-settle-types",
                (h, e, b) => h.TypeSettling.SettleTypesAsync(e, b)),
            Route("settings-artifacts-list", (h, e, b) => h.HandleSettingsArtifactsListAsync(e, b)),
            Route("settings-template-upload", (h, e, b) => h.HandleSettingsTemplateUploadAsync(e, b)),
            Route("settings-template-select", (h, e, b) => h.HandleSettingsTemplateSelectAsync(e, b)),
            Route("settings-artifact-delete", (h, e, b) => h.HandleSettingsArtifactDeleteAsync(e, b)),
            Route("settings-standard-rules-list",
                (h, e, b) => new DrawingRuleBridge(h.Standards()).RespondAsync(e, b)),
            Mutating("agent-review-approved", (h, e, b) => h.HandleAgentReviewApprovedAsync(e, b))
                .AsSolidWorksTurn(),
            Route("agent-review-rejected",
                (h, e, _) => h.HandleApprovalDeniedAsync(e.Payload?["reviewRequestId"]?.ToString())),
            Mutating("approve-action", (h, e, b) => h.HandleApproveActionAsync(e, b)).AsSolidWorksTurn(),
            Route("deny-action",
                (h, e, _) => h.HandleApprovalDeniedAsync(e.Payload?["requestId"]?.ToString())),
            Mutating("select-concept", (h, e, b) => h.HandleSelectConceptAsync(e, b)).AsSolidWorksTurn(),
            Route("dismiss-concepts", (h, e, b) => h.HandleDismissConceptsAsync(e, b)),
            SyncUpdateWallSurvivor("open-installer-url", (h, _) => h.HandleOpenInstallerUrl()),
            // Survives an already-pending mandatory update, like plugin-update below: an operator
            // who wants out while an update is going must be able to reach uninstall.
            UpdateWallSurvivor("begin-uninstall", async (_, e, b) =>
            {
                // A missing payload or a missing removeContent key gives null, which becomes
                // false. A value that ToObject cannot turn into a bool throws, and HandleAsync
                // turns that into a generic error envelope.
                var removeContent = e.Payload?["removeContent"]?.ToObject<bool>();
                UninstallProgress progress = UninstallRequest.Begin(removeContent ?? false);

                // The two checks are independent, so a single request can get two error envelopes
                // with the same request id. When both steps succeed, nothing is sent.
                if (!progress.DataFullyRemoved)
                {
                    await SendErrorAsync(b, e.RequestId, "uninstall.dataNotFullyRemoved",
                        progress.UnremovedItems,
                        LocalizedPayload.Detail(progress.UnremovedItems)).ConfigureAwait(false);
                }

                if (!progress.AppsListOpened)
                {
                    await SendErrorAsync(b, e.RequestId, "uninstall.appsListDidNotOpen",
                        "The Windows installed-apps list did not open. Remove VELLAFEN from " +
                        "Settings > Apps to finish uninstalling.").ConfigureAwait(false);
                }
            }),
            UpdateWallSurvivor("start-plugin-update",
                (h, e, b) => h.HandleStartPluginUpdateAsync(e, b)),
            UpdateWallSurvivor("apply-plugin-update",
                (h, e, b) => h.HandleApplyPluginUpdateAsync(e, b)),
            UpdateWallSurvivor("check-unsaved-documents",
                (h, e, b) => UnsavedWorkRequest.HandleAsync(
                    e, b, h.GetSldWorksFromExecutor(), h.SolidWorksThread)),
        };

        /// <summary>
        /// Blank or whitespace-only input gives an empty string without calling the presenter;
        /// anything else is formatted with the flag set to true.
        /// </summary>
        private static string FormatCompletionSummary(string summary)
        {
            if (string.IsNullOrWhiteSpace(summary))
                return string.Empty;

            return AgentResultPresenter.FormatFinalSummary(summary, true);
        }

        /// <summary>
        /// The prefix test ignores case and leading whitespace, so "  error: Part not found"
        /// becomes "Part not found". Text without the prefix is returned exactly as given, leading
        /// whitespace included.
        /// </summary>
        private static string StripLeadingErrorPrefix(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            var trimmed = text.TrimStart();
            if (trimmed.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
                return trimmed.Substring("Error:".Length).TrimStart();

            return text;
        }

        /// <summary>
        /// Edits the payload in place. The payload is left untouched when text is missing or is not
        /// a JSON string. Otherwise text is always replaced with the sanitized text returned by
        /// ModeHandoff.Take. handoffProposed is set only when a handoff was proposed and
        /// handoffMode equals DrawingsAgentRun; it is never set to false.
        /// </summary>
        internal static void SealEngineerFacingChatPayload(JObject payload)
        {
            if (payload == null)
                return;

            var textToken = payload["text"];
            if (textToken == null || textToken.Type != JTokenType.String)
                return;

            var taken = ModeHandoff.Take(textToken.Value<string>());
            if (taken.Proposed && payload["handoffMode"]?.Value<string>() == DrawingsAgentRun)
                payload["handoffProposed"] = true;

            payload["text"] = EngineerFacingChatSanitizer.Sanitize(taken.Text);
        }

        /// <summary>
        /// Matching runs on the trimmed, lowercased text. "Build this please" matches through
        /// "build" followed by "this", and "make from the sketch" matches through "from the".
        /// "Model the assembly" does not match, because after "the" only part, drawing, model or
        /// sketch are accepted.
        /// </summary>
        private static bool LooksLikeBuildFromAttachmentRequest(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var t = text.Trim().ToLowerInvariant();

            var imperativeBuild = Regex.IsMatch(
                t,
                @"\b(build|recreate|reproduce|model|make)\b\s+(this|it|that|the\s+(part|drawing|model|sketch)|from\s+(this|the))",
                RegexOptions.CultureInvariant);
            if (!imperativeBuild)
                imperativeBuild = t is "build this" or "build it" or "build that" or "make this" or "model this";

            return imperativeBuild;
        }

        /// <summary>
        /// Removes internal action JSON first, then collapses whitespace. It throws, naming the
        /// field, when nothing readable is left or when the remaining text still contains macro
        /// code, so callers never get code passed off as a summary.
        /// </summary>
        private static string RequireSummary(string summary, string fieldName)
        {
            var withoutInternalJson = StripInternalActionJson(summary ?? string.Empty);
            var normalized = CollapseSummaryText(withoutInternalJson);
            if (!string.IsNullOrWhiteSpace(normalized) && !AgentResponseParser.ContainsMacroCode(normalized))
                return normalized;

            throw new InvalidOperationException("Missing or invalid required field: " + fieldName);
        }

        /// <summary>
        /// Does nothing when either argument is null. Otherwise it passes the target's component
        /// id, component name and sketch feature name on to the session memory.
        /// </summary>
        private static void RegisterModifiedEntitiesFromAction(AgentSession session, AgentActionTarget target)
        {
            if (session == null || target == null)
                return;

            session.Memory.RegisterModified(
                target.ComponentPid,
                target.ComponentName,
                target.SketchFeatureName);
        }

        /// <summary>
        /// Each agent session tied to the chat keeps at most as many user turns as the UI had
        /// before the edit. For example, 5 UI turns against 3 stored turns keeps 3, so nothing is
        /// cut. The conversation-branch artifacts are reset for every session, even when nothing
        /// was truncated.
        /// </summary>
        private void TruncateAgentHistoryForEdit(string chatId, int userTurnsBeforeEdit)
        {
            var sessions = _contextPipelineManager?.AgentSessionManager;
            if (sessions == null)
                return;

            foreach (var session in sessions.GetSessionsForChat(chatId))
            {
                var bedrockUserTurns = session.Memory.CountUserTextTurns();
                var keepUserTurns = Math.Min(userTurnsBeforeEdit, bedrockUserTurns);
                var truncated = session.Memory.TruncateBeforeUserTurn(keepUserTurns);
                if (truncated > 0)
                {
                    Logger.Info(
                        $"[ChatEdit] Truncated {truncated} message(s) from agent history for chat {chatId} " +
                        $"(uiUserTurnsBeforeEdit={userTurnsBeforeEdit}, bedrockUserTurns={bedrockUserTurns}, kept={keepUserTurns}).");
                }

                session.ResetConversationBranchArtifacts("chat-user-message-edited");
            }
        }

        /// <summary>
        /// For example, "a\t\t b  \r\n\r\n\r\n\r\nc" becomes "a\t\t b  \n\n\n\nc", then "a b
        /// \n\n\n\nc" once the space and tab runs collapse, then "a b\n\n\n\nc" once trailing
        /// spaces are dropped, and finally "a b\n\nc". The space and tab pattern never touches
        /// newlines, so line breaks survive.
        /// </summary>
        private static string CollapseSummaryText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            normalized = Regex.Replace(normalized, @"[ \t]+", " ");
            normalized = Regex.Replace(normalized, @" +\n", "\n");
            normalized = Regex.Replace(normalized, @"\n{3,}", "\n\n");
            return normalized;
        }

        /// <summary>
        /// The lazy match ends at the first closing fence, so two fenced blocks are removed
        /// separately and the prose between them is kept. A fence that is never closed does not
        /// match and stays in the text. Blank-line runs left by the removals are collapsed, and the
        /// result is trimmed.
        /// </summary>
        private static string StripInternalActionJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            // Engineer-facing chat carries no JSON envelope — strip only an explicit ```json fence,
            // and the only envelopes the coordinator's own dispatch could still have attached.
            // Never a balanced-scan that deletes prose spanning an unmatched quote.
            var withoutFencedJson = Regex.Replace(
                text,
                @"```\s*json\s*[\s\S]*?```",
                string.Empty,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return Regex.Replace(AgentResponseParser.StripActionJsonRegions(withoutFencedJson), @"\n{3,}", "\n\n", RegexOptions.CultureInvariant).Trim();
        }

        /// <summary>
        /// Returns false without logging for a null document. Both a false result from EditRebuild3
        /// and a thrown exception are logged as warnings and returned as false, so callers only
        /// ever see a bool.
        /// </summary>
        private static bool SafeRebuildDocument(IModelDoc2 document)
        {
            if (document == null)
                return false;

            try
            {
                var rebuilt = document.EditRebuild3();
                if (!rebuilt)
                    Logger.Warn("SolidWorks rebuild returned false for document: " + SafeGetDocumentTitle(document));
                return rebuilt;
            }
            catch (Exception ex)
            {
                Logger.Warn("SolidWorks rebuild failed for document: " + SafeGetDocumentTitle(document) + " - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A null document gives a null type, and that null is never equal to the assembly
        /// constant, so the method returns false.
        /// </summary>
        private static bool IsAssemblyDoc(IModelDoc2 document)
        {
            var docType = document is null ? (int?)null : ComInteropHelpers.SwDocumentType(document);
            return docType == (int)swDocumentTypes_e.swDocASSEMBLY;
        }
    }
}
