/*
 * Handles the webview bridge messages for sign-in, account status, plan and quota refusals, chat
 * resolution for a turn, document admission and declined approvals. The sign-in handlers read
 * fields from the envelope payload, call the auth service and pass the result to
 * CompleteSignInAsync, which replies through SendAuthResultAsync. When a profile is present,
 * SendAuthResultAsync adopts the user as owner of the held state before it builds the capability
 * fields. Sign-out and a change of user both run ForgetTheSignedOutUser, which clears every
 * user-scoped cache, session and pending item held in this class's fields. The refusal and upgrade
 * senders record the assistant turn in the chat before sending the matching chat-response envelope
 * to the webview.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Session;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Core.Version;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// Handles many chat commands across auth, quota, context pipeline (AI), references, file dialogs, screenshots,
    /// fonts, model load/save, local macros, attachment chunks, app info, and React refinement — see
    /// <see cref="HandleMessageAsync"/> and helpers for the full set.
    /// </summary>
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>
        /// The document active in SolidWorks at the moment of asking.
        /// </summary>
        private PlannedDocument ActiveDocumentNow()
        {
            // The context pipeline manager may be absent; in that case null is handed to
            // PlannedDocument.Of in place of a handle.
            return PlannedDocument.Of(_contextPipelineManager?.GetActiveDocHandle());
        }

        /// <summary>
        /// The user declined a pending approval card. The refusal is recorded under the turn that asked for it.
        /// </summary>
        private async Task HandleApprovalDeniedAsync(string requestId)
        {
            // When TryDeny finds no turn for this request id, nothing is written and no plan is
            // forgotten.
            if (!_approvalTurns.TryDeny(requestId, out var turn)) return;

            // The chat and request ids come from the stored turn, not from the webview, so the
            // decline is written under the turn that asked for approval.
            await RecordTheDenialAsync(turn.ChatId, turn.RequestId).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the user's decline into the chat under the turn that asked, so the exchange survives a reopen.
        /// Once it is recorded, the plan the agent proposed is forgotten.
        /// </summary>
        private async Task RecordTheDenialAsync(string chatId, string requestId)
        {
            // GateDeniedTranscript is used both as the stored transcript and as the fallback text
            // of the localized "agent.gateDenied" payload. The plan is forgotten only when
            // RecordGateDecisionAsync returns true, so a failed write leaves the proposed plan in
            // place.
            if (await RecordGateDecisionAsync(
                    chatId, requestId,
                    GateDeniedTranscript,
                    "chat-response",
                    LocalizedPayload.Text("agent.gateDenied", GateDeniedTranscript)).ConfigureAwait(false))
            {
                // The declined plan must not carry into the next turn.
                _contextPipelineManager?.AgentSessionManager.ForgetThePlan(chatId, "the user declined it");
            }
        }

        /// <summary>
        /// Resolves the chat a turn is recorded under. A carried id that is not a local chat is used as it is.
        /// Otherwise a chat is created when the user is signed in; a local chat is kept or minted when none can be,
        /// and the webview is moved onto the id the turn runs under.
        /// </summary>
        private async Task<string> EnsureChatForTurnAsync(
            string chatId,
            string firstMessage,
            string requestId,
            IWebViewBridge bridge)
        {
            // An empty or whitespace id counts as no carried chat.
            string carried = string.IsNullOrWhiteSpace(chatId) ? null : chatId;

            // An id that LocalChat.Holds does not recognise is returned as it is. In that case no
            // chat is created and no chat-create-result is sent to the webview.
            if (carried != null && !LocalChat.Holds(carried))
                return carried;

            // A chat is created only for a signed-in user; a signed-out user leaves created null.
            // A null first message is sent as an empty string.
            ChatCreation created = UserAuthService.IsSignedIn
                ? await _chatPersistence.CreateChatAsync(firstMessage ?? "").ConfigureAwait(false)
                : null;

            // Signed out of a carried local thread: keep it, so the whole conversation stays in one chat.
            if (created == null && carried != null)
                return carried;

            // Traced cases: signed in with carried local id L, creation returns P, so the turn
            // runs under P and L's state moves to P. With no carried id and a null creation
            // result, a new local id is minted.
            string turnChat = created?.ChatId ?? LocalChat.Mint();
            // Reaching this branch means a carried local chat was replaced by a created one,
            // because the signed-out carried case has already returned. Agent session and drawing
            // session state therefore always move from the local id to the persisted one.
            if (carried != null)
            {
                _contextPipelineManager?.AgentSessionManager.Rebind(carried, turnChat);
                _drawingSessions.Rebind(carried, turnChat);  // every turn from now on resumes its drawing session, so it must ride.
                Logger.Info($"[Chat] local chat {carried} is now persisted as {turnChat}.");
            }
            else if (created == null)
            {
                // No carried id and no created chat: the minted local id is used for this turn
                // only.
                Logger.Warn($"[Chat] no chat could be created for request {requestId}; the turn runs in local chat " +
                    $"{turnChat}, which keeps its own memory and is not persisted.");
            }

            // The webview must move onto the id this turn runs under, so a follow-up finds the same state.
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-create-result",
                RequestId = requestId,
                Payload = ChatCreateResultPayload(created, turnChat)
            }).ConfigureAwait(false);

            // The caller records the turn under this id, which matches the id just sent to the
            // webview.
            return turnChat;
        }

        /// <summary>
        /// A completed document transfer that the widest model budget cannot admit is discarded, and the
        /// acknowledgement payload is marked as refused with the file name, the page budget and the counted pages.
        /// </summary>
        private void RefuseTransferredDocumentOverBudget(string attachmentId, JObject payload)
        {
            // When nothing comes back for this attachment id, the method returns and leaves the
            // acknowledgement payload unchanged.
            var document = _attachmentChunkReassembler.PeekCompleted(attachmentId);

            // Only a recognised document is checked; anything else is left to the existing handling.
            if (document == null || AttachmentFormats.DocumentFormatFor(document.ContentType, document.FileName) == null)
                return;

            // This check uses DocumentAdmissionPolicy.Widest, while ApplySessionAttachmentsAsync
            // uses the per-model DocumentAdmissionPolicy.For(modelId). The result here therefore
            // does not depend on which model the turn uses.
            var admission = DocumentAdmissionPolicy.Widest;
            var verdict = admission.Evaluate(document);
            if (verdict.Admitted)
                return;

            // The transfer is discarded as well as reported, so the refused content is no longer
            // held under this attachment id.
            _attachmentChunkReassembler.Discard(attachmentId);
            Logger.Warn("[Bridge] Refused transferred document '" + document.FileName + "': " + DocumentAdmissionPolicy.Describe(verdict));

            // The caller's payload is changed in place. Any success or error values already set
            // are overwritten, so the acknowledgement it sends reports the refusal.
            payload["success"] = false;
            payload["error"] = "document-over-model-budget";
            payload["fileName"] = verdict.FileName;
            payload["maxPages"] = verdict.BudgetPages;
            // When the estimate did not actually count pages, the webview receives null rather
            // than an estimated number.
            payload["pages"] = verdict.Estimate.PagesCounted ? verdict.Estimate.Pages : (int?)null;
        }

        /// <summary>
        /// Rebuilds the session's attachments for one turn. It clears the previous turn's
        /// attachments and refusals and evicts carried documents the chosen model cannot read. It
        /// then applies this turn's uploads, or falls back to the chat's persisted reference
        /// attachments when there are no uploads.
        /// </summary>
        private async Task ApplySessionAttachmentsAsync(
            AgentSession session,
            string chatId,
            IEnumerable<FileAttachment> uploadedAttachments,
            ISldWorks swApp,
            string modelId,
            CancellationToken cancellationToken)
        {
            // Clearing comes first, so attachments and refused documents from an earlier turn are
            // never counted again for this one.
            session.Attachments.Clear();
            session.ClearRefusedDocuments();

            // Admission is per model here, so a model with a smaller budget can refuse documents
            // that another model would accept.
            var admission = DocumentAdmissionPolicy.For(modelId);

            SessionAttachmentIntake.EvictCarriedDocumentsTheModelCannotRead(session, admission);

            // A null upload list becomes empty, and entries that are null or have empty Data are
            // dropped. For example, three uploads with one empty Data leave two to apply.
            var attachments = uploadedAttachments
                ?.Where(a => a != null && !string.IsNullOrEmpty(a.Data))
                .ToList()
                ?? new List<FileAttachment>();

            // Uploads take precedence: persisted references are only considered on a turn that
            // brings no usable uploads of its own.
            if (attachments.Count > 0)
                await SessionAttachmentIntake.ApplyAsync(session, attachments, swApp, SolidWorksThread, admission)
                    .ConfigureAwait(false);
            else
                await EnsurePersistedReferenceAttachmentsAsync(
                        session,
                        chatId,
                        swApp,
                        admission,
                        cancellationToken)
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Restores reference documents from the persisted chat into a fresh session. Their list is
        /// loaded from storage when the session has none, and the documents are hydrated and
        /// applied only while the session has no memory history and has not been hydrated before.
        /// </summary>
        private async Task EnsurePersistedReferenceAttachmentsAsync(
            AgentSession session,
            string chatId,
            ISldWorks swApp,
            DocumentAdmissionPolicy admission,
            CancellationToken cancellationToken)
        {
            // The chat is read only when the session holds no references and CanPersistFor allows
            // this chat. The list is also seeded into the agent session manager, so other lookups
            // for the chat find the same references.
            if (session.PersistedReferenceAttachments.Count == 0 && CanPersistFor(chatId))
            {
                var chat = await _chatPersistence.GetChatAsync(chatId).ConfigureAwait(false);
                if (chat != null)
                {
                    var references = ChatAttachmentCatalog.CollectReferenceAttachments(chat.Messages);
                    session.SetPersistedReferenceAttachments(references);

                    _contextPipelineManager?.AgentSessionManager.SeedReferenceAttachments(chatId, references);
                }
            }

            // Nothing was found, either in the session or in the stored chat.
            if (session.PersistedReferenceAttachments.Count == 0)
                return;

            // A session that already has history returns here without hydrating, even when
            // references are known.
            if (session.Memory.HasHistory)
                return;

            // Exactly once per session: the documents are not loaded again on every turn after it.
            if (session.ReferenceAttachmentsHydrated)
                return;

            // The hydrator reads the referenced documents' content back through chat persistence,
            // honouring the cancellation token.
            var hydrated = await new PersistedAttachmentHydrator(_chatPersistence)
                .HydrateAsync(session.PersistedReferenceAttachments, cancellationToken)
                .ConfigureAwait(false);

            // When nothing hydrates, the flag stays false, so a later turn of a session that still
            // has no history tries again.
            if (hydrated.Count == 0)
                return;

            await SessionAttachmentIntake.ApplyAsync(
                session, hydrated, swApp, SolidWorksThread, admission).ConfigureAwait(false);

            // The flag is set only after ApplyAsync completes. If hydration or intake throws, the
            // flag stays false and the attempt is repeated.
            session.ReferenceAttachmentsHydrated = true;
        }

        private async Task HandleAuthSignInAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // The "email" field is preferred, then "identifier", then an empty string. A missing
            // field therefore still reaches the auth service as a value.
            var identifier = envelope.Payload?["email"]?.ToString()
                ?? envelope.Payload?["identifier"]?.ToString() ?? "";
            var password = envelope.Payload?["password"]?.ToString() ?? "";

            try
            {
                // An exception from either the sign-in or its completion produces the same generic
                // failure. The details go only to the log.
                var result = await _authService.SignInAsync(identifier, password);
                await CompleteSignInAsync(result, envelope, bridge);
            }
            catch (Exception ex)
            {
                Logger.Error("HandleAuthSignInAsync failed", ex);
                await SendAuthResultAsync(bridge, envelope.RequestId, success: false,
                    errorCode: "auth.signInFailed", error: "Sign-in failed. See log for details.");
            }
        }

        private async Task HandleAuthSignInBrowserAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // Provider and email are passed through even when they are null.
            var provider = envelope.Payload?["provider"]?.ToString();
            var email = envelope.Payload?["email"]?.ToString();
            try
            {
                var result = await _authService.SignInWithBrowserAsync(provider, email);
                await CompleteSignInAsync(result, envelope, bridge);
            }
            catch (Exception ex)
            {
                Logger.Error("HandleAuthSignInBrowserAsync failed", ex);
                await SendAuthResultAsync(bridge, envelope.RequestId, success: false,
                    errorCode: "auth.signInFailed", error: "Sign-in failed. See log for details.");
            }
        }

        private async Task HandleAuthMfaAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            try
            {
                // Each of the four MFA fields defaults to an empty string when it is missing.
                var result = await _authService.CompleteMfaAsync(
                    envelope.Payload?["email"]?.ToString() ?? "",
                    envelope.Payload?["challengeName"]?.ToString() ?? "",
                    envelope.Payload?["mfaSession"]?.ToString() ?? "",
                    envelope.Payload?["code"]?.ToString() ?? "");
                await CompleteSignInAsync(result, envelope, bridge);
            }
            catch (Exception ex)
            {
                Logger.Error("HandleAuthMfaAsync failed", ex);
                await SendAuthResultAsync(bridge, envelope.RequestId, success: false,
                    errorCode: "auth.signInFailed", error: "Sign-in failed. See log for details.");
            }
        }

        private async Task CompleteSignInAsync(SignInResult signIn, BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // MFA is checked before Success. A challenge is sent with success false but carries
            // the challenge fields the webview needs to ask for a code.
            if (signIn.MfaRequired)
            {
                await SendAuthResultAsync(bridge, envelope.RequestId, success: false, challenge: signIn);
                return;
            }
            if (!signIn.Success)
            {
                // An unreachable server gets its own error code, so the webview can tell it apart
                // from rejected credentials. A missing error text falls back to a fixed message.
                await SendAuthResultAsync(bridge, envelope.RequestId, success: false,
                    errorCode: signIn.ServerUnreachable ? "auth.serverUnreachable" : "auth.signInFailed",
                    error: signIn.Error ?? "Sign-in failed.");
                return;
            }

            // When no profile can be loaded, the new session is signed out again. A success is
            // never reported without an account behind it.
            var profile = await _authService.GetProfileAsync();
            if (profile == null)
            {
                await _authService.SignOutAsync();
                await SendAuthResultAsync(bridge, envelope.RequestId, success: false,
                    errorCode: "auth.profileUnavailable", error: "Signed in, but could not load your account. Try again.");
                return;
            }

            Logger.Info($"Auth sign-in for {profile.Email} (sub={profile.Sub}, subscription={profile.SubscriptionStatus})");
            // Passing the profile makes SendAuthResultAsync adopt this user and add the capability
            // and settings fields.
            await SendAuthResultAsync(bridge, envelope.RequestId, success: true, profile: profile);
        }

        private async Task HandleAuthRestoreAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            try
            {
                var restored = await _authService.TryRestoreSessionAsync();
                if (!restored)
                {
                    // Having no session to restore sends a bare failure with no error code. Only
                    // the exception path carries auth.signInFailed.
                    await SendAuthResultAsync(bridge, envelope.RequestId, success: false);
                    return;
                }
                var profile = await _authService.GetProfileAsync();
                if (profile == null)
                {
                    await SendAuthResultAsync(bridge, envelope.RequestId, success: false);
                    return;
                }

                Logger.Info($"Auth session restored for {profile.Email} (sub={profile.Sub})");
                await SendAuthResultAsync(bridge, envelope.RequestId, success: true, profile: profile);
            }
            catch (Exception ex)
            {
                Logger.Error("HandleAuthRestoreAsync failed", ex);
                // Unlike the sign-in handlers, the restore failure shows text described from the
                // exception itself.
                await SendAuthResultAsync(bridge, envelope.RequestId, success: false,
                    errorCode: "auth.signInFailed", error: UserFacingFailure.Describe(ex));
            }
        }

        private async Task HandleAuthSignOutAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            try
            {
                // Only the remote call is guarded; the local cleanup below runs whether it
                // succeeded or not.
                await _authService.SignOutAsync();
            }
            catch (Exception ex)
            {
                // A remote sign-out failure is not fatal — the local session is cleared regardless.
                Logger.Warn($"Auth sign-out remote call failed: {ex.Message}");
            }

            // The reply always reports success true, because the user-scoped state has been
            // cleared at this point.
            ForgetTheSignedOutUser();

            Logger.Info("Auth sign-out: session cleared");
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "auth-signout-result",
                RequestId = envelope.RequestId,
                Payload = new JObject { ["success"] = true }
            });
        }

        /// <summary>
        /// Records the signed-in user as the owner of the held state. A different user first clears what the
        /// previous one left behind. Held chat writes resume afterwards.
        /// </summary>
        internal void AdoptTheSignedInUser(string sub)
        {
            // A blank sub changes nothing: the owner is kept and held writes are not resumed.
            if (string.IsNullOrWhiteSpace(sub)) return;

            // The first adoption, with no owner recorded, clears nothing. The comparison is
            // ordinal, so "abc" followed by "ABC" counts as a different user and clears the state.
            if (_stateOwner != null && !string.Equals(_stateOwner, sub, StringComparison.Ordinal))
            {
                // The last signed-in user means nothing now — forget it before the new sub is recorded.
                ForgetTheSignedOutUser();
            }
            _stateOwner = sub;
            // This runs on every adoption, including a repeat by the same user, so held chat
            // writes resume once an owner is recorded.
            _chatPersistence.ResumeHeldWrites();
        }

        /// <summary>
        /// Clears the user-scoped state on sign-out / user change.
        /// </summary>
        internal void ForgetTheSignedOutUser()
        {
            // The owner is dropped first. A later AdoptTheSignedInUser then sees no previous owner
            // and does not clear a second time.
            _stateOwner = null;
            // The tenure belonged to the signed-out account.
            _accountTenure.End();
            // The settings belonged to the signed-out account.
            _companyRules.Forget();
            _drawingInstructions.Forget();
            // The session level goes back to Unknown until RememberSessionLevel sets it from the
            // next profile.
            _sessionLevel = SessionModelLevel.Unknown;
            // Agent sessions, pending approval turns and concept sets all go together, so no plan,
            // approval or concept from the previous account can be resumed.
            _contextPipelineManager?.AgentSessionManager.ForgetEverySession();
            _approvalTurns.DiscardEveryTurn();
            _conceptSets.ForgetEverySet();
            // A drawn edit must not answer the next user.
            _drawingSessions.ForgetEveryChat();
            // Drawing undo history, consents, pending standard asks, the reference plan and the
            // stored reference paths belong to the previous account as well.
            _drawingUndo.ForgetEveryEdit();
            _drawingConsents.ForgetEveryConsent();
            _pendingStandardAsks.ForgetEveryAsk();
            _referencePlan.Forget();
            _referenceFilePaths.Clear();
            _activeStandardCache = null;        // tenant-scoped: the previous account's catalog must not survive the change
            _accountSettings = new UserAccountSettings();   // the previous account's settings must not survive the change
        }

        private async Task SendAuthResultAsync(IWebViewBridge bridge, string requestId,
            bool success, string errorCode = null, string error = null, UserProfile profile = null, SignInResult challenge = null)
        {
            // Every auth-result carries success; each other field is added only when its argument
            // is present.
            var payload = new JObject { ["success"] = success };
            if (!string.IsNullOrEmpty(error)) payload["error"] = error;
            // The error code is stamped with the error text as its localized detail. A null error
            // gives an empty detail.
            if (!string.IsNullOrEmpty(errorCode)) LocalizedPayload.Stamp(payload, errorCode, LocalizedPayload.Detail(error ?? string.Empty));
            // Setup URL and secret are included only when the challenge provides them.
            if (challenge != null)
            {
                payload["mfaRequired"] = true;
                payload["challengeName"] = challenge.ChallengeName;
                payload["mfaSession"] = challenge.MfaSession;
                payload["email"] = challenge.Email;
                if (!string.IsNullOrEmpty(challenge.SetupUrl)) payload["setupUrl"] = challenge.SetupUrl;
                if (!string.IsNullOrEmpty(challenge.SetupSecret)) payload["setupSecret"] = challenge.SetupSecret;
            }
            if (profile != null)
            {
                // Adopting the user happens before the payload is filled. When the user has
                // changed, the previous user's state is therefore already cleared by the time
                // capabilities are read.
                AdoptTheSignedInUser(profile.Sub);
                payload["email"] = profile.Email;
                payload["sub"] = profile.Sub;
                // A blank profile name falls back to the email as the display name.
                payload["displayName"] = string.IsNullOrWhiteSpace(profile.Name) ? profile.Email : profile.Name;
                payload["subscriptionActive"] = profile.HasActiveSubscription;
                payload["subscriptionStatus"] = profile.SubscriptionStatus;
                payload["plan"] = profile.Plan;
                // The tier is the plan trimmed and lower-cased, for example " Pro " becomes "pro".
                // A null plan gives an empty string.
                payload["planTier"] = (profile.Plan ?? string.Empty).Trim().ToLowerInvariant();
                // The lineup is refreshed before it is stamped, so the served lineup reflects the
                // latest fetch for this plan.
                await RemoteLineupClient.RefreshAsync().ConfigureAwait(false);
                ServedLineupPayload.Stamp(payload, profile.Plan);
                // A single read attempt is made. When it fails, capabilities are marked as
                // withheld because the account could not be reached, not reported as false.
                var accountStatus = await GetUsageLimitAsync(UsageReadBudget.OneAttempt);
                if (accountStatus == null)
                {
                    AccountCapabilityPayload.Withheld(payload, CapabilityWithholding.AccountUnreachable);
                }
                else
                {
                    // Each capability on the wire becomes a boolean under its own wire key.
                    foreach (var c in PlanCapabilities.OnTheWire)
                        payload[PlanCapabilities.WireKey(c)] = accountStatus.Has(c);
                }
                payload["dashboardUrl"] = BuildSiteUrl(DashboardPath);
                payload["settings"] = profile.Settings.ToJson();
                payload["preferredTier"] = profile.PreferredTier;
                // The session level is derived from the preferred tier and the plan together.
                RememberSessionLevel(profile.PreferredTier, profile.Plan);
            }
            await bridge.SendAsync(new BridgeEnvelope { Type = "auth-result", RequestId = requestId, Payload = payload });
        }

        // A denied read is not an exhausted account: the capabilities are reported as withheld, not as zero usage.
        internal async Task SendAccountStatusAsync(IWebViewBridge bridge, string requestId)
        {
            // With no usage info, only the version and build channel are sent. The withholding
            // reason is taken from the signed-in and credentials-rejected flags.
            var info = await GetUsageLimitAsync(UsageReadBudget.OneAttempt);

            if (info == null)
            {
                await bridge.SendAsync(new BridgeEnvelope
                {
                    Type = "account-status",
                    RequestId = requestId,
                    Payload = AccountCapabilityPayload.Withheld(new JObject
                    {
                        ["pluginVersion"] = VersionCheckService.RunningVersion.ToString(),
                        ["buildChannel"] = VersionCheckService.RunningChannel
                    }, AccountCapabilityPayload.Because(
                        UserAuthService.IsSignedIn,
                        UserAuthService.CredentialsWereRejected))
                });
                return;
            }

            // The tier slug is normalised the same way as in SendAuthResultAsync.
            var accountPlanSlug = (info.Plan ?? string.Empty).Trim().ToLowerInvariant();
            await RemoteLineupClient.RefreshAsync().ConfigureAwait(false);
            var payload = new JObject
            {
                ["plan"] = info.Plan,
                ["used"] = info.Used,
                ["unlimited"] = info.Unlimited,
                ["overLimit"] = info.OverLimit,
                ["resetAt"] = info.ResetAtMs,
                ["planTier"] = accountPlanSlug,
                ["zeroRetention"] = info.ZeroRetention,
                ["creditsPurchased"] = info.CreditsPurchased,
                ["creditsUsed"] = info.CreditsUsed,
                ["creditsRemaining"] = info.CreditsRemaining,
                ["pluginVersion"] = VersionCheckService.RunningVersion.ToString(),
                ["buildChannel"] = VersionCheckService.RunningChannel,
                [AccountCapabilityPayload.SignedInKey] = true
            };
            foreach (var c in PlanCapabilities.OnTheWire)
                payload[PlanCapabilities.WireKey(c)] = info.Has(c);
            ServedLineupPayload.Stamp(payload, info.Plan);
            // Limit and remaining are sent only for a metered plan with a known limit. When
            // Remaining is null it is limit minus used, floored at zero. For example, limit 50 and
            // used 62 give 0.
            if (!info.Unlimited && info.Limit.HasValue)
            {
                payload["limit"] = info.Limit.Value;
                payload["remaining"] = info.Remaining ?? Math.Max(0, info.Limit.Value - info.Used);
            }

            // The profile is read after usage. When it is null, the status is still sent, without
            // settings, and the owner stays unchanged.
            var profile = await _authService.GetProfileAsync().ConfigureAwait(false);
            if (profile != null)
            {
                AdoptTheSignedInUser(profile.Sub);
                // Only a profile the account actually reported is remembered.
                RememberAccountSettings(profile.Settings);
                payload["settings"] = profile.Settings.ToJson();
                payload["preferredTier"] = profile.PreferredTier;

                RememberSessionLevel(profile.PreferredTier, profile.Plan);
            }

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "account-status",
                RequestId = requestId,
                Payload = payload
            });
        }

        /// <summary>
        /// A thin pass-through to the usage client, so every usage read in this class states its
        /// retry budget.
        /// </summary>
        private Task<UsageLimitInfo> GetUsageLimitAsync(
            UsageReadBudget budget,
            CancellationToken ct = default)
            => _usageLimitClient.GetAsync(budget, ct);

        // Tells the user which plan unlocks a denied mode.
        private async Task SendModeUpgradeAsync(
            IWebViewBridge bridge,
            string requestId,
            string chatId,
            string mode)
        {
            // The plan name is placed both in the English fallback text and in the localized
            // arguments.
            var plan = ModeEntitlements.UnlockedBy(mode);
            var text = "This mode is available on the " + plan + " plan. Upgrade in your dashboard to use it.";

            var payload = LocalizedPayload.Text("quota.modeUpgradeRequired", text,
                new JObject
                {
                    ["mode"] = mode,
                    ["plan"] = plan
                });
            // These two fields are set after LocalizedPayload.Text and travel alongside the
            // localized message.
            payload["upgradeRequired"] = true;
            payload["dashboardUrl"] = BuildSiteUrl(DashboardPath);

            // Persisted with the turn as well as shown.
            await PersistAssistantTurnAsync(chatId, requestId, text, "chat-response", payload);

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-response",
                RequestId = requestId,
                Payload = payload
            });
        }

        // The account could not be confirmed; the refusal is persisted with the turn as well as shown.
        private async Task SendAccountUnconfirmedAsync(IWebViewBridge bridge, string requestId, string chatId)
        {
            // The refusal reason comes from the same two auth flags that account-status uses, so
            // the chat and the status panel agree.
            var refusal = QuotaRefusal.Unconfirmed(AccountCapabilityPayload.Because(
                UserAuthService.IsSignedIn,
                UserAuthService.CredentialsWereRejected));

            var payload = LocalizedPayload.Text(refusal.HostCode, refusal.Transcript);

            // The refusal is written before it is sent, so the webview never shows a reply that is
            // missing from the stored chat.
            await PersistAssistantTurnAsync(chatId, requestId, refusal.Transcript, "chat-response", payload);

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-response",
                RequestId = requestId,
                Payload = payload
            });
        }

        // Tells the user which plan unlocks building a concept into a model.
        private async Task SendConceptBuildUpgradeAsync(IWebViewBridge bridge, string requestId, string chatId)
        {
            // The plan named is the lowest one that has the Agent capability.
            var plan = PlanCapabilities.LowestPlanWith(Vellafen.Shared.PlanCapability.Agent);
            var text = "Building a concept is available on the " + plan + " plan. Upgrade in your dashboard to turn this design into a model.";

            var payload = LocalizedPayload.Text("concepts.buildUpgradeRequired", text,
                new JObject
                {
                    ["plan"] = plan
                });
            payload["upgradeRequired"] = true;
            payload["dashboardUrl"] = BuildSiteUrl(DashboardPath);

            // This goes through RecordGateDecisionAsync, and its result is not checked. The
            // upgrade message is sent whether or not the write succeeded.
            await RecordGateDecisionAsync(chatId, requestId, text, "chat-response", payload);

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-response",
                RequestId = requestId,
                Payload = payload
            });
        }

        private async Task SendLimitReachedAsync(IWebViewBridge bridge, string requestId, string chatId,
            UsageLimitInfo info)
        {
            // The same info produces both the stored transcript and the shown payload, which links
            // to the billing page.
            var transcript = QuotaRefusal.Transcript(info);
            var payload = QuotaRefusal.Payload(info, transcript, BuildSiteUrl(BillingPath));

            // The refusal is written with the turn, not only shown, so the user's message keeps its reply.
            if (chatId != null && requestId != null)
                await PersistAssistantTurnAsync(chatId, requestId, transcript, "chat-response", payload);
            else
                TurnRecorder.Discard(requestId);

            // Sent in both branches, after the turn has been persisted or discarded.
            await bridge.SendAsync(new BridgeEnvelope { Type = "chat-response", RequestId = requestId, Payload = payload });
        }

        /// <summary>The usage mode the model-changing agent turn (<c>generate-macro</c>) is metered and traced under.</summary>
        private const string DrawingsAgentRun = VellafenModes.Agent;

        // Pages of the VELLAFEN site, relative to its base URL.
        private const string ForgotPasswordPath = "/forgot-password";
        /// <summary>
        /// Site paths are joined to the base URL by BuildSiteUrl.
        /// </summary>
        private const string DashboardPath = "/dashboard";
        private const string BillingPath = "/billing";

        /// <summary>
        /// Opens a site page in the default browser. With no base URL configured it only logs. A
        /// failure to launch is logged and not thrown.
        /// </summary>
        private void OpenSiteRelative(string relativePath)
        {
            var url = BuildSiteUrl(relativePath);
            if (string.IsNullOrWhiteSpace(url))
            {
                Logger.Warn($"OpenSiteRelative: site base URL is not configured; cannot open {relativePath}.");
                return;
            }

            try
            {
                // UseShellExecute true makes the operating system open the URL with its registered
                // handler, instead of treating it as a program to run.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Warn($"OpenSiteRelative: failed to open browser: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when no site base URL is configured. Callers then place null in fields such
        /// as dashboardUrl.
        /// </summary>
        private static string BuildSiteUrl(string relativePath)
        {
            var baseUrl = VellafenApiBase.TryGetSiteBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return null;

            // Trimming both sides leaves exactly one slash at the join, for example a base ending
            // in "/" plus "/billing".
            return baseUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');
        }

        /// <summary>
        /// True for a missing token, a JSON null, or a string that is empty or whitespace. A number
        /// such as 0, or an empty object, is not blank.
        /// </summary>
        private static bool IsBlankToken(JToken token) =>
            token == null ||
            token.Type == JTokenType.Null ||
            (token is JValue jValue &&
             jValue.Type == JTokenType.String &&
             string.IsNullOrWhiteSpace(jValue.Value<string>()));

        // Tells the webview that a request was cancelled: a cancelled macro-progress event first, then the
        // cancellation itself.
        private async Task SendRequestCancelledAsync(IWebViewBridge bridge, string requestId)
        {
            // A blank request id sends nothing, because the webview could not match either event
            // to a request.
            if (string.IsNullOrWhiteSpace(requestId)) return;

            // A failed progress event is only logged, so the request-cancelled envelope is still
            // sent. A failure of that final send reaches the caller.
            try
            {
                await SendMacroProgressAsync(
                    bridge,
                    requestId,
                    MacroProgressPhase.Cancelled,
                    string.Empty);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to send cancelled macro-progress event: {ex.Message}");
            }

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "request-cancelled",
                RequestId = requestId,
                Payload = new JObject()
            });
        }

        // The model id is passed on only when one was given.
        private static string BedrockOnlyModelOverride(string modelId)
        {
            // A null, empty or whitespace id becomes null, so no model override is passed on.
            return !string.IsNullOrWhiteSpace(modelId)
                ? modelId
                : null;
        }
    }
}
