using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Session;
using Vellafen.Shared;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        // Learned-for-this-chat is remembered on the chat SESSION, not in
        // memory here: the pane is recreated when the task pane hides, and
        // the learn plus two answers each cost minutes and tokens.
        // Learns the attached references for THIS chat only, then says what
        // it did not take and why. Returns whether the turn may answer.
        private async Task<bool> LearnedForThisChatAsync(
            BridgeEnvelope envelope, IWebViewBridge bridge, string chatId,
            ReferenceDrawingPackage package,
            IReadOnlyList<Vellafen.Drawings.Reference.AttachedReference> attached,
            IReadOnlyList<RefusedReference> refusedAtPick, ISldWorks swApp,
            Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction
                .FeatureTreeExtractor extractor, ISynchronizeInvoke uiTarget,
            DrawingChatTranscript transcript, bool answersTheTurn,
            DrawingRequest request, System.Threading.CancellationToken ct)
        {
            var requestId = envelope.RequestId;
            var startedAt = DateTime.UtcNow;
            // The walk that pays the backend calls — 8 s on a clean run, 93 s
            // when the backend SLOWED DOWN.
            SendDrawingProgress(bridge, requestId, DrawingSteps.LearningStandard);

            // A learn is billed for the time it runs: a signed-out one would
            // out-live the session that owns it and keep spending under the
            // next account.
            var whileSignedIn =
                System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                    ct, _accountTenure.Lease().Ended);
            // The finally disposes the linked source on every exit, including a cancel or a learn
            // that throws, so it does not keep listening to the lease after this turn is over.
            try
            {
                // Runs one learn at a time: this waits for any learn already in flight, and the
                // linked token lets either the turn's cancel or the end of the signed-in lease
                // stop the wait as well as the learn.
                await _learnRuns.WhenIdleAsync(whileSignedIn.Token).ConfigureAwait(false);
                var outcome = await new ChatReferenceLearning(
                        new ReferencePatternLearner(swApp, uiTarget, extractor, _bedrockChatClient,
                            DrawingModelIdOrDefault(envelope), ReferenceRecordUse.KeptLocally),
                        ChatReferenceLearning.RootIn(VellafenFolders.Current))
                    .LearnAsync(package, chatId, _drawingSessions.ScopeOf(chatId),
                        new LearnProgress(step => SendDrawingProgress(bridge, requestId, step), null),
                        whileSignedIn.Token).ConfigureAwait(false);
                var scope = outcome.Scope;

                var audit = Vellafen.Drawings.Reference.AttachedReferenceLearnAudit
                    .Evaluate(scope.Standard, attached);
                var reply = ChatReferenceReply.AfterLearning(refusedAtPick, audit,
                    outcome.GapsByFingerprint, AskedToRecreate(envelope, request));

                DrawingTelemetry.Emit("chat_learn", new
                {
                    standardId = scope.StandardId,
                    referenceNames = attached.Select(reference => reference.DisplayName),
                    referencesLearned = audit.Learned,
                    referencesEmpty = audit.Unlearned,
                    notUsedBecause = reply.NotUsedBecause
                        .GroupBy(code => code, StringComparer.Ordinal)
                        .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal),
                    familyCount = scope.Standard.SourcePatterns.Count,
                    templateAttached = scope.TemplatePath != null,
                    elapsedMs = (int)(DateTime.UtcNow - startedAt).TotalMilliseconds,
                });

                // Sticky across a reply the USER interrupts: the learn ran,
                // and the next send mostly isn't a repeat.
                if (reply.StopsTheTurn) _drawingSessions.Abandon(chatId, scope);
                else _drawingSessions.RememberScope(chatId, scope);

                return await SayTheReplyAsync(bridge, requestId, transcript, reply,
                    answersTheTurn).ConfigureAwait(false);
            }
            finally
            {
                // Learning can run for minutes.
                whileSignedIn.Dispose();
            }
        }

        // The turn ends when the reply does — unless there is an answer to
        // give, in which case the learn reports and the turn goes on.
        private async Task<bool> SayTheReplyAsync(IWebViewBridge bridge, string requestId,
            DrawingChatTranscript transcript, ChatReferenceReply reply, bool answersTheTurn)
        {
            var words = reply.Said;
            // No words to say means nothing is sent or written to the transcript. The turn goes on
            // unless the reply itself stops it.
            if (words is null) return !reply.StopsTheTurn;
            transcript.Append("assistant", words.Transcript);
            // A learn followed by an ANSWER is announced BY the answer — text
            // and standard chip together. Saying "Learning done" as its own
            // card (progress) clears the working state before the answer's
            // stream can restore it, so a long post-learn request vanishes
            // until it FAILS — which is what the user saw on the E2E.
            if (reply.StopsTheTurn || answersTheTurn)
            {
                // A terminal reply goes out when the reply ends the turn or carries the turn's
                // answer. Otherwise the words become a "said" note and the turn stays open.
                await SendDrawingResponseAsync(bridge, requestId, words).ConfigureAwait(false);
            }
            else
            {
                SendDrawingSaid(bridge, requestId, words);
            }
            // The result is the same whichever way the words went out: true only when the reply
            // does not stop the turn.
            return !reply.StopsTheTurn;
        }

        // Names what was saved for the turn — nothing else. `answersTheTurn`:
        // the agent's reply carries the note, like the learn's own reply.
        private async Task<bool> TemplateForThisChatAsync(IWebViewBridge bridge,
            string requestId, string chatId, ReferenceDrawingPackage package,
            DrawingAttachmentRoles roles, ChatReferenceReply refusedAtPick,
            DrawingChatTranscript transcript, bool answersTheTurn)
        {
            // No drawing to read is not a reason to forget what else was attached.
            var scope = _drawingSessions.ScopeOf(chatId) is { } here
                ? ChatReferenceLearning.WithTemplate(package, here) : null;
            // A scope is only replaced when the chat already had one. With none there is nothing
            // to add the template to, and no new scope is created here.
            if (scope is not null) _drawingSessions.RememberScope(chatId, scope);
            var named = scope is not null;

            // Mixed files must not earn a table read — the user did not
            // say what they were (E2E: layout notes with the xlsx dataset).
            var forgot = DrawingAttachmentSetupReply.LeavesSomethingUnused(roles, named);
            // Setup sentences are added only when an attachment would go unused, or when this
            // reply answers the turn and no template was named. Otherwise nothing is added.
            var setup = forgot || (answersTheTurn && !named)
                ? DrawingAttachmentSetupReply.For(roles, named)
                : [];
            // The reference check is said once, with the answer it explains
            // — not held as a seeded note.
            var said = refusedAtPick.Sentences
                .Concat(setup)
                .Concat(scope?.TemplatePath is { } used
                    ? new[] { ChatReferenceReply.LearnedForThisChat(new[] { Path.GetFileName(used) }) }
                    : [])
                .ToList();

            await SayTheReplyAsync(bridge, requestId, transcript,
                refusedAtPick with { Sentences = said }, answersTheTurn).ConfigureAwait(false);
            // Always true: saving a template never stops the turn, whatever SayTheReplyAsync
            // returns.
            return true;
        }

        // Nothing to learn the intent from: start it when the folders are
        // already on disk, say how far along it is when it is running, and
        // otherwise point at the screen an attachment does NOT use.
        private async Task HandleLearnIntentWithoutFilesAsync(IWebViewBridge bridge,
            string requestId, DrawingChatTranscript transcript)
        {
            // A non-null claim means a learn is already running under the current lease. Its
            // progress is followed and its result reported instead of starting a second one.
            var run = _learnRuns.Claim(_accountTenure.Lease());
            if (run is not null)
            {
                Logger.Info(
                    "[Bridge] drawing-chat: learn intent with no files — reporting the in-flight learn run.");
                SendDrawingProgress(bridge, requestId, DrawingSteps.LearningStandard);
                run.Progress.Follow(step =>
                    SendDrawingProgress(bridge, requestId, step));
                try
                {
                    // The run owns its own cancel token — nothing to share here.
                    var standard = await run.Learning.ConfigureAwait(false);
                    // Learning rewrites the backend cache; without this the
                    // next "What is my standard?" read a pre-learn disk copy.
                    ActiveStandard.Invalidate();
                    var summary = StandardSummaryRenderer.RenderShort(standard);
                    transcript.Append("assistant", summary);
                    await SendDrawingStandardAsync(bridge, requestId, true, summary, standard)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Any failure of the shared run, cancellation included, becomes one error
                    // reply, and that reply ends the turn.
                    var failure = HostFailure.Of(ex, "drawings.standardLearnFailed",
                        "Failed to learn the drawing standard");
                    await SendDrawingErrorAsync(bridge, requestId, failure);
                }
                // A running learn answers the turn by itself, through the standard or the error,
                // so the "add reference drawings" reply is skipped.
                return;
            }

            // "Add some" names the screen an attachment does NOT use — the
            // target answers in English and NEVER says "File > Reference
            // Drawings" to someone who attached a PDF.
            var nothing =
                "Add reference drawings in Settings > Drawing standards to learn your company standard. A drawing attached here, a .SLDDRW or a PDF of one, is used for this chat only.";
            transcript.Append("assistant", nothing);
            await SendDrawingResponseAsync(bridge, requestId, nothing);
        }

        private async Task SendStandardDetailsAsync(
            IWebViewBridge bridge,
            string requestId,
            DrawingChatTranscript transcript,
            System.Threading.CancellationToken ct)
        {
            // Shared with the request path: reread only when the backend's
            // fingerprint says the standard changed. Concurrent "what is
            // my standard?" / "drawing request" turns previously each GET.
            var (present, raw) = await ActiveStandard.ReadAsync(ct).ConfigureAwait(false);
            string markdown;
            // The order matters. Stored text wins. An empty read with no presence value means the
            // backend was not reached. A known absence means nothing has been learned yet.
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var standard = ActiveDrawingStandardCache.Parse(raw);
                // A standard that parses to null, or has no summary, still exists. The user is
                // told to add its drawings again rather than being told nothing is learned.
                markdown = !string.IsNullOrWhiteSpace(standard?.MarkdownSummary)
                    ? standard.MarkdownSummary
                    : "Your learned standard exists, but no detailed summary is stored for it. Add its reference drawings again in Settings > Drawing standards to regenerate it.";
            }
            else if (!present.HasValue)
            {
                markdown = "I couldn't reach the backend to read your learned standard — check your connection and sign-in, then ask again.";
            }
            else
            {
                markdown = "No company standard is learned yet. Add reference drawings (.SLDDRW or PDF) in Settings > Drawing standards and I'll learn your standard from them.";
            }
            transcript.Append("assistant", markdown);
            // This asks about the standard — it does not answer a request about
            // a drawing, so no drawing result comes back with it. That result is
            // what anchors the standard chip under the answer.
            await SendDrawingResponseAsync(bridge, requestId, markdown);
        }

        /// <summary>
        /// Built lazily on first use and then reused for the life of this handler, so every turn
        /// reads the same tracker.
        /// </summary>
        private PartsSavedAtTurnStart PartsSaved => _partsSaved ??= new PartsSavedAtTurnStart(
            SolidWorksThread, GetSldWorksFromExecutor);

        /// <summary>
        /// Names the parts a multi-part document cannot open, records them on
        /// the turn, and warns about them in the chat.
        /// </summary>
        private void TellTheMissingParts(IWebViewBridge bridge, BridgeEnvelope envelope,
            ISldWorks swApp, string modelPath, DrawingChatTranscript transcript)
        {
            var missing = OpenAssemblyParts.Missing(SolidWorksThread, swApp, DrawingModel.Read, modelPath);
            // Recorded even when nothing is missing, so the turn holds an empty list rather than
            // an older one.
            TurnMissingParts.Record(envelope, missing);
            if (missing.Any)
            {
                SayAsAWarning(bridge, envelope.RequestId, transcript, DrawingSteps.PartsMissing(missing));
            }
        }

        private static string ChatOf(BridgeEnvelope envelope) =>
            envelope.Payload?["chatId"]?.ToString();

        private static string TextOf(BridgeEnvelope envelope) =>
            envelope?.Payload?["text"]?.ToString();

        private static void HoldTheWordsOfTheRequest(BridgeEnvelope envelope, string words)
        {
            // Without a payload the words are dropped, and WordsOfTheRequest falls back to the
            // text.
            if (envelope.Payload is not null)
            {
                envelope.Payload["drawingRequestWords"] = words;
            }
        }

        private static string WordsOfTheRequest(BridgeEnvelope envelope) =>
            envelope.Payload?["drawingRequestWords"]?.ToString() ?? TextOf(envelope) ?? "";

        /// <summary>
        /// Fire-and-forget: the send task is discarded, so progress never delays the caller and a
        /// failed send is not seen here.
        /// </summary>
        private static void SendDrawingProgress(IWebViewBridge bridge, string requestId, LocalizedText step) =>
            SendDrawingStepAsync(bridge, requestId, step);

        private static Task SendDrawingStepAsync(IWebViewBridge bridge, string requestId, LocalizedText step) =>
            bridge.SendAsync(new BridgeEnvelope
            {
                Type = "drawing-progress",
                RequestId = requestId,
                Payload = step.StampOnto(AgentProgressWire.ToJObject(new DrawingProgressPayload(step.Transcript)))
            });

        private static Action<LocalizedText> ProgressTo(IWebViewBridge bridge, string requestId) =>
            step => SendDrawingProgress(bridge, requestId, step);

        private static Task SendDrawingAliveAsync(
            IWebViewBridge bridge,
            string requestId,
            TimeSpan? quietFor) => bridge.SendAsync(new BridgeEnvelope
            {
                Type = "drawing-alive",
                RequestId = requestId,
                Payload = AgentProgressWire.ToJObject(new DrawingAlivePayload(
                    quietFor is { } quiet ? (long)quiet.TotalMilliseconds : (long?)null))
            });

        // What the inspection actually saw, into Diagnostics — read on a failed
        // turn, where the user only saw the answer.
        private static void LogDrawingDiagnostics(IEnumerable<string> diagnostics)
        {
            foreach (var diagnostic in diagnostics)
                Logger.Info("[Drawings] " + diagnostic);
        }

        private static void SendDrawingLog(IWebViewBridge bridge, string requestId, LocalizedText line) =>
            SendDrawingLogPayload(bridge, requestId, line.StampOnto(DrawingLogOf(line.Transcript, "info")));

        private static void SendDrawingWarning(IWebViewBridge bridge, string requestId, LocalizedText line) =>
            SendDrawingLogPayload(bridge, requestId, line.StampOnto(DrawingLogOf(line.Transcript, "warning")));

        private static void SendDrawingSaid(IWebViewBridge bridge, string requestId, LocalizedText line) =>
            SendDrawingLogPayload(bridge, requestId, line.StampOnto(DrawingLogOf(line.Transcript, "said")));

        private static void SendDrawingRefusal(IWebViewBridge bridge, string requestId, LocalizedText refusal) =>
            SendDrawingLogPayload(bridge, requestId, refusal.StampOnto(DrawingLogOf(refusal.Transcript, "refused")));

        // The card reads the locales JSON of `payload`; the transcript beside it
        // is what stays on disk — a file reading only in the development language.
        private static JObject DrawingLogOf(string message, string level) =>
            AgentProgressWire.ToJObject(new DrawingLogPayload(message, level));

        private static void SendDrawingLogPayload(IWebViewBridge bridge, string requestId, JObject payload) =>
            bridge.SendAsync(new BridgeEnvelope
            {
                Type = "drawing-log",
                RequestId = requestId,
                Payload = payload
            });

        // Drawing terminal reply — the UI's state-machine contract for the
        // request lifecycle. BOTH drawing result handlers (success + error)
        // must use this, end with the same chat-clear, and are persisted via
        // the same transcript writer.
        private Task SendDrawingResponseAsync(
            IWebViewBridge bridge,
            string requestId,
            string message,
            ReviewSheetOutcome review = null) =>
            // The review rides the TERMINAL payload itself: a card is a live
            // request's progress and is cleared off the screen when the result
            // lands (E2E finding), so anything in the body above suffers the
            // same fate.
            SendDrawingAnswerAsync(bridge, requestId, message,
                WithReview(AgentProgressWire.ToJObject(new ChatTextPayload(message)), review));

        private Task SendDrawingResponseAsync(
            IWebViewBridge bridge,
            string requestId,
            DrawingAnswer answer) =>
            SendDrawingResponseAsync(bridge, requestId, answer.Worded);

        internal static JObject WithReview(JObject payload, ReviewSheetOutcome review)
        {
            // Mutates and returns the same object. A null review leaves the payload exactly as it
            // was.
            if (review is not null) payload[DrawingReviewKey] = AgentProgressWire.ToJObject(review);
            return payload;
        }

        // A refused sentence travels as one — the OS language speaks it,
        // not the development language (E2E).
        // The one terminal reply path: the chat record keeps the machine
        // `text`, and the payload carries the locale stamp the UI paints from.
        private Task SendDrawingResponseAsync(
            IWebViewBridge bridge,
            string requestId,
            LocalizedText answer,
            ReviewSheetOutcome review = null) =>
            SendDrawingAnswerAsync(bridge, requestId, answer.Transcript,
                answer.StampOnto(WithReview(AgentProgressWire.ToJObject(new ChatTextPayload(answer.Transcript)), review)));

        private async Task SendDrawingAnswerAsync(
            IWebViewBridge bridge, string requestId, string message, JObject payload)
        {
            // Parts left modified are said first, so the notice lands before the terminal reply
            // and not after it.
            SayPartsLeftModified(bridge, requestId);
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-response",
                RequestId = requestId,
                Payload = payload
            });

            // Persist the final assistant message so chat history survives
            // reload. Best-effort.
            await PersistDrawingAssistantAsync(requestId, message).ConfigureAwait(false);
        }

        private static Task SendDrawingStandardAsync(IWebViewBridge bridge,
            string turnRequestId, bool answersTheTurn, string markdown,
            CompanyDrawingStandard standard = null) =>
            bridge.SendAsync(DrawingStandardEnvelope.For(
                turnRequestId, answersTheTurn, markdown, standard));

        private async Task SendDrawingHandoffAsync(
            IWebViewBridge bridge,
            string requestId,
            string targetMode)
        {
            // Tell the frontend the drawing finished — and where to go next — before
            // the handoff result itself. The type must be one ChatContext recognises:
            // "drawing-done" is not, so nothing cleared the busy state or the
            // assistant label, and a turn that still had the model tree to read kept
            // the queue gated until the composer was closed and reopened (E2E).
            var payload = ModeHandoffReply.For(targetMode);
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-response",
                RequestId = requestId,
                Payload = payload
            }).ConfigureAwait(false);
            // If the handoff payload has no "text", an empty string is passed and the guard in
            // PersistDrawingAssistantAsync skips the write.
            await PersistDrawingAssistantAsync(
                    requestId, payload.Value<string>("text") ?? string.Empty, payload)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The assistant turn a drawing reply leaves behind, written where the
        /// macro path writes it and under the same wire shape. A handoff needed this
        /// most: its whole answer is the display payload, so without it the
        /// destination hydrated the chat with no record that anything had happened —
        /// only the model finding the last assistant message recovered this.
        /// </summary>
        private async Task PersistDrawingAssistantAsync(
            string requestId, string message, JObject terminalPayload = null)
        {
            // A blank id or blank message writes nothing. The same applies when the turn has no
            // chat mapped to it.
            if (string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(message)) return;
            var chatId = _drawingSessions.ChatForTurn(requestId);
            if (chatId is null) return;

            try
            {
                // A plain message is stored without a wire type. Only a full terminal payload is
                // tagged "chat-response".
                await PersistAssistantTurnAsync(chatId, requestId, message,
                    terminalPayload is null ? null : "chat-response",
                    terminalPayload).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures are only logged. The reply has already gone to the panel and is not
                // retried.
                Logger.Warn("[Drawings] persist assistant turn failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Parts that left the SolidWorks window during the drawing request — said
        /// exactly once, before the REQUEST's answer, where the macro path raises
        /// its own notice (BridgeMessageHandler.Agent). After the answer, a thank-you
        /// and the notice read as a second request the user never made.
        /// </summary>
        private void SayPartsLeftModified(IWebViewBridge bridge, string requestId)
        {
            var chatId = _drawingSessions.ChatForTurn(requestId);
            SayDrawingLines(bridge, requestId,
                chatId is not null ? GetDrawingTranscript(chatId) : null,
                PartsSaved.LeftModified(requestId));
        }

        /// <summary>
        /// Sends each as a note and records it in the chat transcript — the
        /// target of a drag, or the notice that follows the answer. Not gated
        /// on standards; both are directly about a request that is running.
        /// </summary>
        private static void SayDrawingLines(IWebViewBridge bridge, string requestId,
            DrawingChatTranscript transcript, IEnumerable<LocalizedText> lines)
        {
            foreach (var line in lines)
            {
                SendDrawingSaid(bridge, requestId, line);
                // A null transcript only skips the record. The note is still sent.
                transcript?.Append("assistant", line.Transcript);
            }
        }

        /// <summary>
        /// Interim text while work is still open — the learn step before its
        /// progress, a value the user should see land beside its own sentence.
        /// Dimension verdicts do not use this: they decorate THIS request's
        /// answer through the durable output, never by saying it twice.
        /// </summary>
        private static void SayAsAStage(IWebViewBridge bridge, string requestId,
            DrawingChatTranscript transcript, LocalizedText line)
        {
            // Progress is sent first, then the same line as a note, so the working state shows the
            // stage and the chat keeps it.
            SendDrawingProgress(bridge, requestId, line);
            SayDrawingLines(bridge, requestId, transcript, new[] { line });
        }

        /// <summary>
        /// Dedicated warning tone, beyond the plain notice `note` — for parts a
        /// model could not open. Recorded in the chat transcript.
        /// </summary>
        private static void SayAsAWarning(IWebViewBridge bridge, string requestId,
            DrawingChatTranscript transcript, LocalizedText line)
        {
            // Sent once with the warning tone and once more as a plain note that goes into the
            // transcript.
            SendDrawingWarning(bridge, requestId, line);
            SayDrawingLines(bridge, requestId, transcript, new[] { line });
        }

        private async Task SendDrawingErrorAsync(IWebViewBridge bridge, string requestId, LocalizedText error)
        {
            SayPartsLeftModified(bridge, requestId);
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "chat-response",
                RequestId = requestId,
                Payload = error.StampOnto(AgentProgressWire.ToJObject(
                    new DrawingErrorPayload(error.Transcript, error.Transcript)))
            });
            // The error is persisted as its transcript text, so chat history shows the same
            // wording as the terminal card.
            await PersistDrawingAssistantAsync(requestId, error.Transcript).ConfigureAwait(false);
        }

        internal InflightChatRequest RegisterInflightChatRequest(string requestId, string chatId,
            string userText, bool userMessagePersisted, bool hasUploads)
        {
            if (string.IsNullOrWhiteSpace(requestId)) return null;
            var inflight = new InflightChatRequest
            {
                ChatId = chatId,
                UserText = userText ?? "",
                UserMessagePersisted = userMessagePersisted,
                HasUploads = hasUploads
            };
            // A second registration under the same id replaces the first. The owned-instance
            // checks below rely on this to tell a newer request apart from an older one.
            _inflightByRequestId[requestId] = inflight;
            return inflight;
        }

        private void MarkInflightUserMessagePersisted(string requestId)
        {
            if (_inflightByRequestId.TryGetValue(requestId, out var inflight))
            {
                // An unknown id is a no-op. Only a registered request can be marked.
                inflight.UserMessagePersisted = true;
            }
        }

        internal bool IsRequestInflight(string requestId) =>
            _inflightByRequestId.ContainsKey(requestId);

        private TurnStart AsParked(TurnStart start)
        {
            // A start is returned unchanged unless its request is registered and its user message
            // is already saved.
            if (!_inflightByRequestId.TryGetValue(start.RequestId, out var inflight)
                || !inflight.UserMessagePersisted)
            {
                return start;
            }
            return start.WithItsUserMessagePersisted();
        }

        internal void UnregisterInflightChatRequest(string requestId, InflightChatRequest owned = null)
        {
            if (string.IsNullOrWhiteSpace(requestId)) return;
            if (owned != null)
            {
                // Only removes the entry when it is still the one this caller registered.
                _inflightByRequestId.TryRemove(new KeyValuePair<string, InflightChatRequest>(requestId, owned));
                return;
            }
            // Without an owner the entry is removed whatever request registered it.
            _inflightByRequestId.TryRemove(requestId, out _);
        }

        private List<PersistedAttachmentWire> ResolveSavedAttachmentsForRequest(string requestId,
            string chatId, List<PersistedAttachmentWire> fromOutcome)
        {
            // The outcome's own list wins. Otherwise the first session of the chat with a
            // non-empty saved list is used.
            if (fromOutcome != null && fromOutcome.Count > 0) return fromOutcome;
            if (string.IsNullOrWhiteSpace(chatId)) return null;
            foreach (var session in _contextPipelineManager?.AgentSessionManager.GetSessionsForChat(chatId)
                     ?? Array.Empty<AgentSession>())
            {
                if (session.LastSavedAttachments != null && session.LastSavedAttachments.Count > 0)
                {
                    return session.LastSavedAttachments;
                }
            }
            return null;
        }

        private void SeedReferenceAttachmentsFromSaved(string chatId, List<ChatAttachment> attachments)
        {
            if (string.IsNullOrWhiteSpace(chatId) || attachments == null || attachments.Count == 0) return;
            // Seeds the session manager first, then every session already open for the chat, so
            // both new and existing sessions see the same attachments.
            _contextPipelineManager?.AgentSessionManager.SeedReferenceAttachments(chatId, attachments);
            foreach (var session in _contextPipelineManager?.AgentSessionManager.GetSessionsForChat(chatId)
                     ?? Array.Empty<AgentSession>())
            {
                session.SetPersistedReferenceAttachments(attachments);
            }
        }

        private async Task TryPersistDeferredUserMessageAsync(string requestId,
            List<PersistedAttachmentWire> savedAttachments)
        {
            if (!_inflightByRequestId.TryGetValue(requestId, out var inflight)) return;
            // Only a request that has uploads and whose user message was deferred is written here.
            // Anything else was already handled at send.
            if (inflight.UserMessagePersisted || !inflight.HasUploads) return;
            if (!CanPersistFor(inflight.ChatId)) return;

            var chatAttachments = ToChatAttachments(savedAttachments);
            try
            {
                if (!await _chatPersistence.AppendMessageAsync(inflight.ChatId, "user",
                        inflight.UserText, chatAttachments).ConfigureAwait(false))
                {
                    // A refused append leaves the message unpersisted, so the abandoned-upload
                    // cleanup can still delete its files.
                    return;
                }
                // Marked only after the append succeeds. From then on
                // TryDeleteAbandonedUploadsAsync leaves the uploads alone.
                inflight.UserMessagePersisted = true;
                if (chatAttachments != null && chatAttachments.Count > 0)
                {
                    SeedReferenceAttachmentsFromSaved(inflight.ChatId, chatAttachments);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("TryPersistDeferredUserMessageAsync failed: " + ex.Message);
            }
        }

        private async Task TryDeleteAbandonedUploadsAsync(string requestId, string chatId,
            InflightChatRequest owned = null)
        {
            if (!_inflightByRequestId.TryGetValue(requestId, out var inflight)) return;
            // If a newer request has taken this id, the older caller must not delete the newer
            // request's uploads.
            if (owned != null && !ReferenceEquals(inflight, owned)) return;
            // Once the user message is persisted its attachments belong to the chat and are kept.
            if (!inflight.HasUploads || inflight.UserMessagePersisted) return;

            var saved = ResolveSavedAttachmentsForRequest(requestId, chatId, null);
            if (saved == null || saved.Count == 0) return;

            // Blank keys are dropped and duplicates removed, so ["k1", "k1", ""] sends only
            // ["k1"].
            var keys = saved
                .Select(attachment => attachment.S3Key)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (keys.Count == 0) return;

            try
            {
                await _chatPersistence.DeleteAttachmentsAsync(keys).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warn("TryDeleteAbandonedUploadsAsync failed: " + ex.Message);
            }
        }

        private void ScheduleAbandonedUploadCleanup(string requestId, string chatId,
            InflightChatRequest owned = null)
        {
            // Not awaited: cleanup runs in the background and logs its own failures.
            _ = TryDeleteAbandonedUploadsAsync(requestId, chatId, owned);
        }

        internal static VerificationReceipt AdoptTerminalMutationVerdict(MacroExecutionResult exec,
            AgentOutcome verificationResult)
        {
            // A null exec gives a null executed receipt, and the verifier's receipt decides alone.
            // verificationResult itself must not be null.
            var executed = exec?.MutationReceipt;
            var terminal = VerificationReceiptPolicy.ResolveTerminalMutation(executed,
                verificationResult.MutationReceipt);
            if (exec != null)
            {
                // The executor result takes on the terminal receipt, so later readers of exec see
                // the same verdict that is returned.
                exec.MutationReceipt = terminal;
            }
            var combined = VerificationReceiptPolicy.CombineEvidence(executed, terminal,
                verificationResult.VerificationReceipt);
            // Evidence is combined from both the executed and the terminal receipts before
            // validation, so neither receipt's evidence is lost.
            return VerificationReceiptPolicy.Validate(terminal, combined, null);
        }
    }
}
