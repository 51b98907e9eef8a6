using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Owns the set of live AgentSessions, keyed by the chat's own id. Each session
    /// remembers the document it last saw; when a request arrives for a different
    /// document, the session's live CAD state is invalidated and, unless the new
    /// document is one its build reached, its durable plan is dropped.
    ///
    /// Thread-safe: every access to the session table happens under one lock.
    /// Documents are matched by their handle's id.
    /// </summary>
    public sealed class AgentSessionManager
    {
        private readonly object _lock = new();
        /// <summary>
        /// Keys compare case-insensitively, so chat ids differing only in letter case share one
        /// session.
        /// </summary>
        private readonly Dictionary<string, AgentSession> _sessions = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<ChatAttachment>> _pendingReferenceAttachments =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sessions idle longer than this are reaped on the next resume or Remembers call, unless a
        /// run is still active.
        /// </summary>
        private static readonly TimeSpan IdleTtl = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Returns the session this chat's conversation calls for, creating it if the
        /// conversation is new, and starting a fresh turn on it. The session is chosen
        /// by the chat's id, which the host sends with every message.
        /// </summary>
        public AgentSession GetOrCreate(
            string conversationId,
            string goal,
            DocHandle? currentDocHandle,
            DocumentBaselineCache.DocumentBaseline? baseline,
            RequestReading reading)
        {
            lock (_lock)
            {
                // Resume first so the turn starts against the session already adjusted to the
                // current document.
                var session = ResumeLocked(conversationId, currentDocHandle);
                session.BeginTurn(goal, reading);
                // A null baseline clears DocMeta and LightStats rather than keeping the previous
                // turn's values.
                ApplyBaseline(session, baseline);
                return session;
            }
        }

        /// <summary>
        /// The non-mutating twin of <see cref="GetOrCreate"/>: does the running code hold a
        /// session for this chat and remember it? Asking must not create a session, which
        /// would conjure the empty session it was meant to rule out.
        /// </summary>
        public bool Remembers(string conversationId)
        {
            lock (_lock)
            {
                // Reaping first means a session past its idle limit answers false here, the same
                // as one never created.
                ReapExpiredLocked(DateTime.UtcNow);
                return _sessions.TryGetValue(Key(conversationId), out var session) && session.Memory.HasHistory;
            }
        }

        /// <summary>
        /// Seeds a chat's session from the transcript the host persisted, when the session
        /// holds none. Without it, a session this process has no memory of would rebuild
        /// from the user's own message and nothing else, so every turn following an app
        /// restart would run as though the conversation had begun on it.
        ///
        /// Only the text of each turn is restored: tool-call, tool-result and data parts are
        /// left out. The text of every turn is what the conversation was about, which is
        /// what a follow-up message needs.
        /// </summary>
        public void Rehydrate(
            string conversationId,
            DocHandle? currentDocHandle,
            IReadOnlyList<ChatMessage> persisted,
            string currentRequest)
        {
            // The current turn may already be the final message of the persisted transcript.
            // Seeding that message and then appending the same question again would ask it
            // twice, so only a final user message matching the current request is dropped.
            var prior = persisted.Count > 0
                        && string.Equals(persisted[persisted.Count - 1].Role?.Trim(), "user",
                            StringComparison.OrdinalIgnoreCase)
                        && string.Equals(persisted[persisted.Count - 1].Text?.Trim(), currentRequest.Trim(),
                            StringComparison.Ordinal)
                ? persisted.Take(persisted.Count - 1)
                : persisted;

            // One message per persisted turn, but adjacent assistant messages fold into a single
            // answer, which is how the model conversation records one turn's answer.
            var model = prior
                .Where(message => !string.IsNullOrWhiteSpace(message.Text))
                .Select(ToModelMessage)
                .OfType<ModelMessage>()
                .Aggregate(
                    new List<ModelMessage>(),
                    ExtendingTheAnswerItFollows);
            // Nothing restorable means no session is touched or created.
            if (model.Count == 0)
            {
                return;
            }

            lock (_lock)
            {
                var session = ResumeLocked(conversationId, currentDocHandle);
                // Once live history exists, the persisted transcript is never applied, even when
                // it holds more turns.
                if (session.Memory.HasHistory)
                {
                    // This process already lived through these turns; what the host persisted is the
                    // same conversation, and seeding over a live history would only double it.
                    return;
                }

                session.Memory.ReplaceHistory(model);
            }

            Logger.Info($"[AgentSessionManager] chat {conversationId} had no live session; its " +
                     $"memory was rebuilt from {model.Count} persisted message(s) so the turn " +
                     "continues the conversation the user sees.");
        }

        /// <summary>
        /// Folds a persisted message into the transcript under construction: an assistant
        /// message that follows another assistant message extends that answer's parts;
        /// anything else is appended as its own message.
        /// </summary>
        private static List<ModelMessage> ExtendingTheAnswerItFollows(List<ModelMessage> history, ModelMessage message)
        {
            // Only consecutive assistant messages merge; a user message between them keeps them as
            // separate answers.
            if (message.Role == ModelRole.Assistant && history.Count > 0
                                                    && history[history.Count - 1].Role ==
                                                    ModelRole.Assistant)
            {
                // Mutates the earlier message's part list in place, which is why the seed list is
                // built fresh per call.
                history[history.Count - 1].Parts.AddRange(message.Parts);
            }
            else
            {
                history.Add(message);
            }

            return history;
        }

        /// <summary>
        /// One persisted entry as the message the model took it for: a user ask as the
        /// user sent it, and an assistant entry as the answer it gave, carrying the finding
        /// on why the turn ended that way. Anything else does not restore.
        /// </summary>
        private static ModelMessage? ToModelMessage(ChatMessage message)
        {
            switch (message.Role?.Trim().ToLowerInvariant())
            {
                case "user":
                    // The caller has already dropped blank texts, so Text is non-null here.
                    return ModelMessage.OfUserText(message.Text!.Trim());

                case "assistant":
                    // The same finding the webapp was given accompanies this text, or the
                    // transcript the model continues shows it a graceful stop it never made.
                    var stopped = TurnRecorder.WasStopped(message.Run);
                    var outcome = TurnOutcome.OfThePersisted(message, stopped);
                    var carried = HostFindingWire.Carrying(outcome, TurnRecorder.TerminalAnswerOf(message.Run));
                    var parts = new List<ModelPart> { ModelPart.OfText(carried.Remembered) };
                    return ModelMessage.From(ModelRole.Assistant, parts);

                default:
                    // A null here is filtered out by OfType before aggregation, so unknown roles
                    // vanish silently.
                    return null;
            }
        }

        /// <summary>
        /// The durable open task a request on this chat must build on, or none. The
        /// session is resumed against the current document first.
        /// </summary>
        public OpenTask? OpenTaskOf(string conversationId, DocHandle? currentDocHandle)
        {
            lock (_lock)
            {
                return ResumeLocked(conversationId, currentDocHandle).OpenTask;
            }
        }

        /// <summary>
        /// Returns this chat's session, creating it if needed, after reaping expired
        /// sessions. An existing session is brought up to date with the current document;
        /// a new one gets any pending reference attachments and a cached plan if one applies.
        /// </summary>
        private AgentSession ResumeLocked(string conversationId, DocHandle? currentDocHandle)
        {
            var key = Key(conversationId);
            var now = DateTime.UtcNow;

            ReapExpiredLocked(now);

            if (_sessions.TryGetValue(key, out var existing))
            {
                // Touching the access time on every resume keeps an active chat from being reaped.
                existing.LastAccessedAt = now;
                // Refreshes the stored id to this caller's spelling, since the key lookup ignores
                // case.
                existing.ConversationId = conversationId;
                ApplyPendingReferenceAttachmentsLocked(key, existing);

                // A completed plan's cache entry is deleted, while the in-memory plan stays on the
                // session.
                if (existing.ActivePlan is { Completed: true })
                {
                    PlanCache.Delete(existing.ConversationId!);
                }

                var priorHandle = existing.LastSeenDocHandle;
                if (HandleChanged(priorHandle, currentDocHandle))
                {
                    // A session whose document was closed counts as switching even though its
                    // prior handle is now null; otherwise the next document would look like a
                    // first attach and keep the old build.
                    var switchedDocument = priorHandle != null || existing.LeftItsDocumentClosed;
                    var reason = currentDocHandle == null
                        ? "doc-closed-during-chat"
                        : switchedDocument ? "doc-switched" : "first-doc-attach";

                    if (switchedDocument)
                    {
                        existing.InvalidateLiveCadState(reason);
                        // A switch back into a document the build itself reached keeps the plan;
                        // any other target drops it.
                        if (existing.BuildDocuments.Contains(currentDocHandle))
                        {
                            Logger.Info($"[AgentSessionManager] '{currentDocHandle?.DisplayName}' is a document " +
                                     "this chat's build reached itself; the durable plan and verdict stay.");
                        }
                        else
                        {
                            ForgetTheBuild(existing, reason);
                        }
                    }

                    // The closed flag is only cleared once a real document is attached, so a
                    // null-to-null pass keeps it.
                    if (currentDocHandle != null)
                    {
                        existing.LeftItsDocumentClosed = false;
                    }

                    existing.LastSeenDocHandle = currentDocHandle;
                }
                return existing;
            }

            // A new session starts with the current document as seen, so its first resume takes no
            // switch path.
            var fresh = new AgentSession
            {
                ConversationId = conversationId,
                LastSeenDocHandle = currentDocHandle,
                LastAccessedAt = now,
            };

            ApplyPendingReferenceAttachmentsLocked(key, fresh);

            // Runs after LastSeenDocHandle is set, because restoring depends on the active
            // document.
            RestorePlanFromCache(fresh);

            _sessions[key] = fresh;
            return fresh;
        }

        /// <summary>
        /// Records the turn a request arrived as, with its request id and the user's text.
        /// </summary>
        public void OpenTurn(string chatId, DocHandle? currentDocHandle, string requestId, string userText)
        {
            lock (_lock)
            {
                ResumeLocked(chatId, currentDocHandle).OpenTurn(requestId, userText);
            }
        }

        /// <summary>The terminal event for a request arrived. Gate-guarded at the session.</summary>
        public bool RecordOutcome(string chatId, string requestId, TurnOutcome outcome)
        {
            lock (_lock)
            {
                return _sessions.TryGetValue(Key(chatId), out var session)
                       && session.RecordOutcome(requestId, outcome);
            }
        }

        /// <summary>
        /// True when the chat has no session yet, or when its session still awaits the
        /// answer to <paramref name="requestId"/>.
        /// </summary>
        public bool GateIsOpenFor(string chatId, string requestId)
        {
            lock (_lock)
            {
                // A chat without a session counts as open, so the first request on a chat is never
                // gated out.
                return !_sessions.TryGetValue(Key(chatId), out var session)
                       || session.AwaitsTheAnswerTo(requestId);
            }
        }

        /// <summary>
        /// The point of attachment: only the presenter knows which of the task's
        /// executable-looking plans was put before the user.
        /// </summary>
        internal void OfferForRefinement(ParkedConceptSet presented)
        {
            lock (_lock)
            {
                if (_sessions.TryGetValue(Key(presented.ChatId), out var session))
                {
                    session.OfferForRefinement(presented);
                }
            }
        }

        /// <summary>
        /// The concepts the chat's session still holds for refinement at <paramref name="now"/>,
        /// or null when there is no session or nothing refinable.
        /// </summary>
        internal ParkedConceptSet? RefinableConceptsOf(string chatId, DateTimeOffset now)
        {
            lock (_lock)
            {
                return _sessions.TryGetValue(Key(chatId), out var session)
                    ? session.RefinableConcepts(now)
                    : null;
            }
        }

        internal void ForgetRefinableConcepts(string chatId)
        {
            lock (_lock)
            {
                if (_sessions.TryGetValue(Key(chatId), out var session))
                {
                    session.ForgetRefinableConcepts();
                }
            }
        }

        /// <summary>
        /// The path by which a durable plan leaves a session: the chat's own id keys both
        /// its in-memory plan and its cache entry, so the reset clears both together.
        /// </summary>
        public void ForgetThePlan(string chatId, string reason)
        {
            lock (_lock)
            {
                if (_sessions.TryGetValue(Key(chatId), out var session))
                {
                    session.DiscardDraftPlan(reason);
                }
            }

            // The cache entry is deleted even when no live session exists, outside the lock.
            PlanCache.Delete(chatId);
        }

        /// <summary>
        /// The single point the concept phase reports its resolved answer through, passed
        /// on to the owning session.
        /// </summary>
        public void NoteConceptPhase(string chatId, string? brief, ConceptPhaseOutcome outcome)
        {
            lock (_lock)
            {
                if (_sessions.TryGetValue(Key(chatId), out var session))
                {
                    session.NoteConceptPhase(brief, outcome);
                }
            }
        }

        /// <summary>
        /// Seeds a chat's session with the attachments the host persisted for it. The list is
        /// kept as pending for sessions created later, and applied at once to every live
        /// session of the chat. An empty list clears the pending entry.
        /// </summary>
        public void SeedReferenceAttachments(string chatId, IReadOnlyList<ChatAttachment>? attachments)
        {
            if (string.IsNullOrWhiteSpace(chatId))
            {
                return;
            }

            var key = Key(chatId);
            // A copy is taken so later changes to the caller's list do not reach the pending
            // entry.
            var mine = attachments?.ToList() ?? new List<ChatAttachment>();
            lock (_lock)
            {
                // An empty or null list removes the pending entry, but live sessions are still
                // handed the empty list.
                if (mine.Count == 0)
                {
                    _pendingReferenceAttachments.Remove(key);
                }
                else
                {
                    _pendingReferenceAttachments[key] = mine;
                }

                foreach (var session in _sessions.Values)
                {
                    if (!string.Equals(session.ConversationId, chatId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    session.SetPersistedReferenceAttachments(mine);
                }
            }
        }

        public void Rebind(string fromChatId, string toChatId)
        {
            AgentSession moved;
            lock (_lock)
            {
                // An unknown source id is a no-op; the cache entry under it is then left alone as
                // well.
                if (!_sessions.Remove(Key(fromChatId), out moved))
                {
                    return;
                }

                moved.ConversationId = toChatId;
                // Any session already under the target id is overwritten and lost.
                _sessions[Key(toChatId)] = moved;
            }

            // The plan is re-persisted under the new id after the old entry goes, so the cache
            // follows the session.
            PlanCache.Delete(fromChatId);
            if (moved.ActivePlan != null)
            {
                moved.PersistPlan();
            }
        }

        private void ApplyPendingReferenceAttachmentsLocked(string sessionKey, AgentSession session)
        {
            // An empty pending list is skipped, so an existing session's attachments are not
            // cleared by it.
            if (!_pendingReferenceAttachments.TryGetValue(sessionKey, out var pending) || pending.Count == 0)
            {
                return;
            }

            session.SetPersistedReferenceAttachments(pending);
        }

        /// <summary>
        /// Plugin-unload path: drops every session and every pending attachment list.
        /// </summary>
        public void ForgetEverySession()
        {
            lock (_lock)
            {
                _sessions.Clear();
                _pendingReferenceAttachments.Clear();
            }
        }

        /// <summary>
        /// Sessions whose last seen document is the one being closed lose their live
        /// context; other chats are left untouched.
        /// </summary>
        public void OnDocClosed(DocHandle? closedHandle)
        {
            if (closedHandle == null)
            {
                return;
            }

            List<AgentSession> affected;
            lock (_lock)
            {
                // Sessions are only collected under the lock; their state is changed after it is
                // released.
                affected = new List<AgentSession>();
                foreach (var kvp in _sessions)
                {
                    if (kvp.Value.LastSeenDocHandle?.Id == closedHandle.Id)
                    {
                        affected.Add(kvp.Value);
                    }
                }
            }

            foreach (var session in affected)
            {
                session.InvalidateLiveCadState($"doc-closed:{closedHandle.Id:N}");
                // An active run keeps its plan, and so does a session whose build reached the
                // closed document.
                if (!session.HasActiveRun && !session.BuildDocuments.Contains(closedHandle))
                {
                    session.ActivePlan = null;
                }

                session.LastSeenDocHandle = null;
                // This flag makes the next resume treat the attach as a switch rather than a first
                // attach.
                session.LeftItsDocumentClosed = true;
            }
        }

        /// <summary>
        /// Drops the chat's plan and believed build — memory, cached file, build set — when
        /// the chat moves to a document its build did not reach.
        /// </summary>
        private static void ForgetTheBuild(AgentSession session, string reason)
        {
            if (session.ActivePlan != null)
            {
                session.ActivePlan = null;
                Logger.Info($"[AgentSessionManager] Cleared durable plan on {reason}.");
            }

            // The cache entry is deleted even when no in-memory plan was held.
            PlanCache.Delete(session.ConversationId!);
            session.BuildDocuments.Clear();
        }

        /// <summary>
        /// A document that sessions last saw changed. (<paramref name="likelyAgentMutation"/>: the
        /// notifier stamped the change as the agent's own tool call. That case only bumps the
        /// probe-cache generation instead of a full <c>InvalidateLiveCadState</c>. The unstamped
        /// <see cref="AgentSession.HasActiveRun"/> arm does the same as a fallback.)
        /// Otherwise the session's live CAD state is invalidated.
        /// </summary>
        public void OnDocModified(DocHandle? modifiedHandle, string? reason, bool likelyAgentMutation = false)
        {
            if (modifiedHandle == null)
            {
                return;
            }

            // Collected under one lock acquisition; the invalidation itself runs outside it.
            List<AgentSession> affected;
            lock (_lock)
            {
                affected = new List<AgentSession>();
                foreach (var kvp in _sessions)
                {
                    if (kvp.Value.LastSeenDocHandle?.Id == modifiedHandle.Id)
                    {
                        affected.Add(kvp.Value);
                    }
                }
            }

            foreach (var session in affected)
            {
                // A stamped change takes precedence over the active-run check, though both bump
                // only the probe cache.
                if (likelyAgentMutation)
                {
                    // The tool's own geometry change: bump the generation only.
                    var rev = session.ProbeCache.InvalidateDocState(reason ?? "doc-modified");
                    Logger.Info($"[AgentSessionManager] doc-modified stamped as agent mutation — probe cache bumped (rev={rev}); " +
                             $"full live-CAD invalidation skipped.");
                }
                else if (session.HasActiveRun)
                {
                    var rev = session.ProbeCache.InvalidateDocState(reason ?? "doc-modified");
                    Logger.Info($"[AgentSessionManager] doc-modified during active run (unstamped) — probe cache bumped (rev={rev}); " +
                             $"full live-CAD invalidation suppressed (HasActiveRun fallback, likely the run's own macro/tool).");
                }
                else
                {
                    session.InvalidateLiveCadState(reason ?? "doc-modified");
                }
            }
        }

        /// <summary>Every live session held for a chat. Empty when the chat has none.</summary>
        public IReadOnlyList<AgentSession> GetSessionsForChat(string chatId)
        {
            if (string.IsNullOrWhiteSpace(chatId))
            {
                return Array.Empty<AgentSession>();
            }

            lock (_lock)
            {
                var matches = new List<AgentSession>();
                foreach (var kvp in _sessions)
                {
                    if (string.Equals(kvp.Value.ConversationId, chatId, StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(kvp.Value);
                    }
                }
                return matches;
            }
        }

        /// <summary>
        /// Every live session, most-recently-active first. Returns a snapshot taken
        /// under the lock so callers iterate without holding it.
        /// </summary>
        public IReadOnlyList<AgentSession> AllSessions()
        {
            lock (_lock)
            {
                // Ordered by last access, newest first; the list is a copy, so later changes to
                // the table are not reflected.
                return _sessions.Values
                    .OrderByDescending(s => s.LastAccessedAt)
                    .ToList();
            }
        }

        public int Count
        {
            get { lock (_lock) return _sessions.Count; }
        }

        /// <summary>
        /// A chat's session is keyed by the chat's own id. The id is required, not
        /// defaulted: an id-less caller gets an exception rather than an invented session.
        /// </summary>
        private static string Key(string conversationId)
        {
            if (!string.IsNullOrWhiteSpace(conversationId))
            {
                return conversationId;
            }

            // Null, empty and whitespace ids all throw here, including from the read-only lookups.
            throw new ArgumentException(
                "A session belongs to one chat; the bridge entry ensures its id.",
                nameof(conversationId));
        }

        /// <summary>
        /// Restores the durable plan from its conversation-scoped cache when a
        /// fresh session is created.
        /// </summary>
        private static void RestorePlanFromCache(AgentSession session)
        {
            // A fresh session never holds a plan yet, so this guard mostly screens out an empty
            // id.
            if (string.IsNullOrWhiteSpace(session.ConversationId) || session.ActivePlan != null)
            {
                return;
            }

            var restored = PlanCache.TryRestore(session.ConversationId);
            if (restored == null)
            {
                return;
            }

            // A plan is only as good as the document it was built against, and an unsaved
            // document's name (Part1, Part2, ...) is reused by every SolidWorks session. A
            // cached plan therefore restores only where the active document is a saved file
            // its build reached.
            var reachedDocuments = new BuildDocuments();
            reachedDocuments.Replace(restored.Documents);
            // With no active document the check fails, so a session created without a document
            // never restores a plan.
            if (!reachedDocuments.HoldsTheSavedFileOf(session.LastSeenDocHandle))
            {
                Logger.Info($"[AgentSessionManager] NOT restoring cached plan: the active " +
                         $"doc '{session.LastSeenDocHandle?.DisplayName ?? "<none>"}' is not a " +
                         $"saved file its build reached, and an unsaved name like Part1 is " +
                         $"reused by every SolidWorks session.");
                return;
            }

            session.ActivePlan = restored.Plan;

            // The restored plan stands on the documents it was built against: its
            // work may have reached any of them, so all of them are what discard
            // and discharge later answer to.
            session.BuildDocuments.Replace(restored.Documents);

            Logger.Info($"[AgentSessionManager] Restored durable plan from chat-keyed cache " +
                     $"({restored.Plan.Steps.Count} step(s), {restored.Documents.Count} build document(s)).");
        }

        /// <summary>
        /// True when the tracked doc changed identity. First attach (None→handle)
        /// also counts as a change so callers still run switch handling once.
        /// </summary>
        private static bool HandleChanged(DocHandle? prior, DocHandle? current)
        {
            // No document before and none now counts as no change, so no switch handling runs.
            if (prior == null && current == null)
            {
                return false;
            }

            if (prior == null || current == null)
            {
                return true;
            }

            return prior.Id != current.Id;
        }

        private static void ApplyBaseline(
            AgentSession session,
            DocumentBaselineCache.DocumentBaseline? baseline)
        {
            if (baseline == null)
            {
                session.DocMeta = null;
                session.LightStats = null;
                return;
            }

            session.DocMeta = baseline.DocMeta;
            session.LightStats = baseline.LightStats;
        }

        private void RemoveLocked(Func<AgentSession, bool> predicate)
        {
            var stale = new List<string>();
            foreach (var kvp in _sessions)
            {
                if (predicate(kvp.Value))
                {
                    stale.Add(kvp.Key);
                }
            }

            foreach (var key in stale)
            {
                _sessions.Remove(key);
            }
        }

        private void ReapExpiredLocked(DateTime now)
        {
            // A session with a running turn survives past the idle limit and is reaped on a later
            // pass.
            RemoveLocked(s => now - s.LastAccessedAt > IdleTtl && !s.HasActiveRun);
        }
    }
}
