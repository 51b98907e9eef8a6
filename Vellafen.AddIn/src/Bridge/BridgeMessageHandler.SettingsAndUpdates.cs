using Vellafen.AddIn.Core.SolidWorksAutomation;
using System.Collections.Concurrent;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.Version;
using Vellafen.Shared;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xarial.XCad.SolidWorks;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>Runs a background prefix warm under a session claim for <paramref name="key"/>, or declines when the key is already claimed.</summary>
        internal static Task WarmUnderClaim(string key, string warmedMode, string? chatId, string modelId,
                                            Func<CancellationToken, Task<WarmedPrefix>> warm)
        {
            // The claim lifetime follows the model's stable-prefix lifetime, so a key stays
            // claimed about as long as the warmed cache entry lives and duplicate warms are
            // declined meanwhile.
            var claim = PrefixWarmClaim.Session.TryClaim(key,
                new PromptCachingStrategy(ModelCatalog.ResolveOrDefault(modelId)).StablePrefixLifetime,
                out var refusal);
            // A null claim means another warm holds this key or the claim was refused; nothing is
            // started and the reason is only logged.
            if (claim == null)
            {
                Logger.Info(DeclinedBecause(refusal));
                return Task.CompletedTask;
            }

            Logger.Info($"[Prewarm] claimed key='{key}'");
            // The warm runs on the thread pool and the returned task is not awaited by the
            // trigger, so a slow warm never delays message handling.
            return Task.Run(async () =>
            {
                // The usage scope bills the warm under the mode it warms for, not the mode the
                // pane reported.
                using var chatScope = UsageRequestContext.Enter(warmedMode, chatId, null);
                WarmedPrefix? landed = null;
                try
                {
                    // Failures are logged at debug level and swallowed, since a warm is
                    // speculative and the first real round works without it.
                    landed = await warm(claim.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Debug($"[Prewarm] background warm failed ({ex.GetType().Name}): {ex.Message}");
                }
                finally
                {
                    // Released in finally so the key is freed on success, failure or cancellation;
                    // landed stays null unless the warm returned a prefix.
                    PrefixWarmClaim.Session.Release(claim, landed);
                }
            });
        }

        /// <summary>Returns why a prewarm must not be sent now, or null when it may.</summary>
        internal string? PrewarmRefusal(string mode, string? modelId, string? chatId, AgentSessionManager? sessions)
        {
            if (string.IsNullOrWhiteSpace(modelId))
                return "no model reported by the webview yet";
            // Any entry in the cancellation map means a request is running; a warm is refused
            // rather than racing it.
            if (!_requestCancellations.IsEmpty)
                return "a turn is running, and a warm sent beside it races the rounds that already read the chat's own requests";
            // A chat the session manager still remembers resends its own cached history and tools
            // on its next round, so a warm built for a fresh conversation would not match that
            // prefix.
            if (chatId != null && sessions?.Remembers(chatId) == true)
                return $"chat '{chatId}' is still live in memory, so its next first round sends the history, the carried instructions and the loaded tools of its own last request, which that request already cached and a warm composed for a new conversation does not carry";
            // Only a catalog row that explicitly sets PrewarmShortensFirstToken to true may be
            // warmed; a missing row or missing capability refuses.
            if (ModelCatalog.CapabilitiesOf(modelId)?.PrewarmShortensFirstToken != true)
                return $"row '{modelId}' does not state that a warmed prefix shortens its first token, and a warm the first round reads still bills the prefix once more than sending the round cold";
            if (!PrewarmWarmsTheAgentLoopPrefix(mode))
                return $"mode '{mode}' does not run the agent-loop prefix";
            // A blank plan skips this check, so the warm is only refused when a known plan
            // excludes the mode.
            if (!string.IsNullOrWhiteSpace(_sessionLevel.Plan) && !ModeEntitlements.AllowsPlan(mode, _sessionLevel.Plan))
                return $"plan '{_sessionLevel.Plan}' does not include mode '{mode}', so the gateway refuses the first " +
                       "round and a warm for it is a request that can only fail";
            // Sign-in is checked last; every earlier refusal is cheaper and gives a more specific
            // reason in the log.
            if (!UserAuthService.IsSignedIn)
                return "nobody is signed in — speculative work never runs without credentials, because it cannot succeed and every attempt is a failed request";
            return null;
        }

        /// <summary>Starts a background warm of the first round's prompt prefix when nothing refuses it.</summary>
        private void TriggerPrewarm(string mode, string modelId, JObject payload)
        {
            // Every step is guarded because a prewarm is optional; any exception is logged and the
            // triggering message proceeds as normal.
            try
            {
                var chatId = ChatIdOf(payload);
                var refusal = PrewarmRefusal(mode, modelId, chatId, _contextPipelineManager?.AgentSessionManager);
                if (refusal != null)
                {
                    Logger.Info(DeclinedBecause(refusal));
                    return;
                }

                var swApp = GetSldWorksFromExecutor();
                if (swApp == null)
                {
                    Logger.Info(DeclinedBecause("SolidWorks is not reachable from the executor"));
                    return;
                }

                var docType = GetActiveDocumentType();
                // Only an unreadable document type refuses; no open document still yields a
                // readable type and is warmed.
                if (VellafenDocTypes.Is(docType, "Unknown"))
                {
                    Logger.Info(DeclinedBecause("the active document type could not be read, so the tool array this warm would send is unknown. An empty SolidWorks is warmable and IS warmed — only an unreadable one is not"));
                    return;
                }

                var target = ResolveFirstRoundTarget(mode, payload);
                // The key combines document type, first-round target, model and chat, so a change
                // in any of them allows a new warm.
                WarmUnderClaim(BuildPrewarmKey(docType, target, modelId, chatId), target.BilledModeToken, chatId, modelId,
                    async token =>
                    {
                        var apiTargetYear = SolidWorksApiTargetYearResolver.Resolve(payload, swApp);
                        var companyRules = await GetCompanyRulesTextAsync(token).ConfigureAwait(false);
                        var runner = new BedrockToolAgentRunner(_bedrockChatClient, PrewarmToolExecutor.Instance,
                            new ToolPackRouter(_sessionLevel.Plan), modelId, apiTargetYear, null, companyRules, null);
                        return await runner.PrewarmAsync(docType, target, token, PlanCache.TryRestore(chatId)?.Plan).ConfigureAwait(false);
                    });
            }
            catch (Exception ex)
            {
                Logger.Debug($"[Prewarm] dispatch skipped ({ex.GetType().Name}): {ex.Message}");
            }
        }

        private async Task HandleRecheckUpdatesAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // With no update gate the outcome is reported as Unavailable instead of failing the
            // request.
            var outcome = await (_hostUpdateGate?.RequestVersionRecheck()
                ?? Task.FromResult(VersionCheckService.CheckOutcome.Unavailable)).ConfigureAwait(false);
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "recheck-updates-result",
                RequestId = envelope.RequestId,
                Payload = new JObject
                {
                    ["outcome"] = outcome.ToString(),
                    ["runningVersion"] = VersionCheckService.RunningVersion.ToString(),
                },
            });
        }

        private async Task HandleSaveSettingsAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var reply = new JObject();
            var known = ExtractKnownSettings(envelope.Payload);
            // Captured before the save because saving settings can change the selected
            // environment; comparing after the reply decides whether the session must be rebound.
            var environmentBefore = VellafenApiBase.SelectedEnvironment;
            // An empty filtered set means the payload held none of the known keys; the server is
            // not called.
            if (known.Count == 0)
            {
                reply["success"] = false;
                reply["error"] = "No recognized settings to save.";
            }
            else
            {
                var outcome = await _authService.UpdatePreferencesAsync(known).ConfigureAwait(false);
                if (outcome.Settings != null)
                {
                    RememberAccountSettings(outcome.Settings);
                    reply["success"] = true;
                    reply["settings"] = outcome.Settings.ToJson();
                }
                else
                {
                    reply["success"] = false;
                    reply["error"] = outcome.Error ?? "Could not save settings.";
                    // A lost session is flagged so the follow-up below clears the pane's account.
                    if (outcome.SessionLost) reply["signedOut"] = true;
                }
            }

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "settings-result",
                RequestId = envelope.RequestId,
                Payload = reply
            });

            // The pane applies a settings-result's fields to its account regardless of
            // its error text — rewriting whatever auth-result just drew — so a revoked
            // account is cleared here rather than left believed until the next refresh.
            if ((bool?)reply["signedOut"] == true)
            {
                await SendAuthResultAsync(bridge, null, false, (string?)reply["error"]).ConfigureAwait(false);
            }
            else if (!string.Equals(environmentBefore, VellafenApiBase.SelectedEnvironment, StringComparison.Ordinal))
            {
                await RebindToSelectedEnvironmentAsync(bridge, environmentBefore).ConfigureAwait(false);
            }
        }

        /// <summary>Switches the live session over to the environment the host has just selected.</summary>
        private async Task RebindToSelectedEnvironmentAsync(IWebViewBridge bridge, string environmentBefore)
        {
            var environment = VellafenApiBase.SelectedEnvironment;
            Logger.Info($"BridgeMessageHandler: rebinding the session to the {environment} environment.");
            VellafenTelemetry.Emit("update_ops", TelemetryLevel.Info,
                $"environment switched: {environmentBefore} -> {environment}",
                new { from = environmentBefore, to = environment, version = VersionCheckService.RunningVersion.ToString(), channel = VersionCheckService.RunningChannel });

            var profile = await _authService.GetProfileAsync().ConfigureAwait(false);
            if (profile == null)
            {
                Logger.Warn($"BridgeMessageHandler: the {environment} environment did not answer with a profile; the pane keeps the previous account view until the next refresh.");
                return;
            }
            await SendAuthResultAsync(bridge, null, true, null, null, profile).ConfigureAwait(false);
        }

        /// <summary>
        /// Stores the level the user picked in the pane as the account's preferred tier, and remembers it for the session.
        /// </summary>
        private async Task HandleSaveModelPreferenceAsync(BridgeEnvelope envelope)
        {
            var tier = envelope.Payload?["tier"]?.ToString() ?? "";
            var before = _sessionLevel.TierToken ?? "unset";
            var after = await _authService.SetPreferredTierAsync(tier).ConfigureAwait(false);
            // A null result means the server did not store the tier; the session level is left
            // unchanged so it keeps matching the account.
            if (after == null)
            {
                Logger.Warn($"[Level] the pane chose level '{tier}' and the server did not store it; the account " +
                            $"keeps '{before}' for side hops and other devices.");
                return;
            }
            RememberSessionLevel(after, null);
            Logger.Info($"[Level] preferred level stored: {before} -> {after}");
        }

        /// <summary>Keeps only the keys the host recognizes and is willing to persist.</summary>
        private static JObject ExtractKnownSettings(JObject? payload)
        {
            var result = new JObject();
            if (payload == null) return result;
            foreach (var key in UserAccountSettings.Keys)
            {
                var token = payload[key];
                // Deep-cloned so the stored settings do not share tokens with the incoming
                // payload.
                if (token != null) result[key] = token.DeepClone();
            }
            return result;
        }

        /// <summary>Stages the partial assistant text on the chat's sessions, for the next <see cref="ConsumeStagedStopDisplayText"/>.</summary>
        private void StageStopDisplayText(string? chatId, string partialAssistantText)
        {
            // Blank text is not staged, so a later consume falls back to the placeholder row
            // instead of an empty one.
            if (string.IsNullOrWhiteSpace(partialAssistantText))
                return;

            var text = partialAssistantText.Trim();
            if (text.Length == 0)
                return;

            if (!string.IsNullOrWhiteSpace(chatId))
            {
                var sessions = _contextPipelineManager?.AgentSessionManager
                    .GetSessionsForChat(chatId)
                    ?? Array.Empty<AgentSession>();
                // The same text is staged on every session of the chat; the first one consumed
                // clears only that session's copy.
                foreach (var session in sessions)
                    session.PendingStopDisplayText = text;
            }
        }

        /// <summary>Commits the assistant row for a user-stopped request, with a placeholder when nothing was produced.</summary>
        private Task PersistStoppedAssistantAsync(string? chatId, string? requestId, string? partialAssistantText) =>
            PersistAssistantTurnAsync(
                chatId,
                requestId,
                string.IsNullOrWhiteSpace(partialAssistantText)
                    ? "(Stopped before a response was produced.)"
                    : partialAssistantText.Trim(),
                "request-cancelled");

        private string? ConsumeStagedStopDisplayText(string? chatId)
        {
            if (string.IsNullOrWhiteSpace(chatId))
                return null;

            string? result = null;
            foreach (var session in _contextPipelineManager?.AgentSessionManager.GetSessionsForChat(chatId)
                ?? Array.Empty<AgentSession>())
            {
                // Returns the first non-blank staged text and clears it, so a second stop on the
                // same chat does not reuse it.
                if (string.IsNullOrWhiteSpace(session.PendingStopDisplayText))
                    continue;
                result = session.PendingStopDisplayText.Trim();
                session.PendingStopDisplayText = null;
                break;
            }

            return result;
        }

        private async Task HandleUserCancelledRequestAsync(
            IWebViewBridge bridge,
            string? requestId,
            string? chatId,
            string? partialAssistantText,
            List<PersistedAttachmentWire>? savedAttachments = null)
        {
            // The user message was deferred at request intake, so it does not exist in
            // the transcript yet. A generator streams its partial text before checking
            // for cancellation, which would otherwise commit the assistant half of the
            // turn through the fallback below with no question half to precede it.
            var resolvedAttachments = ResolveSavedAttachmentsForRequest(requestId, chatId, savedAttachments);
            // The user message was deferred at intake and must be written before any assistant
            // row, or the transcript would hold an answer with no question above it.
            await TryPersistDeferredUserMessageAsync(requestId, resolvedAttachments).ConfigureAwait(false);

            // Prefer the partial text the caller passed; else the text handed to StageStopDisplayText.
            partialAssistantText ??= ConsumeStagedStopDisplayText(chatId);

            // Always commit an assistant row so the user is not left below a stuck/empty message.
            await PersistStoppedAssistantAsync(chatId, requestId, partialAssistantText).ConfigureAwait(false);

            await SendRequestCancelledAsync(bridge, requestId).ConfigureAwait(false);
        }

        /// <summary>Delivers the engineer-facing answer and commits the matching transcript row for one failed request.</summary>
        private async Task HandleFailureOutcomeAsync(FailureOutcome failure, string? chatId, IWebViewBridge bridge,
                                                     string requestId, string? traceId, string? hostCode = null)
        {
            // A user stop is settled as a cancellation, not as a failure, and writes no failure
            // row.
            if (failure.IsUserCancellation)
            {
                await HandleUserCancelledRequestAsync(bridge, requestId, chatId, failure.PartialAssistantText, failure.SavedAttachments).ConfigureAwait(false);
                return;
            }

            var usageLimit = failure.UsageLimit;
            // A usage limit gets its own limit message in place of the generic failure reply and
            // transcript row.
            if (usageLimit != null)
            {
                await SendLimitReachedAsync(bridge, requestId, chatId, usageLimit).ConfigureAwait(false);
                return;
            }

            var reply = FailureReply.For(failure, PlanningIncomplete, hostCode);
            var failPayload = reply.Payload;
            // Sealed before persisting so the stored row and the sent reply carry the same
            // payload.
            SealEngineerFacingChatPayload(failPayload);
            await PersistAssistantTurnAsync(chatId, requestId, reply.Transcript,
                "chat-response", failPayload, traceId).ConfigureAwait(false);

            // The chat title is only refreshed for chats that can be persisted.
            if (CanPersistFor(chatId))
                TryUpdateChatSummaryAsync(chatId, TitleMoment.AfterAFailure);

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-response",
                RequestId = requestId,
                Payload = failPayload,
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Relays one user-submitted feedback report to the platform for triage.
        /// </summary>
        private static Task<bool> HandleUserFeedbackAsync(BridgeEnvelope envelope)
        {
            var payload = envelope.Payload ?? new JObject();
            var runningVersion = VersionCheckService.RunningVersion.ToString();

            // The host stamps the release it is a part of where the pane left it blank.
            if (IsBlankToken(payload["appVersion"]))
                payload["appVersion"] = runningVersion;
            if (payload["metadata"] is JObject meta && IsBlankToken(meta["appVersion"]))
                meta["appVersion"] = runningVersion;

            // Likewise the moment the report was received.
            if (IsBlankToken(payload["receivedAt"]))
                payload["receivedAt"] = DateTimeOffset.UtcNow.ToString("o");

            return VellafenTelemetry.UserFeedbackAsync(payload);
        }

        /// <summary>Answers the pane's readiness signal with the running build, so a pane that loaded after the host's own version broadcast can learn the build for itself.</summary>
        private async Task HandleBridgeReadyAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // Tells the update gate the pane is up before the acknowledgement, so a pending update
            // notice can follow it.
            _hostUpdateGate?.NotifyHostUiReady();

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "bridge-ready-ack",
                RequestId = envelope.RequestId,
                Payload = new JObject
                {
                    ["pluginVersion"] = VersionCheckService.RunningVersion.ToString(),
                    // The channel this build came from.
                    ["buildChannel"] = VersionCheckService.RunningChannel
                }
            }).ConfigureAwait(false);

            // Notices about batches left unfinished in a prior session are sent after the
            // acknowledgement, so the pane already knows the build.
            await PriorSessionNotices.SendAsync(bridge, _unfinishedBatches).ConfigureAwait(false);

            // Started BEFORE the index status is sent, and awaited after it.
            var recovered = SendPaneRecoveredAsync(bridge);
            await SendIndexingStatusWhenPipelineReadyAsync(bridge).ConfigureAwait(false);
            await recovered.ConfigureAwait(false);
        }

        public async Task SendUpdateRequiredAsync(IWebViewBridge bridge, string latestVersion, string? installerUrl)
        {
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "update-required",
                RequestId = null,
                Payload = JObject.FromObject(new { latestVersion, installerUrl }),
            });
        }

        public async Task SendUpdateAvailableAsync(IWebViewBridge bridge, string latestVersion, UpdateSeverity severity, string channel)
        {
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "update-available",
                RequestId = null,
                Payload = JObject.FromObject(new { latestVersion, severity = UpdateAdvisory.Wire(severity), channel }),
            });
        }

        /// <summary>Tells the pane that the mandatory-update wall is released.</summary>
        public async Task SendUpdateWallReleasedAsync(IWebViewBridge bridge)
        {
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "update-wall-released",
                RequestId = null,
                Payload = new JObject(),
            });
        }

        // Step one of the in-host update. Runs the SHA-256-verified download and reports
        // progress so the pane can explain a minute of activity. Deliberately does not stop
        // the add-in or SolidWorks — either would close the pane this explanation is delivered through.
        private async Task HandleStartPluginUpdateAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var trusted = _hostUpdateGate?.TrustedUpdateInfo;
            var installerUrl = trusted?.InstallerUrl ?? "";
            var expectedSha256 = trusted?.InstallerSha256 ?? "";

            // Both the URL and the expected hash come only from the gate's trusted update info;
            // without either the download is not attempted.
            if (string.IsNullOrWhiteSpace(installerUrl) || string.IsNullOrWhiteSpace(expectedSha256))
            {
                await SendUpdateErrorAsync(bridge, envelope.RequestId, "update.notReady",
                    "Update is not available yet. Please restart SolidWorks and try again.").ConfigureAwait(false);
                return;
            }

            // A second start while downloading is answered with an error instead of starting a
            // parallel download.
            if (_pluginUpdateService.IsDownloadInProgress)
            {
                await SendUpdateErrorAsync(bridge, envelope.RequestId, "update.downloadInProgress", "Download already in progress.").ConfigureAwait(false);
                return;
            }

            try
            {
                await new UpdateDownloadRelay(bridge, envelope.RequestId).DownloadAsync(
                    _pluginUpdateService, installerUrl, expectedSha256).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error("start-plugin-update failed", ex);
                // The failed download of the offered build is recorded against that version.
                var refusedVersion = trusted?.LatestVersion;
                // Recorded only when the offered version is known.
                if (refusedVersion is not null)
                    UpdateAttemptLedger.RecordFailedDownload(refusedVersion, ex.GetType().Name);
                var transcript = UserFacingFailure.Describe(ex);
                await SendUpdateErrorAsync(bridge, envelope.RequestId, "update.failed", transcript,
                    LocalizedPayload.Detail(transcript)).ConfigureAwait(false);
            }
        }

        // Step two: gate the apply on an explicit save decision the engineer has just made,
        // tell the pane apply has started (so it can show its own terminal stage), then
        // ask SolidWorks to close.
        private async Task HandleApplyPluginUpdateAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            bool saveFirst;
            try
            {
                var swApp = GetSldWorksFromExecutor();
                if (swApp == null)
                {
                    await SendUpdateErrorAsync(bridge, envelope.RequestId, "host.solidWorksUnavailable", "SolidWorks is not available.").ConfigureAwait(false);
                    return;
                }

                // The apply is refused while no trusted update info names a target version.
                var targetVersion = _hostUpdateGate?.TrustedUpdateInfo?.LatestVersion;
                if (targetVersion == null)
                {
                    await SendUpdateErrorAsync(bridge, envelope.RequestId, "update.notReady",
                        "Update is not available yet. Please restart SolidWorks and try again.").ConfigureAwait(false);
                    return;
                }

                // The engineer's save choice comes from the payload; with saveFirst false the gate
                // still reads the open documents' save state before deciding.
                saveFirst = UpdateApplyIntent.SaveFirst(envelope.Payload);

                // The save gate runs off the calling thread and hands document reads and saves to
                // the SolidWorks thread with a time budget, so a hung save cannot block the
                // bridge.
                var verdict = await Task.Run(() => UpdateSaveGate.Decide(
                    saveFirst,
                    () => OpenDocumentSaveState.Read(swApp),
                    () => OpenDocumentSaver.SaveAll(swApp, OpenDocumentSaver.RecoveryFolderFor(DateTime.Now)),
                    SolidWorksThread,
                    UpdateSaveGate.SaveBudget)).ConfigureAwait(false);
                // The decision is reported whether or not the gate lets the apply proceed.
                UpdateApplyIntent.Report(targetVersion, saveFirst, verdict);

                // A held verdict returns before anything is cancelled or begun, so open documents
                // and running requests stay as they were.
                if (!verdict.Proceed)
                {
                    await SendUnsavedWorkRemainsAsync(bridge, envelope.RequestId, verdict).ConfigureAwait(false);
                    return;
                }

                // Everything below is the first step either save decision commits to. A
                // refusal returns above without committing anything — the open document is
                // exactly as the engineer left it and the running requests are untouched.
                CancelAllInFlightRequests();

                var update = _pluginUpdateService;
                update.BeginApplyUpdate(swApp, targetVersion);

                // Reported after the commit above: on a recovery folder the pane says where the work went.
                await bridge.SendAsync(new BridgeEnvelope
                {
                    Type = "update-apply-started",
                    RequestId = envelope.RequestId,
                    Payload = JObject.FromObject(new { recoveryFolder = verdict.RecoveryFolder }),
                }).ConfigureAwait(false);

                // Lets the pane render before SolidWorks tears it down. When the save wrote a
                // recovery folder the delay is longer, so the engineer can read where the work went.
                await Task.Delay(verdict.RecoveryFolder == null ? ApplyStartedRenderDelay : RecoveryFolderNoticeDelay).ConfigureAwait(false);

                // True means SolidWorks declined to close; the update stays pending and the pane
                // is told so rather than left on its terminal stage.
                var stayedOpen = await update.ExitSolidWorksOrAbandonAsync(swApp, SolidWorksThread).ConfigureAwait(false);
                if (stayedOpen)
                {
                    await SendUpdateErrorAsync(bridge, envelope.RequestId, "update.solidWorksStayedOpen", SolidWorksStayedOpenMessage).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("apply-plugin-update failed", ex);
                var transcript = UserFacingFailure.Describe(ex);
                await SendUpdateErrorAsync(bridge, envelope.RequestId, "update.failed", transcript,
                    LocalizedPayload.Detail(transcript)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Says the save did not finish and the apply stopped with everything as it was. No restart was sent and
        /// nothing in flight was touched.
        /// </summary>
        private static Task SendUnsavedWorkRemainsAsync(IWebViewBridge bridge, string? requestId, UpdateSaveVerdict verdict)
        {
            return bridge.SendAsync(new BridgeEnvelope
            {
                Type = "update-error",
                RequestId = requestId,
                Payload = UpdateSaveWire.Held(verdict),
            });
        }

        // Anchored visible failure for plugin-update relays: failures must reach the pane,
        // never only the log, because the pane is the user's only surface during this flow.
        private static async Task SendUpdateErrorAsync(
            IWebViewBridge bridge, string? requestId, string code, string transcript, JObject? args = null)
        {
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "update-error",
                RequestId = requestId,
                Payload = LocalizedPayload.Error(code, transcript, args),
            }).ConfigureAwait(false);
        }

        /// <summary>Any non-allowlisted message while a mandatory update is pending must receive a response — otherwise the webview thinks the plugin hung and shows a transport error.</summary>
        private static async Task SendMandatoryUpdateBlockedAsync(IWebViewBridge bridge, string? requestId, string messageType)
        {
            // Failure to send is only logged, since the pane cannot be told about a failed report.
            try
            {
                // generate-macro resolves to a macroProgress frame in HandleBridgeMessageAsync, so a
                // bare bridgeError carries a requestId the webview never reads and the request hangs on
                // apiCore's permanent abort listener. Report it in the shape the webview looks for.
                if (messageType == "generate-macro")
                {
                    await SendMacroProgressAsync(bridge, requestId, MacroProgressPhase.GenerationFailed,
                        "A mandatory VELLAFEN update is required. Please install the update and restart SolidWorks before continuing.").ConfigureAwait(false);
                    return;
                }

                await SendErrorAsync(bridge, requestId, "update.mandatoryPending",
                    "A mandatory VELLAFEN update is required. Please install the update and restart SolidWorks before continuing.").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to send mandatory-update blocked response for '{messageType}': {ex.Message}");
            }
        }

        /// <summary>Cancels every request that is still running.</summary>
        internal void CancelAllInFlightRequests()
        {
            foreach (var cancellation in _requestCancellations)
            {
                // A cancellation source may already be disposed by its finished request; that
                // throw is ignored so the rest are still cancelled.
                try { cancellation.Value.Cancel(); }
                catch { /* already disposed */ }
            }
        }

        /// <summary>Opens the pending update's installer URL in the browser, if the URL is allowed.</summary>
        private void HandleOpenInstallerUrl()
        {
            var installerUrl = _hostUpdateGate?.TrustedUpdateInfo?.InstallerUrl;
            if (string.IsNullOrWhiteSpace(installerUrl))
            {
                Logger.Warn("open-installer-url: the host holds no pending update, so there is nothing to open");
                return;
            }

            // The URL is checked against the installer policy before it is handed to the shell.
            if (!InstallerUrlPolicy.IsAllowed(installerUrl, out var reason))
            {
                Logger.Warn($"open-installer-url: refusing to open disallowed URL '{installerUrl}' ({reason})");
                return;
            }

            try
            {
                // UseShellExecute hands the URL to the default browser instead of starting it as a
                // program.
                Process.Start(new ProcessStartInfo { FileName = installerUrl, UseShellExecute = true });
                Logger.Info($"open-installer-url: opened {installerUrl}");
            }
            catch (Exception ex)
            {
                Logger.Error($"open-installer-url: failed to open {installerUrl}", ex);
            }
        }

        /// <summary>
        /// Created on first use and cached; the invoke target is looked up on each use, so a
        /// pipeline built later is still found.
        /// </summary>
        private ISolidWorksThreadDispatcher SolidWorksThread =>
            _solidWorksThread ??= SolidWorksThreadDispatcher.For(() => _contextPipelineManager?.GetUiInvokeTarget());

        /// <summary>Resolves on the SolidWorks thread which document a macro should run in, and marks the COM link suspect when SolidWorks does not answer in time.</summary>
        private BridgeMessageHandler.MacroExecutionTarget ResolveMacroExecutionTargetOnSolidWorksThread(AgentActionTarget actionTarget)
        {
            var swApp = GetSldWorksFromExecutor();
            var resolution = SolidWorksThread.TryInvoke(
                () => BridgeMessageHandler.MacroExecutionTargetResolver.Resolve(swApp, actionTarget),
                TargetResolutionBudget);

            // On timeout the COM link is marked suspect and an error target is returned; no
            // document has been touched.
            if (!resolution.TimedOut)
                return resolution.Value;

            // At the 30 s budget the message reads "within 30 s".
            var reason = $"SolidWorks did not answer within {TargetResolutionBudget.TotalSeconds:0} s " +
                $"while VELLAFEN worked out which document the macro should run in — nothing was changed. " +
                $"Check SolidWorks for a modal dialog or a long rebuild, then try again.";
            SolidWorksComHealth.MarkSuspect(reason);
            Logger.Error($"[AgentTarget] {reason}");
            return new BridgeMessageHandler.MacroExecutionTarget { ErrorMessage = reason };
        }

        private static readonly CodedRefusal AgentToolsUnavailable = new(
            "agent.toolsUnavailable",
            "I couldn't inspect the model with the agent tools. Please make sure a SolidWorks document is open and try again.");

        private static readonly char[] TitleWordSeparators = { ' ', '\t', '\n', '\r' };

        private static readonly CodedRefusal ConceptsNoLongerAvailable = new(
            "concepts.stale",
            "These concepts are no longer available — send your design brief again and I'll generate a fresh set.");

        /// <summary>
        /// Routes are keyed by message type with ordinal comparison, so types must match exactly in
        /// case; a duplicate type throws when the dictionary is built.
        /// </summary>
        internal static IReadOnlyDictionary<string, BridgeRoute> Routes { get; } =
            BuildRoutes().ToDictionary(route => route.MessageType, StringComparer.Ordinal);

        private static readonly TimeSpan DocumentRequestBudget = TimeSpan.FromMinutes(3);

        private static readonly DrawingTurnFailure DrawingRequestFailure =
            new("drawings.requestFailed", "Drawings request failed");

        private static readonly DrawingTurnFailure DrawingGenerationFailure =
            new("drawings.generationFailed", "Drawing generation failed");

        /// <summary>
        /// Ten seconds in all, polled every 100 ms, so about 100 checks at most.
        /// </summary>
        internal static readonly TimeSpan InterruptedTurnsSettleBudget = TimeSpan.FromSeconds(10);

        private static readonly TimeSpan InterruptedTurnsPoll = TimeSpan.FromMilliseconds(100);

        private static readonly CodedRefusal PlanningIncomplete = new(
            "agent.planningIncomplete",
            "Planning did not complete. Please try again.");

        private static readonly TimeSpan ApplyStartedRenderDelay = TimeSpan.FromMilliseconds(400);

        private static readonly TimeSpan RecoveryFolderNoticeDelay = TimeSpan.FromSeconds(5);

        private static readonly TimeSpan TargetResolutionBudget = TimeSpan.FromSeconds(30);
    }
}
