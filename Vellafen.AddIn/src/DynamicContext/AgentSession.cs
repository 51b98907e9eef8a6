using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Tiered per-conversation state for the LLM agent: attachments, carried
    /// documents, plan and concept state, and observation caches for the
    /// active SolidWorks document.
    /// </summary>
    public sealed class AgentSession
    {
        /// <summary>
        /// Upper bound on the session documents carried forward at once,
        /// independent of the token budget.
        /// </summary>
        public const int MaxSessionDocuments = 25;

        /// <summary>One carried-forward document plus what it costs in tokens,
        /// recorded once at admission rather than re-estimated each turn.</summary>
        private readonly record struct CarriedDocument(FileAttachment Attachment, long Tokens);

        /// <summary>Documents carried across turns, oldest first, together
        /// with the token cost each was admitted at. Keyed by filename: a
        /// document admitted again updates in place and moves to the end.
        /// MUST be read under <see cref="_sessionDocumentsLock"/> — it may be
        /// reached from the UI thread while a background loop admits
        /// documents, so a bare enumeration here would race with admission
        /// and throw "Collection was modified" mid-enumeration.</summary>
        private readonly List<CarriedDocument> _sessionDocuments = new List<CarriedDocument>();
        private readonly object _sessionDocumentsLock = new object();

        /// <summary>Filenames dropped from _sessionDocuments — because the
        /// token budget could not admit them or because the document-count
        /// cap evicted them — so the notice can say what the assistant can
        /// no longer see. A file is dropped, never truncated.</summary>
        public HashSet<string> DroppedSessionDocuments { get; }
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public List<LocalCadAttachment> LocalCadAttachments { get; }
            = new List<LocalCadAttachment>();

        public List<string> UnlockedTools { get; } = new List<string>();

        public List<ChatAttachment> PersistedReferenceAttachments { get; }
            = new List<ChatAttachment>();

        /// <summary>Admitted per-turn documents a cap could not fit, across the
        /// conversation. Replaced per document, not appended: refusing the same
        /// document again presents it once, in the order it now stands.</summary>
        private readonly List<DocumentAdmission> _refusedDocuments =
            new List<DocumentAdmission>();
        private readonly object _refusedDocumentsLock = new object();

        public List<PersistedAttachmentWire>? LastSavedAttachments { get; set; }

        /// <summary>Whether the saved references' paths have been made absolute,
        /// resolved against this machine.</summary>
        public bool ReferenceAttachmentsHydrated { get; set; }

        public string? PendingStopDisplayText { get; set; }

        public void SetPersistedReferenceAttachments(IReadOnlyList<ChatAttachment>? attachments)
        {
            PersistedReferenceAttachments.Clear();
            // The new references have not been resolved against this machine yet.
            ReferenceAttachmentsHydrated = false;

            // Empty or null input leaves the references empty; the per-turn Attachments are not
            // this method's to clear.
            if (attachments == null || attachments.Count == 0)
            {
                return;
            }

            PersistedReferenceAttachments.AddRange(attachments);
        }

        /// <summary>Documents a cap could not fit, in the order they were last refused.</summary>
        public IReadOnlyList<DocumentAdmission> RefusedDocuments
        {
            // A copy is returned under the lock, so callers can enumerate while refusals are being
            // recorded.
            get { lock (_refusedDocumentsLock) { return _refusedDocuments.ToList(); } }
        }

        public void ClearRefusedDocuments()
        {
            lock (_refusedDocumentsLock) { _refusedDocuments.Clear(); }
        }

        /// <summary>Replaces rather than appends: a document refused again keeps
        /// a single entry, moved to the end.</summary>
        public void RecordRefusedDocument(DocumentAdmission admission)
        {
            lock (_refusedDocumentsLock)
            {
                // Filenames compare case-insensitively, matching the session-document keys.
                _refusedDocuments.RemoveAll(r =>
                    string.Equals(r.FileName, admission.FileName, StringComparison.OrdinalIgnoreCase));
                _refusedDocuments.Add(admission);
            }
        }

        /// <summary>
        /// Whether the session carries anything outside the chat text that
        /// must be flushed before a turn. Exists so the send path asks the
        /// session rather than listing its stores.
        /// Session documents count even when the user attached nothing this
        /// turn — sending with neither would clear them, the very failure
        /// the carry-forward exists to prevent.
        /// </summary>
        public bool HasAttachmentContext =>
            Attachments.Count > 0
            || SessionDocuments.Count > 0
            || PersistedReferenceAttachments.Count > 0;

        public DocHandle? LastSeenDocHandle { get; set; }
        public bool LeftItsDocumentClosed { get; set; }

        public string DocId
        {
            // Formatted with "N" (32 hex digits, no hyphens). It is empty when no document has
            // been seen.
            get => LastSeenDocHandle?.Id.ToString("N") ?? string.Empty;
        }

        public Guid DocHandleId => LastSeenDocHandle?.Id ?? Guid.Empty;
        public string? ConversationId { get; set; }
        
        public MetadataModel? DocMeta { get; set; }
        public DocumentBaselineCache.LightStats? LightStats { get; set; }
        public int? ApiTargetYear { get; set; }
        // The prior turn's tool-observations summary.
        public string? ObservationsSummary { get; set; }
        public ActivePlanState? ActivePlan { get; set; }

        // Set for the request that carries the session's first concept form,
        // holding the criteria the model was given and the plan built from them.
        private ConceptBuild? _conceptBuild;

        private sealed record ConceptBuild(IReadOnlyList<ConceptCriterion>? Criteria, ActivePlanState? Plan, bool StartedThisTurn);

        /// <summary>Begins a conversation's first form so the request that
        /// follows describes its fork points from the options rather than
        /// asking the model to reconstruct them.</summary>
        /// <param name="criteria">Null when the criteria were not shown this
        /// turn.</param>
        public void StartConceptBuild(IReadOnlyList<ConceptCriterion>? criteria) =>
            _conceptBuild = new ConceptBuild(criteria, Plan: null, StartedThisTurn: true);

        /// <summary>Whether this request starts a concept build with criteria.
        /// Continuation turns continue the build instead.</summary>
        public bool StartsAConceptBuild => _conceptBuild is { StartedThisTurn: true, Criteria.Count: > 0 };

        /// <summary>The first form shown in the conversation, whether this turn
        /// showed it or one before did. <paramref name="governingPlan"/> decides
        /// it by identity: once the build's plan finishes, or another plan
        /// governs, no criteria are reported.</summary>
        public IReadOnlyList<ConceptCriterion> ConceptCriteriaFor(ActivePlanState? governingPlan)
        {
            var build = _conceptBuild;
            // A build started this turn reports its criteria before any plan exists. After that,
            // criteria show only while the build's own plan is unfinished and is the same instance
            // as the governing plan.
            return build != null && (build.StartedThisTurn ||
                                     (build.Plan is { Completed: false } && ReferenceEquals(build.Plan, governingPlan)))
                ? build.Criteria
                : Array.Empty<ConceptCriterion>();
        }

        public int StepCount { get; set; }
        public string? TraceId { get; set; }
        public int ToolExecutionCount { get; set; }
        public int ImagesHeldInConversation { get; set; }

        /// <summary>
        /// Set true once the known entities have been restored for this session.
        /// </summary>
        public bool EntitySnapshotRestored { get; set; }

        /// <summary>
        /// Monotonic epoch for per-scope observation caches. Bumped when the
        /// user's goal changes or a conversation branch is reset.
        /// </summary>
        public long ChatEpoch { get; private set; }

        internal void BumpChatEpoch() => ChatEpoch++;

        public long EphemeralContextRevision { get; private set; }

        private void BumpEphemeralContextRevision() => EphemeralContextRevision++;

        internal void BindActiveRunMessages(List<Vellafen.Shared.ModelMessage> messages) => _activeRunMessages = messages;
        /// <summary>
        /// Clearing the message list ends HasActiveRun, so invalidations after this point clear
        /// immediately instead of deferring.
        /// </summary>
        internal void FinishActiveRun() { _activeRunMessages = null; LastAccessedAt = DateTime.UtcNow; }
        // Serialize execution per conversation.
        internal async Task<IDisposable> EnterRunAsync(CancellationToken cancellationToken)
        {
            // Only one run per conversation holds the gate. Waiters give up through the
            // cancellation token and then never receive a lease.
            await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new RunLease(_runGate);
        }
        public bool HasActiveRun => _activeRunMessages != null;
        internal IReadOnlyList<Vellafen.Shared.ModelMessage> ActiveRunMessages => (IReadOnlyList<Vellafen.Shared.ModelMessage>?)_activeRunMessages ?? Array.Empty<Vellafen.Shared.ModelMessage>();
        public IReadOnlyList<FeatureTreeEntry>? LiveFeatureTreeHead { get; set; }
        public Dictionary<string, object>? LiveSituation { get; set; }

        /// <summary>
        /// Releases its wrapped gate exactly once. Constructed only by
        /// <see cref="EnterRunAsync"/>, the one caller that knows it holds the
        /// permit.
        /// </summary>
        private sealed class RunLease(SemaphoreSlim gate) : IDisposable
        {
            /// <summary>
            /// Interlocked.Exchange nulls the captured gate before releasing it, so a second
            /// Dispose releases nothing. This keeps the semaphore's count from rising above one.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref gate, null)?.Release();
        }
        private readonly SemaphoreSlim _runGate = new SemaphoreSlim(1, 1);
        private volatile List<Vellafen.Shared.ModelMessage>? _activeRunMessages;
        private int _pendingLiveCadInvalidations;
        private volatile string _pendingLiveCadInvalidationReason = string.Empty;

        /// <summary>
        /// This request's operative categorization, taken from
        /// <see cref="TurnReading"/>.
        /// </summary>
        public RequestIntentKind TurnIntent => TurnReading.Intent;

        public OpenBriefState? OpenBrief { get; private set; }

        /// <summary>
        /// The task the conversation is carrying: the unfinished plan's goal
        /// when a plan is in progress, else the open brief, else none.
        /// </summary>
        public OpenTask? OpenTask
        {
            get
            {
                var plan = ActivePlan;
                // With no plan or a finished plan, the open brief is the task. An unfinished plan
                // always produces a task, even with an empty goal and no brief, under the token
                // "plan_in_progress".
                if (plan == null || plan.Completed)
                {
                    var brief = OpenBrief;
                    return brief == null ? null : new OpenTask(brief.Brief, brief.Token);
                }

                var goal = string.IsNullOrWhiteSpace(plan.Goal) ? OpenBrief?.Brief ?? string.Empty : plan.Goal;
                return new OpenTask(goal, "plan_in_progress");
            }
        }

        public bool HasOpenTask => OpenTask != null;

        public bool TurnIntentSettled => TurnReading.Settled;

        public ActivePlanState? GoverningPlanFor(string userText) =>
            AgentRunOrchestrator.GoverningPlan(ActivePlan, userText, TurnIntent);

        /// <summary>
        /// A continuation with an open brief and no plan in progress continues
        /// the brief; otherwise the turn's own categorization.
        /// </summary>
        public RequestIntentKind TaskIntent =>
            TurnIntent == RequestIntentKind.Continuation && OpenBrief != null && (ActivePlan == null || ActivePlan.Completed)
                ? RequestIntentKind.OpenBrief
                : TurnIntent;

        public bool ConceptOfferStands => RequestIntent.LeavesTheFormOpen(TaskIntent, TurnIntentSettled);

        private ParkedConceptSet? _refinableConcepts;

        internal void OfferForRefinement(ParkedConceptSet presented) => _refinableConcepts = presented;

        internal ParkedConceptSet? RefinableConcepts(DateTimeOffset now)
        {
            // An expired offer is cleared on read, so later reads return null without checking the
            // time again.
            if (_refinableConcepts?.HasExpired(now) == true) _refinableConcepts = null;
            return _refinableConcepts;
        }

        /// <summary>A choice that began a build has no set to revise.</summary>
        internal void ForgetRefinableConcepts() => _refinableConcepts = null;

        public void NoteConceptPhase(string brief, ConceptPhaseOutcome outcome)
        {
            OpenBrief = new OpenBriefState(brief, outcome);
            Goal = brief;

            // The brief doubles as the goal, so a following continuation turn keeps it.
            Logger.Info($"[AgentSession] Concept phase ended ({OpenBrief.Token}); the brief stays open until a build starts.");
        }

        // Overwritten by the next turn, so the request id is the guard: a late
        // outcome for an older turn matches nothing.
        private OpenTurnState? _openTurn;

        private sealed record OpenTurnState(string RequestId, string UserText, bool Saved);

        public void OpenTurn(string requestId, string userText) =>
            _openTurn = new OpenTurnState(requestId, userText, Saved: false);

        /// <summary>The host wrote the turn's sentence before the outcome
        /// arrived: <see cref="RecordOutcome"/> amends it instead of
        /// appending a second one.</summary>
        internal void NoteTheTurnWasSaved()
        {
            if (_openTurn != null) _openTurn = _openTurn with { Saved = true };
        }

        internal bool AwaitsTheAnswerTo(string requestId)
        {
            var open = _openTurn;
            // With no open turn, any request id counts as awaited.
            return open == null || string.Equals(open.RequestId, requestId, StringComparison.Ordinal);
        }

        /// <summary>Writes the outcome of the open turn into memory. Returns
        /// false when the outcome belongs to a turn that is no longer open.</summary>
        public bool RecordOutcome(string requestId, TurnOutcome outcome)
        {
            var open = _openTurn;
            // The outcome applies only to the turn that is currently open. An outcome with a stale
            // request id returns false and leaves memory unchanged.
            if (open == null || !string.Equals(open.RequestId, requestId, StringComparison.Ordinal))
                return false;

            // A decision extends the last answer. Otherwise a turn the host already saved is
            // replaced rather than answered twice.
            if (outcome.Kind == TurnOutcomeKind.Decision)
                Memory.ExtendTheLastAnswer(open.UserText, outcome.Remembered);
            else if (open.Saved)
                Memory.ReplaceTheLastAnswer(outcome.Remembered);
            else
                Memory.AnswerWithHostTurn(open.UserText, outcome.Remembered);

            // The turn is marked saved, so a second outcome for the same request replaces the
            // answer instead of appending another.
            _openTurn = open with { Saved = true };
            return true;
        }

        private const int GoalLogChars = 120;

        public bool KnownEntitiesSpanDocuments { get; private set; }

        public void NoteBuildDocumentsIn(string toolName, string toolResultJson)
        {
            if (BuildDocuments.OpeningTools.Contains(toolName)) KnownEntitiesSpanDocuments = true;
            // The plan is persisted again only while unfinished, so the saved document set follows
            // each change to the build documents.
            if (BuildDocuments.NoteFromToolResult(toolName, toolResultJson))
            {
                var governing = ActivePlan;
                if (governing != null && !governing.Completed) PersistPlan();
            }
        }

        /// <summary>
        /// Replace the governing plan and attach it to the concept build this
        /// request started, then persist it.
        /// </summary>
        public void AdoptPlan(ActivePlanState plan)
        {
            ActivePlan = plan;
            // The plan attaches only to a build started this request that has no plan yet, so a
            // later AdoptPlan never rebinds the concept form.
            if (_conceptBuild is { StartedThisTurn: true, Plan: null } build) _conceptBuild = build with { Plan = plan };
            BuildDocuments.Note(LastSeenDocHandle);
            PersistPlan();
        }

        /// <summary>Re-saves the plan under its conversation, so a host restart
        /// restores the document set it now carries rather than the one it was
        /// first saved with.</summary>
        public void PersistPlan() =>
            PlanCache.Save(ConversationId, ActivePlan, BuildDocuments.Snapshot);
        public void NoteBuildStarted()
        {
            // A build started without an open brief changes nothing.
            if (OpenBrief == null) return;

            Logger.Info($"[AgentSession] A build started on the open brief ({OpenBrief.Token}); it is no longer pending.");
            OpenBrief = null;
        }

        /// <summary>
        /// Resets tool-observation state when the user's goal shifts so the
        /// model does not reuse artifacts from a previous unrelated task.
        /// </summary>
        public void BeginTurn(string newGoal, RequestReading reading)
        {
            // The reading lands at the start of every request, so everything
            // downstream can trust it without reclassifying.
            TurnReading = reading;

            // A build of the plan still governing keeps its concept form; any
            // other build state is dropped.
            _conceptBuild = _conceptBuild is { Plan: var newer } && newer is { Completed: false } && ReferenceEquals(newer, ActivePlan)
                ? _conceptBuild with { StartedThisTurn = false }
                : null;

            var previousGoal = NormalizeGoal(Goal);
            var sanitizedNewGoal = NormalizeGoal(newGoal);

            // Continuation turns ("go ahead", "fix that") must not overwrite
            // the open task's goal: that anchor is what lets a fresh message
            // still be recognised as continuing the paused work.
            if (TurnIntent == RequestIntentKind.Continuation)
            {
                var open = NormalizeGoal(OpenTask?.Goal);
                var preserved = open?.Length > 0 ? open : previousGoal;
                if (preserved?.Length > 0)
                {
                    Goal = preserved;
                    Logger.Info(
                        $"[AgentSession] The request continues the open task; the goal stays '{TextTruncation.Ellipsize(preserved, GoalLogChars)}'."
                    );
                    return;
                }
            }

            // A new task retires the pending brief, and the build documents
            // when no unfinished plan still needs them.
            if (RequestIntent.StartsANewTask(TurnIntent))
            {
                OpenBrief = null;
                // Build documents are kept while an unfinished plan still references them.
                if (ActivePlan == null || ActivePlan.Completed) BuildDocuments.Clear();
            }

            Goal = newGoal ?? "";

            // An unchanged goal, or the session's first goal (previous empty), keeps all
            // observation caches and the epoch.
            if (previousGoal == sanitizedNewGoal || previousGoal.Length == 0)
                return;

            // Fresh user goal: keep prior-turn summaries for the empty-observation
            // exit but purge per-turn caches so the next call does not inherit
            // context blocks from an unrelated goal.
            var savedObs = Memory.LastTurnObservationsSummary ?? ObservationsSummary;
            bool hadObs = !string.IsNullOrWhiteSpace(savedObs);

            if (hadObs)
            {
                Memory.PriorGoalObservationsSummary = savedObs;
                // The saved goal label falls back to the previous goal, and to null when that is
                // empty.
                Memory.PriorGoalObservationsGoal = !string.IsNullOrWhiteSpace(Memory.LastTurnObservationsGoal)
                    ? Memory.LastTurnObservationsGoal
                    : previousGoal.Length > 0 ? previousGoal : null;
            }

            CachedRelevantObservations.Clear();
            ObservationsSummary = null;
            ToolObservations.Clear();
            Memory.LastTurnObservationsSummary = null;
            Memory.LastTurnObservationsGoal = null;
            // The epoch is bumped only on an actual goal change, which invalidates per-scope
            // caches keyed by the old epoch.
            BumpChatEpoch();
            Logger.Info($"[AgentSession] User goal changed; prior-turn observations retained={hadObs} and bumped chatEpoch to {ChatEpoch}");
        }

        /// <summary>Goal text trimmed so wire line endings (CRLF on Windows)
        /// and trailing padding do not look like a new task.</summary>
        private static string NormalizeGoal(string? goal)
        {
            // Whitespace-only and null goals both become empty, which the caller treats as having
            // no previous goal.
            return string.IsNullOrWhiteSpace(goal) ? "" : goal.Trim();
        }

        /// <summary>
        /// Discards a plan that was drafted but never executed, so a later turn's
        /// decision can describe what the human was told rather than a plan nobody
        /// ran.
        /// </summary>
        public void DiscardDraftPlan(string reason)
        {
            // With no plan this does nothing, and the cached plan is left in place.
            if (ActivePlan == null) return;
            ActivePlan = null;
            PlanCache.Delete(ConversationId);
            Logger.Info("[AgentSession] Discarded a plan that was drafted but never executed: " + reason);
        }

        /// <summary>
        /// Strips observation-scoped ephemera when a branch switch replaces the
        /// conversation in place (edit/regenerate).
        /// <see cref="BumpChatEpoch"/> invalidates per-scope payloads from the
        /// old branch.
        /// </summary>
        public void ResetConversationBranchArtifacts(string reason)
        {
            // A branch clone must not inherit the prior branch's ephemera.
            _refinableConcepts = null;

            CachedRelevantObservations.Clear();
            ObservationsSummary = null;
            ActivePlan = null;
            _conceptBuild = null;
            OpenBrief = null;
            BuildDocuments.Clear();
            PlanCache.Delete(ConversationId);
            ToolObservations.Clear();
            ObservationIndex.Forget();
            ToolExecutionCount = 0;
            StepCount = 0;
            Memory.ClearKnownEntities();
            Memory.ClearModifiedFeatures();
            Memory.LastTurnObservationsSummary = null;
            Memory.LastTurnObservationsGoal = null;
            Memory.PriorGoalObservationsSummary = null;
            Memory.PriorGoalObservationsGoal = null;
            BumpChatEpoch();
            BumpEphemeralContextRevision();
            Logger.Info("[AgentSession] Conversation branch reset (" + reason + "): cleared observation ephemera and entity/macro hints");
        }

        /// <summary>
        /// Drops stale SolidWorks-derived state when the active model changes,
        /// while preserving the conversation's rolling memory for prompt context.
        /// ChatEpoch is NOT bumped here.
        /// </summary>
        public long InvalidateLiveCadState(string reason)
        {
            // Known entities are cleared right away even when a run is in flight. Only the
            // observation ephemera wait for the drain.
            Memory.ClearKnownEntities();
            KnownEntitiesSpanDocuments = false;

            // While a request is in flight, clearing the observation ephemera
            // is deferred to the background loop (see
            // DrainPendingLiveCadInvalidation).
            var deferFromBackgroundLoop = _activeRunMessages != null;
            if (deferFromBackgroundLoop)
            {
                _pendingLiveCadInvalidationReason = reason;
                // The counter is atomic so that several invalidations during one run drain once.
                // Only the latest reason is kept.
                System.Threading.Interlocked.Increment(ref _pendingLiveCadInvalidations);
            }

            // The probe cache's returned revision is handed back to the caller. ChatEpoch stays
            // unchanged, so memory keyed by the epoch survives a model switch.
            long probeCacheRev = ProbeCache.InvalidateDocState(reason);

            BumpEphemeralContextRevision();

            // When no run is active, the ephemera are cleared right away. Known entities, the
            // probe cache and the revision were already reset on both paths.
            if (!deferFromBackgroundLoop)
                ForgetObservationEphemera();
            Logger.Info(
                $"[AgentSession] Live CAD invalidate ({reason}): inFlightDeferred={deferFromBackgroundLoop}, probeCacheRev={probeCacheRev}");
            return probeCacheRev;
        }

        /// <summary>
        /// Clears read-only observation ephemera.
        /// </summary>
        private void ForgetObservationEphemera()
        {
            CachedRelevantObservations.Clear();
            ObservationsSummary = null;
            ToolObservations.Clear();
            ObservationIndex.Forget();
            ToolExecutionCount = 0;
        }

        /// <summary>
        /// Applies any live-CAD invalidation queued while a request was in flight.
        /// MUST run on the background loop task.
        /// </summary>
        /// <param name="messages">The conversation, for the notice that must reach the model.</param>
        public int DrainPendingLiveCadInvalidation(List<Vellafen.Shared.ModelMessage> messages)
        {
            // Exchange reads and resets the counter in one step. An invalidation that arrives
            // during the drain is therefore left for the next drain, not lost.
            if (System.Threading.Interlocked.Exchange(ref _pendingLiveCadInvalidations, 0) == 0)
                return 0;
            // The notice is added as a user message only when one is produced, and the return
            // value counts appended notices (0 or 1). The ephemera are cleared either way.
            var notice = SupersededReads.AfterAnOutsideChange(messages, _pendingLiveCadInvalidationReason);
            if (notice != null)
                messages.Add(Vellafen.Shared.ModelMessage.From(Vellafen.Shared.ModelRole.User, new List<Vellafen.Shared.ModelPart> { notice }));
            ForgetObservationEphemera();
            Logger.Info($"[AgentSession] Drained deferred live-CAD invalidation on loop thread: noticeAppended={notice != null}");
            return notice != null ? 1 : 0;
        }

        public List<FileAttachment> Attachments { get; } = new List<FileAttachment>();
        public IReadOnlyList<FileAttachment> SessionDocuments
        {
            get
            {
                // A snapshot copy is taken under the lock. HasAttachmentContext reads through this
                // property, so it never enumerates the live list.
                lock (_sessionDocumentsLock)
                    return _sessionDocuments.Select(d => d.Attachment).ToList();
            }
        }
        
        /// <summary>Carries a turn's documents forward within this conversation,
        /// charging their real token cost (the caller has the extractor). One
        /// that does not fit on its own is dropped rather than truncated, and
        /// recorded so the notice can say it is out of reach.</summary>
        public void RememberSessionDocument(FileAttachment? attachment, long estimatedTokens, long budgetTokens)
        {
            // Null attachments and ones without data are ignored, so an empty document never
            // displaces a carried one with the same name.
            if (attachment == null || string.IsNullOrEmpty(attachment.Data)) return;

            lock (_sessionDocumentsLock)
            {
            // Any earlier copy of the same filename is removed before the budget check, so a
            // re-admitted document moves to the end and is charged once. An over-budget
            // re-admission therefore also drops the copy that was carried before.
            _sessionDocuments.RemoveAll(d => string.Equals(
                d.Attachment.FileName, attachment.FileName, StringComparison.OrdinalIgnoreCase));

            // A single document larger than the whole budget is never carried. It is recorded as
            // dropped rather than truncated, and the rest of the carried set is left untouched.
            if (estimatedTokens > budgetTokens)
            {
                DroppedSessionDocuments.Add(attachment.FileName);
                Logger.Warn($"[Agent] '{attachment.FileName}' needs {estimatedTokens} tokens, over the {budgetTokens}-token carry-forward budget on this model; it was read this turn but " +
                    "is not carried into later ones.");
                return;
            }
            // Admission fit only the newcomer, so the carried total is
            // re-checked and the oldest evicted until it fits — again whole
            // documents, never a truncation.
            _sessionDocuments.Add(new CarriedDocument(attachment, Math.Max(0, estimatedTokens)));

            // Runs while over the document cap or the token budget, but never evicts the last
            // entry: the newcomer alone already passed the budget check above, so the loop stops
            // once only it remains. Example: budget 10000, carried 6000 and 3000, newcomer 4000;
            // the total 13000 evicts the 6000 one, leaving 7000.
            while ((_sessionDocuments.Count > MaxSessionDocuments
                    || _sessionDocuments.Sum(d => d.Tokens) > budgetTokens) && _sessionDocuments.Count > 1)
            {
                var dropped = _sessionDocuments[0];
                _sessionDocuments.RemoveAt(0);
                DroppedSessionDocuments.Add(dropped.Attachment.FileName);
                Logger.Warn($"[Agent] session document '{dropped.Attachment.FileName}' was evicted to stay inside "
                    + $"the {MaxSessionDocuments}-document / {budgetTokens}-token carry-forward budget.");
            }
            }
        }

        /// <summary>
        /// Removes a session document so it is no longer carried into later
        /// turns. Returns true if a document with that filename was present.
        /// </summary>
        public bool ForgetSessionDocument(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            lock (_sessionDocumentsLock)
                return _sessionDocuments.RemoveAll(d => string.Equals(
                    d.Attachment.FileName, fileName, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        public string Goal { get; set; } = "";
        public IEntityStore EntityStore { get; set; } = CrossSessionEntityStore.Instance;
        public AgentMemory Memory { get; } = new AgentMemory();
        public Vellafen.Shared.WirePrefixWatch SentWirePrefix { get; } = new Vellafen.Shared.WirePrefixWatch();
        public RequestReading TurnReading { get; private set; } = RequestReading.OfTheHost(RequestIntentKind.Conversation);

        public ProbeResultCache ProbeCache { get; } = new ProbeResultCache();
        public List<string> ToolObservations { get; } = new List<string>();

        public BuildDocuments BuildDocuments { get; } = new BuildDocuments();
        public SessionObservationIndex ObservationIndex { get; } = new SessionObservationIndex();
        /// <summary>Relevant observations carried across HandleChat iterations.</summary>
        public List<string> CachedRelevantObservations { get; } = new List<string>();

        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public DateTime LastAccessedAt { get; set; } = DateTime.UtcNow;
    }
}
