/*
 * Handles the chat side of the web-view bridge: running a chat turn, loading a saved chat,
 * fetching an attachment URL, cancelling a request and generating chat titles. A turn sanitizes
 * the prompt, resolves its chat, registers a cancellation source under the request id, drops any
 * edited branch, starts the user-message save, and checks the AI client and usage limit. It then
 * reads the request, may hand off to another mode, runs the planner, maps the outcome to a reply
 * payload, persists and sends it, and refreshes the title in the background. Shared state includes
 * the request-id-to-cancellation-source map, the in-flight chat request registry and a flag that
 * allows one title backfill at a time. Every exit path awaits the user-message save before
 * replying, so the question is stored ahead of the answer.
 */
using System;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.FeatureEngine.Audit;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using System.Text.Json;
using Vellafen.AddIn.Utils;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Feedback;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using Vellafen.Shared;
using Timer = System.Timers.Timer;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

using ChatMessage = Vellafen.Shared.ChatMessage;
using ChatAttachment = Vellafen.Shared.ChatAttachment;
using PersistedAttachmentWire = Vellafen.Shared.PersistedAttachmentWire;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        #region Chat Handlers
        /// <summary>
        /// Runs one chat turn from the bridge. Registrations made for the turn (cancellation
        /// source, in-flight request, turn recorder) are released in the finally block. Every early
        /// return after the save has started awaits it first.
        /// </summary>
        private async Task HandleChatMessageAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // A missing payload or text key yields null, and whitespace-only text is treated as
            // empty rather than sanitized.
            var rawText = envelope.Payload?["text"]?.ToString();
            var text = string.IsNullOrWhiteSpace(rawText)
                ? string.Empty
                : PromptSanitizer.SanitizeUserRequest(rawText, 24000);
            var chatId = envelope.Payload?["chatId"]?.ToString();
            var modelId = TurnModelTier.ModelIdFrom(envelope.Payload);
            var attachments = ExtractAttachments(envelope.Payload);
            // Only a turn with neither text nor attachments is rejected; attachments alone are a
            // valid turn.
            if (text.Length == 0 && attachments.Count == 0)
            {
                // This rejection comes before any cancellation or in-flight registration, so there
                // is nothing to clean up.
                await SendErrorAsync(bridge, envelope.RequestId, "chat.promptEmpty", "Prompt text is empty.", null);
                return;
            }

            // An attachments-only turn keeps the visible user text empty and sends a host-composed ask to the model.
            var request = text.Length > 0
                ? TurnRequest.OfTheUser(text)
                : TurnRequest.ComposedByTheHost(text, AttachmentsOnlyAskRequest);
            // Only the length of the model-facing text is logged, not its content.
            Logger.Info($"Bridge: chat-message received (len={request.ModelText.Length})");

            // When the request id is blank, the token is CancellationToken.None and the turn
            // cannot be cancelled by id.
            RegisterRequestCancellation(envelope.RequestId, out var ct);
            TurnRecorder.Begin(envelope.RequestId, BridgeTurnAuthority.ModeOf(envelope));
            var hasUploads = attachments.Count > 0;
            // Chat resolution and the usage-limit read start together. The limit result is awaited
            // only later, so it overlaps with reading and planner preflight. chatId is replaced by
            // whatever id EnsureChatForTurnAsync returns.
            var chatTask = EnsureChatForTurnAsync(chatId, text, envelope.RequestId, bridge);
            var preTurnLimitTask = GetUsageLimitAsync(UsageReadBudget.OneAttempt, ct);
            chatId = await chatTask.ConfigureAwait(false);

            // Usage recorded anywhere inside this scope is attributed to the resolved chat until
            // the scope is disposed.
            using (UsageRequestContext.EnterChat(chatId))
            {
                // The branch is dropped before the in-flight registration and the user-message
                // save. When the saved chat was edited, the edit already stores the new text, so
                // appending it again would duplicate the question.
                var replaced = await DropTheBranchThisTurnReplacesAsync(envelope, chatId, text).ConfigureAwait(false);
                RegisterInflightChatRequest(envelope.RequestId, chatId, text, replaced, hasUploads);
                await OpenTheTurnInMemoryAsync(chatId, envelope.RequestId, text).ConfigureAwait(false);
                Task<bool>? userPersistTask = null;
                try
                {
                    // The save is started without awaiting. It is skipped when the edit already
                    // stored the text, when uploads are present
                    // (TryPersistDeferredUserMessageAsync saves that message after planning, with
                    // its attachments), or when this chat is not persistable.
                    if (!replaced && !hasUploads && CanPersistFor(chatId))
                        userPersistTask = _chatPersistence.AppendMessageAsync(chatId, "user", text, null, null, null, null);

                    TryInitializeMacroServices();
                    // With no chat client, the turn is refused. RefuseTurnAsync stores an error
                    // assistant turn and then sends an error envelope.
                    if (_bedrockChatClient == null)
                    {
                        await AwaitUserMessagePersistAsync(envelope.RequestId, userPersistTask).ConfigureAwait(false);
                        await RefuseTurnAsync(bridge, envelope.RequestId, chatId, "host.aiUnavailable",
                            "The AI service is temporarily unavailable. Please try again in a moment.");
                        return;
                    }

                    // Reading the request and planner preflight both start before the limit result
                    // is awaited, so they run while it is pending.
                    var readingTask = ReadTheRequestAsync(chatId, text, envelope.Payload, ct);
                    var preflight = StartPlannerPreflight(request.UserText, ct);

                    var preTurnLimit = await preTurnLimitTask.ConfigureAwait(false);
                    // A null limit lets the turn proceed. Being over the limit stops only models
                    // that are not pay-as-you-go.
                    if (preTurnLimit != null && preTurnLimit.OverLimit && !ModelRegistry.IsPayAsYouGoModel(modelId))
                    {
                        await AwaitUserMessagePersistAsync(envelope.RequestId, userPersistTask).ConfigureAwait(false);
                        await SendLimitReachedAsync(bridge, envelope.RequestId, chatId, preTurnLimit);
                        return;
                    }

                    var activeDocType = GetActiveDocumentType();
                    var reading = await readingTask.ConfigureAwait(false);
                    var mode = BridgeTurnAuthority.ModeOf(envelope);
                    // A non-null handoff means another mode owns this request. The reply is the
                    // handoff, and planning never runs.
                    var handoff = OwningModeElsewhere(mode, reading, activeDocType,
                        DrawingSource.InHand(activeDocType, envelope.Payload));
                    if (handoff != null)
                    {
                        await AwaitUserMessagePersistAsync(envelope.RequestId, userPersistTask).ConfigureAwait(false);
                        await SendModeHandoffAsync(bridge, envelope.RequestId, chatId, handoff).ConfigureAwait(false);
                        return;
                    }

                    // The planning result carries the outcome, the turn policy used for the
                    // handoff offer, and the trace context whose id is stored with the reply.
                    var planning = await RunToolAgentPlanningAsync(bridge, envelope.RequestId, request, activeDocType,
                        modelId, 0, BridgeTurnAuthority.For(envelope), true, reading, preflight, ct, chatId,
                        envelope.Payload, attachments);
                    var planningOutcome = planning.Outcome;
                    // For upload turns, this is where the user message is saved, with the
                    // attachments planning stored. It runs before the reply is persisted.
                    await TryPersistDeferredUserMessageAsync(envelope.RequestId, planningOutcome?.SavedAttachments).ConfigureAwait(false);

                    var reply = "";
                    var responsePayload = new JObject();
                    string? localizedCode = null;
                    // Each case sets the transcript text in reply and fills responsePayload; a
                    // case may also replace the payload entirely.
                    switch (planningOutcome)
                    {
                        case AnswerOutcome answer:
                            reply = answer.Text;
                            // When the answer ends in a sources section, only the body is shown as
                            // text. The parsed sources are added only when at least one was found.
                            if (AnswerSourceCitations.TrySplitTrailingSection(reply, out var body, out var tail))
                            {
                                responsePayload.Add("text", body);
                                var sources = AnswerSourceCitations.FromModelAuthoredTail(tail);
                                if (sources != null && sources.Count > 0)
                                    responsePayload.Add("sources", sources);
                            }
                            else
                            {
                                responsePayload.Add("text", reply);
                            }
                            // Web-search sources from tool results are merged whether or not the
                            // model wrote its own sources section.
                            AnswerSourceCitations.MergeToolResultsInto(responsePayload, answer.WebSearchSources);
                            break;

                        case NativeToolOutcome nativeTool:
                            reply = nativeTool.Summary;
                            responsePayload.Add("text", reply);
                            AnswerSourceCitations.MergeToolResultsInto(responsePayload, nativeTool.WebSearchSources);
                            break;

                        case PreconditionOutcome precondition:
                            reply = precondition.Guidance;
                            responsePayload.Add("text", reply);
                            break;

                        case MacroOutcome:
                            // Model changes belong to another mode: answer with a handoff instead.
                            responsePayload = ModeHandoffReply.For(ModeOwnership.OwnerOf(RequestedWork.ModelChange));
                            // The transcript text is taken from the handoff payload, and is empty
                            // when that payload has no text.
                            reply = responsePayload.Value<string>("text") ?? string.Empty;
                            break;

                        case FailureOutcome failure:
                            // A user stop returns before any terminal reply. The partial assistant
                            // text and saved attachments are handed over so the stop can be
                            // recorded.
                            if (failure.IsUserCancellation)
                            {
                                await AwaitUserMessagePersistAsync(envelope.RequestId, userPersistTask).ConfigureAwait(false);
                                await HandleUserCancelledRequestAsync(bridge, envelope.RequestId, chatId,
                                    failure.PartialAssistantText, failure.SavedAttachments).ConfigureAwait(false);
                                return;
                            }
                            // A failure caused by the usage quota is reported as a limit-reached
                            // message instead of a failure reply.
                            var quota = failure.UsageLimit;
                            if (quota != null)
                            {
                                await AwaitUserMessagePersistAsync(envelope.RequestId, userPersistTask).ConfigureAwait(false);
                                await SendLimitReachedAsync(bridge, envelope.RequestId, chatId, quota);
                                return;
                            }
                            // FailureReply keeps the stored transcript and the wire payload
                            // separate, so the two may differ.
                            var failureReply = FailureReply.For(failure, AgentToolsUnavailable, null);
                            reply = failureReply.Transcript;
                            responsePayload = failureReply.Payload;
                            break;

                        // This branch also covers a null outcome. The payload stays empty here and
                        // gets its text and localized code below.
                        default:
                            reply = AgentToolsUnavailable.Transcript;
                            localizedCode = "agent.toolsUnavailable";
                            break;
                    }

                    // A payload without text gets the transcript text, unless it already carries
                    // an error. For example, the default case ends up as {text: reply}.
                    if (responsePayload["text"] == null && responsePayload["error"] == null)
                        responsePayload.Add("text", reply);
                    if (localizedCode != null)
                        LocalizedPayload.Stamp(responsePayload, localizedCode, null);
                    // The handoff offer is stamped before sealing, so sealing sees the final
                    // payload.
                    ModeHandoff.StampOffer(responsePayload, planning.TurnPolicy, planningOutcome);
                    SealEngineerFacingChatPayload(responsePayload);

                    var terminal = new BridgeEnvelope
                    {
                        Type = "chat-response",
                        RequestId = envelope.RequestId,
                        Payload = responsePayload
                    };
                    // Awaited before the terminal send so the user message is stored ahead of the
                    // assistant reply.
                    await AwaitUserMessagePersistAsync(envelope.RequestId, userPersistTask).ConfigureAwait(false);

                    // Only answers and native-tool results count as answered. This flag picks the
                    // title moment and is passed on to persistence.
                    var answered = planningOutcome is AnswerOutcome or NativeToolOutcome;
                    await SendTerminalAndPersistAsync(bridge, terminal, chatId,
                        responsePayload.Value<string>("text") ?? reply,
                        planning.TraceContext?.TraceId, answered);

                    // Fire-and-forget: the title call catches and logs its own failures and never
                    // delays the reply.
                    if (CanPersistFor(chatId))
                        _ = TryUpdateChatSummaryAsync(chatId,
                            answered ? TitleMoment.AfterASuccessfulExchange : TitleMoment.AfterAFailure, modelId);

                    Logger.Info("Bridge: ask-mode chat-response sent via shared agent runner");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation can be thrown anywhere in the try block. Attachments saved so
                    // far are resolved, the deferred user message is stored with them, and the
                    // stop is recorded.
                    await AwaitUserMessagePersistAsync(envelope.RequestId, userPersistTask).ConfigureAwait(false);
                    var saved = ResolveSavedAttachmentsForRequest(envelope.RequestId, chatId, null);
                    await TryPersistDeferredUserMessageAsync(envelope.RequestId, saved).ConfigureAwait(false);
                    await HandleUserCancelledRequestAsync(bridge, envelope.RequestId, chatId, null, saved).ConfigureAwait(false);
                }
                catch (UsageLimitException limitEx)
                {
                    // A limit hit raised as an exception during the turn gets the same
                    // limit-reached reply as the pre-turn check.
                    await AwaitUserMessagePersistAsync(envelope.RequestId, userPersistTask).ConfigureAwait(false);
                    await SendLimitReachedAsync(bridge, envelope.RequestId, chatId, limitEx.Info);
                }
                finally
                {
                    // This covers paths that left the try block before any earlier await. Awaiting
                    // a task that already finished returns at once. Cancellation is unregistered
                    // last, after upload cleanup and the in-flight entry.
                    await AwaitUserMessagePersistAsync(envelope.RequestId, userPersistTask).ConfigureAwait(false);
                    ScheduleAbandonedUploadCleanup(envelope.RequestId, chatId, null);
                    UnregisterInflightChatRequest(envelope.RequestId, null);
                    UnregisterRequestCancellation(envelope.RequestId, null);
                }
            }
        }

        /// <summary>
        /// Waits for the user message save started for this turn; a failed save is logged and the turn goes on.
        /// </summary>
        private async Task AwaitUserMessagePersistAsync(string requestId, Task<bool>? persist)
        {
            // Null means no save was started for this turn. A turn is marked as having its user
            // message persisted only after the save completes without throwing.
            if (persist == null) return;
            try
            {
                await persist.ConfigureAwait(false);
                MarkInflightUserMessagePersisted(requestId);
            }
            catch (Exception ex)
            {
                Logger.Warn("Bridge: user-message persist failed (turn continues): " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the model for a short topical title from the user's question plus the assistant's
        /// answer, then persists it (authenticated users only, async, non-blocking for the chat reply).
        /// </summary>
        private async Task<bool> TryUpdateChatSummaryAsync(
            string chatId, TitleMoment moment, string? modelId = null)
        {
            // Returns true only when a new title was stored. Every guard, empty reply or exception
            // ends with false.
            if (!CanPersistFor(chatId) || _bedrockChatClient == null) return false;
            // Usage from the title call is attributed to the "ask" mode with the chat-title hop,
            // not to the turn itself.
            using (Usage.UsageRequestContext.Enter(
                "ask", chatId,
                Vellafen.Shared.ModelHop.ChatTitle))
            {
            try
            {
                var chat = await _chatPersistence.GetChatAsync(chatId);
                // A chat that cannot be loaded, or has no message list, gets no title.
                if (chat?.Messages is not { } transcript) return false;
                // _titling chooses which exchange the title is drawn from for this moment; null
                // means no title is due.
                if (_titling.SourceFor(chat, moment) is not { } source) return false;
                var user = source.User;
                var assistant = source.Assistant;

                // Truncate to keep the prompt small.
                var userSnippet = user.Length > 200 ? user[..200] + "..." : user;
                // Example: a 250-character question becomes its first 200 characters plus "...",
                // 203 in all; the answer is cut the same way at 300.
                var assistantSnippet = assistant.Length > 300 ? assistant[..300] + "..." : assistant;

                var titlePrompt =
                    AgentPromptLibrary.ChatTitle.Render(new[]
                    {
                        ("user",      (object)userSnippet),
                        ("assistant", (object)assistantSnippet),
                    });

                // Reuse the chat model - simpler and avoids a separate client dependency for the title call.
                var summary = await _bedrockChatClient.SendChatAsync(titlePrompt,
                    CancellationToken.None, modelId);

                // A blank model reply leaves the title unchanged and returns false.
                if (!string.IsNullOrWhiteSpace(summary))
                {
                    // Strip any surrounding quotes the model might add and clamp length.
                    summary = summary.Trim().Trim('"', '\'').Trim();
                    // Quotes are stripped between whitespace trims. Example: a 100-character
                    // summary becomes 77 characters plus "...", exactly 80.
                    if (summary.Length > 80) summary = summary[..77] + "...";

                    await _chatPersistence.UpdateTitleAsync(chatId, summary);
                    // Recorded only after the stored title update finishes.
                    _titling.Titled(chatId, source);
                    Logger.Info($"Bridge: updated chat title to summary: {summary}");
                    return true;
                }
            }
            catch (Exception titleEx)
            {
                Logger.Warn($"Bridge: TryUpdateChatSummaryAsync failed: {titleEx.Message}");
            }
            return false;
            }
        }

        /// <summary>
        /// Chat-list payload that carries an error reason in place of the list.
        /// </summary>
        internal static Newtonsoft.Json.Linq.JObject UndeliverableChatListPayload(string reason, bool append) =>
            new Newtonsoft.Json.Linq.JObject
            {
                ["error"] = reason,
                ["append"] = append,
            };

        /// <summary>
        /// Index in the full message list of the <paramref name="ordinal"/>-th <see cref="ChatMessage.Role"/> <c>"user"</c>
        /// entry (same order as when truncating agent history to that question).
        /// </summary>
        internal static int IndexOfUserMessage(IReadOnlyList<ChatMessage> messages, int ordinal)
        {
            // Counts only user-role entries, compared case-insensitively. Example: roles [user,
            // assistant, user, assistant] with ordinal 1 return index 2. A negative ordinal, or
            // one past the last user message, returns -1.
            int userCount = 0;
            for (int i = 0; i < messages.Count; i++)
            {
                if (!string.Equals(messages[i].Role, "user", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (userCount == ordinal) return i;
                userCount++;
            }
            return -1;
        }

        /// <summary>
        /// True for a title that still looks like the raw first question (or empty).
        /// A title counts as a real summary only when it is at most <see cref="MaxGeneratedTitleChars"/>
        /// characters and has no more than eight words.
        /// </summary>
        internal static bool LooksLikeAFirstMessage(string? title)
        {
            // Null, empty or whitespace titles count as unsummarized. Example: an 11-word title
            // within the length cap still returns true.
            var trimmed = title?.Trim() ?? "";
            if (trimmed.Length == 0) return true;
            if (trimmed.Length > MaxGeneratedTitleChars) return true;
            // More than eight space/tab/line-delimited words reads as a question, not a title.
            var words = trimmed.Split(TitleWordSeparators, StringSplitOptions.RemoveEmptyEntries);
            return words.Length > 8;
        }

        /// <summary>
        /// Fills in real titles for chats whose stored title still looks like the raw first question.
        /// Only one backfill runs per process at a time. When at least one rename lands this pushes a
        /// refreshed page that replaces the whole list.
        /// </summary>
        private async Task BackfillChatTitlesAsync(
            IReadOnlyList<ChatRecord> chats, IWebViewBridge bridge)
        {
            // Nothing is claimed when there is no client or no chat, so the early return needs no
            // flag reset.
            if (_bedrockChatClient == null || chats.Count == 0) return;
            // Exchange sets the flag and returns its old value. A caller that sees 1 leaves
            // without touching the flag, and only the caller that set it resets it in finally.
            if (Interlocked.Exchange(ref _titleBackfillRunning, 1) == 1) return;
            try
            {
                int named = 0;
                // Candidates are taken in list order, at most MaxTitleBackfillPerOpen, and titled
                // one at a time because each call is awaited.
                foreach (var chat in chats
                    .Where(c => LooksLikeAFirstMessage(c.Title))
                    .Take(MaxTitleBackfillPerOpen))
                {
                    if (CanPersistFor(chat.ChatId) &&
                        await TryUpdateChatSummaryAsync(
                            chat.ChatId, TitleMoment.Backfill).ConfigureAwait(false))
                        named++;
                }
                // With no renames, no refreshed list is sent.
                if (named == 0) return;

                // Renamed rows may move on updatedAt, so the first page is reloaded and replaces the list.
                var refreshed = await _chatPersistence.ListChatsAsync(null, 50).ConfigureAwait(false);
                // A page that comes back with all 50 rows is flagged as possibly having more.
                await bridge.SendAsync(new BridgeEnvelope
                {
                    Type = "chat-list-result",
                    Payload = ChatListEnrichment.BuildPayload(
                        refreshed, _contextPipelineManager?.GetActiveDocHandle(),
                        refreshed.Count >= 50, false,
                        _chatPersistence.Outbox.PendingCount, _chatPersistence.Outbox.HasFailures)
                }).ConfigureAwait(false);
                Logger.Info($"[Chat] backfilled {named} chat title(s)");
            }
            catch (Exception ex)
            {
                Logger.Warn($"[Chat] title backfill failed: {ex.Message}");
            }
            finally
            {
                // Resetting in finally releases the flag after a failure as well.
                Interlocked.Exchange(ref _titleBackfillRunning, 0);
            }
        }

        /// <summary>
        /// Always replies with chat-load-result. found is false for a chat that cannot be persisted
        /// or is not stored.
        /// </summary>
        private async Task HandleChatLoadAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var chatId = envelope.Payload?["chatId"]?.ToString();
            // Signed-out users and blank ids also get found=false without any fetch.
            if (!CanPersistFor(chatId)) // also guards held chats: never fetch one with credentials
            {
                await bridge.SendAsync(new BridgeEnvelope { Type = "chat-load-result", RequestId = envelope.RequestId, Payload = new JObject { ["found"] = false } });
                return;
            }

            var chat = await _chatPersistence.GetChatAsync(chatId);
            if (chat == null)
            {
                await bridge.SendAsync(new BridgeEnvelope { Type = "chat-load-result", RequestId = envelope.RequestId, Payload = new JObject { ["found"] = false } });
                return;
            }

            // Seed the chat's agent sessions with the reference attachments found in the loaded transcript.
            var archived = ChatAttachmentCatalog.CollectReferenceAttachments(chat.Messages);
            // Without a context pipeline, seeding is skipped. chatId is non-null here because
            // CanPersistFor returned true.
            _contextPipelineManager?.AgentSessionManager
                .SeedReferenceAttachments(chatId!, archived);

            var messagesArray = new JArray();
            // Messages keep their stored order and are converted to the wire form one by one.
            foreach (var m in chat.Messages)
            {
                messagesArray.Add(ChatAttachmentCatalog.ToMessageWire(m));
            }

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-load-result",
                RequestId = envelope.RequestId,
                Payload = new JObject
                {
                    ["found"] = true,
                    ["chatId"] = chat.ChatId,
                    ["title"] = chat.Title,
                    ["initialQuery"] = chat.InitialQuery ?? chat.Title,
                    ["updatedAt"] = chat.UpdatedAt,
                    ["messages"] = messagesArray
                }
            });
        }

        /// <summary>
        /// The chat create-result wire shape. <c>chatId</c> is the turn's id regardless of
        /// the outcome; <c>success</c> reports whether the chat was created.
        /// </summary>
        private static JObject ChatCreateResultPayload(ChatCreation? created, string turnChat)
        {
            // Example: a failed creation gives {success:false, chatId:turnChat}. retained is added
            // only when a chat was created.
            var payload = new JObject
            {
                ["success"] = created != null,
                ["chatId"] = turnChat,
            };
            if (created != null) payload["retained"] = created.Retained;
            return payload;
        }

        private async Task HandleGetAttachmentUrlAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var s3Key = envelope.Payload?["s3Key"]?.ToString();
            string? url = null;
            try
            {
                // A blank key skips the lookup. The reply then reports success false with an empty
                // url, which is also what a failed lookup returns.
                if (!string.IsNullOrWhiteSpace(s3Key))
                    url = await _chatPersistence.GetAttachmentUrlAsync(s3Key);
            }
            catch (Exception ex)
            {
                Logger.Warn("get-attachment-url failed: " + ex.Message);
            }

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "get-attachment-url-result",
                RequestId = envelope.RequestId,
                Payload = new JObject
                {
                    ["success"] = url != null,
                    ["url"] = url ?? ""
                }
            });
        }

        #endregion

        /// <summary>
        /// Returns null with CancellationToken.None for a blank id. Otherwise the new source is
        /// stored under the id, and its token is what TryCancelRequest triggers.
        /// </summary>
        internal CancellationTokenSource? RegisterRequestCancellation(string requestId, out CancellationToken token)
        {
            token = CancellationToken.None;
            if (string.IsNullOrWhiteSpace(requestId)) return null;

            var cts = new CancellationTokenSource();
            // A request id registered again cancels and releases the earlier source.
            _requestCancellations.AddOrUpdate(requestId, cts, (_, old) =>
            {
                // Errors from cancelling or disposing the replaced source are swallowed, so
                // registration still completes.
                try { old.Cancel(); } catch { }
                try { old.Dispose(); } catch { }
                return cts;
            });
            token = cts.Token;
            return cts;
        }

        internal void UnregisterRequestCancellation(string requestId, CancellationTokenSource? owned = null)
        {
            if (string.IsNullOrWhiteSpace(requestId)) return;

            // With an owner given, the entry is removed only if it still holds that exact source.
            // A newer source registered under the same id is left in place.
            if (owned != null)
            {
                // Only remove the entry when it is still the caller's own source.
                if (_requestCancellations.TryRemove(
                        new KeyValuePair<string, CancellationTokenSource>(requestId, owned)))
                {
                    try { owned.Dispose(); } catch { }
                }
                return;
            }

            // Without an owner, whatever source is registered under the id is removed and
            // disposed.
            if (_requestCancellations.TryRemove(requestId, out var cts))
            {
                try { cts.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// True when a source is registered and Cancel does not throw. The entry stays registered
        /// until UnregisterRequestCancellation removes it.
        /// </summary>
        internal bool TryCancelRequest(string requestId)
        {
            if (string.IsNullOrWhiteSpace(requestId)) return false;
            if (!_requestCancellations.TryGetValue(requestId, out var cts)) return false;
            try
            {
                cts.Cancel();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears approval state and any pending concept answer for the request before cancelling.
        /// Only the cancel result is returned.
        /// </summary>
        private bool CloseTurn(string requestId)
        {
            _approvalTurns.Discard(requestId);
            _conceptSets.TryTakeTheAnswer(requestId, out _);
            return TryCancelRequest(requestId);
        }

        private void HandleCancelRequest(BridgeEnvelope envelope)
        {
            // The request id named in the payload takes precedence over the envelope's own id.
            // When both are blank, the message is ignored.
            var requestId = envelope.Payload?["requestId"]?.ToString();
            if (string.IsNullOrWhiteSpace(requestId)) requestId = envelope.RequestId;
            if (string.IsNullOrWhiteSpace(requestId)) return;

            var chatId = envelope.Payload?["chatId"]?.ToString();
            var partialAssistantText = envelope.Payload?["partialAssistantText"]?.ToString();
            // The stop text is staged before CloseTurn triggers cancellation, so it already exists
            // when the cancelled turn reacts.
            StageStopDisplayText(chatId, partialAssistantText);

            var cancelled = CloseTurn(requestId);
            // cancelled is false when no source was registered for the id or Cancel threw.
            Logger.Warn($"[Bridge] cancel-request requestId={requestId} cancelled={cancelled}");
            BuildDiagnostics.Log("cancel.request", new System.Text.Json.Nodes.JsonObject
            {
                ["requestId"] = requestId,
                ["cancelled"] = cancelled,
                ["chatId"] = chatId,
            });
        }

        /// <summary>
        /// Requires a signed-in user, a non-blank id and a chat that is not held locally.
        /// NotNullWhen lets callers treat chatId as non-null after true.
        /// </summary>
        private static bool CanPersistFor([NotNullWhen(true)] string? chatId) =>
            UserAuthService.IsSignedIn && !string.IsNullOrWhiteSpace(chatId) && !LocalChat.Holds(chatId);

        /// <summary>
        /// The value is a zero-based count of user messages. A missing or null value gives -1,
        /// meaning the turn is not an edit.
        /// </summary>
        private static int EditedFromUserMessageIn(BridgeEnvelope envelope) =>
            envelope.Payload?["editedFromUserMessage"]?.Value<int?>() ?? -1;

        /// <summary>
        /// When this turn edits an earlier user message, drops the branch it replaces from the agent history
        /// and the saved chat. True only when the saved chat was edited.
        /// </summary>
        private async Task<bool> DropTheBranchThisTurnReplacesAsync(BridgeEnvelope envelope, string chatId, string newText)
        {
            var ordinal = EditedFromUserMessageIn(envelope);
            if (ordinal < 0) return false;

            // Agent history is cut back even for chats that are not persisted, before the
            // persistence check.
            TruncateAgentHistoryForEdit(chatId, ordinal);
            if (!CanPersistFor(chatId)) return false;

            var chat = await _chatPersistence.GetChatAsync(chatId).ConfigureAwait(false);
            // A missing chat, or an ordinal with no matching user message, gives -1. The log shows
            // the ordinal as a one-based number.
            var messageIndex = chat == null ? -1 : IndexOfUserMessage(chat.Messages, ordinal);
            if (messageIndex == -1)
            {
                Logger.Warn($"[ChatEdit] chat {chatId} has no user message number {ordinal + 1}; " +
                    "the replaced branch stays in the saved chat.");
                return false;
            }

            // On failure the saved chat keeps the old branch, while the agent history was already
            // truncated above.
            var edit = await _chatPersistence.EditUserMessageAndTruncateAsync(chatId, messageIndex, newText).ConfigureAwait(false);
            if (!edit.Success)
            {
                Logger.Warn($"[ChatEdit] chat {chatId} kept the {ordinal}-onward branch the user replaced.");
                return false;
            }

            // The edit removed messages, so reference attachments are re-seeded from what remains.
            // Each session of the chat is marked as not hydrated.
            _contextPipelineManager?.AgentSessionManager.SeedReferenceAttachments(
                chatId, ChatAttachmentCatalog.CollectReferenceAttachments(edit.Messages));
            foreach (var session in _contextPipelineManager?.AgentSessionManager.GetSessionsForChat(chatId)
                         ?? Array.Empty<AgentSession>())
            {
                session.ReferenceAttachmentsHydrated = false;
            }
            return true;
        }

        /// <summary>
        /// Wraps a plain code and message in a CodedRefusal with no handoff argument.
        /// </summary>
        private Task RefuseTurnAsync(IWebViewBridge bridge, string requestId, string chatId,
            string code, string message, JObject? detail = null) =>
            RefuseTurnAsync(bridge, requestId, chatId, new CodedRefusal(code, message, null), detail);

        private async Task RefuseTurnAsync(IWebViewBridge bridge, string requestId, string chatId,
            CodedRefusal refusal, JObject? detail = null)
        {
            // The error turn is stored before the error envelope is sent. Both use the same
            // payload, built twice from the same inputs.
            await PersistAssistantTurnAsync(chatId, requestId, refusal.Transcript, "error",
                RefusalPayload(refusal, detail), null, null);
            await SendRefusalAsync(bridge, requestId, refusal, detail);
        }

        private static JObject RefusalPayload(CodedRefusal refusal, JObject? detail)
        {
            // Builds a localized error payload from the host code and transcript, then stamps the
            // refusal's handoff mode onto it.
            var payload = LocalizedPayload.Error(refusal.HostCode, refusal.Transcript, detail);
            ModeHandoff.Stamp(payload, refusal.HandoffMode);
            return payload;
        }

        private static Task SendRefusalAsync(IWebViewBridge bridge, string requestId, CodedRefusal refusal, JObject? detail) =>
            bridge.SendAsync(new BridgeEnvelope
            {
                Type = "error",
                RequestId = requestId,
                Payload = RefusalPayload(refusal, detail)
            });
    }
}
