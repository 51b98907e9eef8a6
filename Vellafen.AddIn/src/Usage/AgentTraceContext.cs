/*
 * Keeps one trace per async flow for an agent turn and turns it into a single TraceReportPayload.
 * Enter starts a fresh trace with a new id, while Resume rebinds an id supplied by the backend as
 * a spans-only trace; both return a Scope whose disposal puts back the trace that was current
 * before. During the turn, callers record spans, model rounds, nudges, plan, context manifest,
 * summary and score into concurrent queues and volatile fields. BuildReport then snapshots all of
 * it and fills in build and prompt provenance. The static constructor lets audit correlation read
 * the current trace id.
 */
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Observability;
using Vellafen.AddIn.Core.Version;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Audit;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Vellafen.AddIn.Core.Usage
{
    /// <summary>
    /// Captures tool spans during an agent turn and feeds them into one ordered production
    /// trace report.
    /// </summary>
    public sealed class AgentTraceContext
    {
        /// <summary>
        /// An AsyncLocal slot: each async flow sees the value it set itself or the one it inherited
        /// from the flow that started it.
        /// </summary>
        private static readonly AsyncLocal<AgentTraceContext> CurrentSlot = new AsyncLocal<AgentTraceContext>();

        static AgentTraceContext()
        {
            // The resolver yields null whenever no trace is current in the calling flow.
            AuditTraceCorrelation.UseResolver(() => Current?.TraceId);
        }

        /// <summary>
        /// These queues accept enqueues from any thread and keep arrival order, which is the order
        /// BuildReport lists them in.
        /// </summary>
        private readonly ConcurrentQueue<TraceSpanPayload> _spans = new ConcurrentQueue<TraceSpanPayload>();
        private readonly ConcurrentQueue<TraceModelRoundPayload> _modelRounds = new ConcurrentQueue<TraceModelRoundPayload>();
        private readonly ConcurrentQueue<string> _nudges = new ConcurrentQueue<string>();

        private volatile List<string> _plan;
        private volatile ContextManifestPayload _context;
        private volatile bool _improvised;
        private volatile string _resultSummary;
        /// <summary>
        /// Not volatile, because it is written only through Interlocked.CompareExchange in
        /// SetTurnContext.
        /// </summary>
        private string _turnContext;

        // The turn's score, carried on the trace report.
        private volatile string _scoreName;
        private volatile string _scoreComment;
        /// <summary>
        /// Null means no score was recorded, which HasPayload relies on.
        /// </summary>
        private double? _score;

        /// <summary>
        /// Each sequence counter is bumped with Interlocked.Increment, so the first span or round
        /// gets 1.
        /// </summary>
        private int _currentStep = 0;
        private int _spanSequence = 0;
        private int _modelRoundSequence = 0;

        /// <summary>
        /// Caps applied through TextTruncation.Ellipsize to assistant text per model round and to
        /// the stored turn message.
        /// </summary>
        internal const int MaxAssistantTextChars = 16000;
        internal const int MaxTurnContextChars = 64000;

        private AgentTraceContext(string traceId, string chatId, string mode, string input, bool spansOnly)
        {
            TraceId = traceId;
            ChatId = chatId;
            Mode = mode;
            Input = input;
            SpansOnly = spansOnly;
            StartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public string TraceId { get; }
        public string ChatId { get; }
        public string Mode { get; }
        public string Input { get; }
        public long StartMs { get; }
        public bool SpansOnly { get; }

        public int CurrentStep => Volatile.Read(ref _currentStep);

        public static AgentTraceContext Current => CurrentSlot.Value;

        public static IDisposable Enter(string chatId, string mode, string input)
        {
            var prior = CurrentSlot.Value;
            // The new id is a Guid in "N" format, 32 hex digits with no hyphens; blank chat and
            // mode values become null.
            CurrentSlot.Value = new AgentTraceContext(
                Guid.NewGuid().ToString("N"),
                string.IsNullOrWhiteSpace(chatId) ? null : chatId,
                string.IsNullOrWhiteSpace(mode) ? null : mode,
                input,
                false);
            // Disposing the scope puts the prior trace back, or null if there was none.
            return new Scope(prior);
        }

        /// <summary>
        /// Re-binds the trace correlation id the backend minted in the start envelope
        /// (<c>traceId</c>), then returns a scope that restores whatever was current before, so
        /// every call the turn makes carries one correlation id.
        ///
        /// An empty/absent id is a no-op: the scope still returns but the current trace is left
        /// untouched.
        /// </summary>
        public static IDisposable Resume(string traceId, string chatId, string mode)
        {
            if (string.IsNullOrWhiteSpace(traceId))
            {
                // The scope is created with restore false, so disposing it leaves the slot as it
                // is.
                return new Scope(CurrentSlot.Value, restore: false);
            }

            var prior = CurrentSlot.Value;
            // A resumed trace carries no input and is flagged spans-only, which BuildReport passes
            // through as SpansOnly.
            CurrentSlot.Value = new AgentTraceContext(
                traceId,
                string.IsNullOrWhiteSpace(chatId) ? null : chatId,
                string.IsNullOrWhiteSpace(mode) ? null : mode,
                null,
                spansOnly: true);
            // Restore on dispose so a completion that races a follow-up turn reverts to the
            // correct prior trace rather than leaking this agent's id into the next correlation.
            return new Scope(prior, restore: true);
        }

        public void SetStep(int step)
        {
            Volatile.Write(ref _currentStep, step);
        }

        public void SetPlan(IEnumerable<string> steps)
        {
            if (steps == null)
            {
                return;
            }

            // Blank steps are dropped and the rest are trimmed, so [" a ", "", "b"] becomes ["a",
            // "b"].
            var list = steps.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
            if (list.Count > 0)
            {
                // The whole list is replaced only when something survives, so an all-blank call
                // keeps the earlier plan.
                _plan = list;
            }
        }

        public void AddNudge(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                _nudges.Enqueue(text.Trim());
            }
        }

        /// <summary>
        /// Attaches the context manifest captured at prompt-assembly time. Keeping it beside the
        /// model-round and span traces makes a trace-only repro as diagnosable as the full-report
        /// path.
        /// </summary>
        public void SetContext(ContextManifestPayload manifest)
        {
            if (manifest != null)
            {
                _context = manifest;
            }
        }

        public void SetResultSummary(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                _resultSummary = text;
            }
        }

        /// <summary>
        /// Records a named score for the turn, carried on its trace report.
        /// </summary>
        public void SetScore(string name, double value, string comment = null)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            // A later call overwrites the name, value and comment of any earlier score.
            _scoreName = name.Trim();
            _score = value;
            _scoreComment = string.IsNullOrWhiteSpace(comment) ? null : comment;
        }

        public void MarkImprovised()
        {
            _improvised = true;
        }

        public void AddSpan(string name, string input, string output, bool success, string errorMessage,
                             long startMs, long endMs, int stepIndex, string category)
        {
            // The per-trace sequence keeps span ids distinct even when two spans share a name and
            // step.
            int sequence = Interlocked.Increment(ref _spanSequence);
            _spans.Enqueue(new TraceSpanPayload
            {
                Id = TraceContract.Id("obs", TraceId, "tool", stepIndex, sequence, name),
                Name = string.IsNullOrWhiteSpace(name) ? "tool" : name,
                Input = input,
                Output = output,
                Success = success,
                ErrorMessage = errorMessage,
                StartMs = startMs,
                EndMs = endMs,
                StepIndex = stepIndex,
                Category = category
            });
        }

        public void AddModelRound(TraceModelRoundPayload round)
        {
            int sequence = Interlocked.Increment(ref _modelRoundSequence);
            // This overwrites any Id the caller set, and it changes the passed-in object itself.
            round.Id = TraceContract.Id("obs", TraceId, "model", round.Step, sequence, round.Model);
            // Null or empty text is stored as null; longer text is ellipsized to
            // MaxAssistantTextChars.
            round.AssistantText = round.AssistantText is { Length: > 0 }
                ? TextTruncation.Ellipsize(round.AssistantText, MaxAssistantTextChars)
                : null;
            _modelRounds.Enqueue(round);
        }

        public void SetTurnContext(string turnMessage)
        {
            // Only the first turn message is kept, capped at MaxTurnContextChars.
            Interlocked.CompareExchange(ref _turnContext,
                TextTruncation.Ellipsize(turnMessage, MaxTurnContextChars),
                null);
        }

        public bool HasSpans => !_spans.IsEmpty;

        /// <summary>
        /// True once anything has been recorded; the fields set by the constructor do not count.
        /// </summary>
        public bool HasPayload =>
            !_spans.IsEmpty
            || !_modelRounds.IsEmpty
            || _plan != null
            || !_nudges.IsEmpty
            || _turnContext != null
            || _context != null
            || _improvised
            || _resultSummary != null
            || _score != null;

        public TraceReportPayload BuildReport(string output, string outcome, int totalSteps)
        {
            long finishMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Nudges become null when none were added, whereas Spans and ModelRounds are always
            // lists, possibly empty.
            var nudges = _nudges.IsEmpty ? null : _nudges.ToList();
            var context = BuildProvenanceManifest();

            // An explicit output argument takes precedence over the text given to
            // SetResultSummary.
            return new TraceReportPayload
            {
                TraceId = TraceId,
                ChatId = ChatId,
                Mode = Mode,
                Input = Input,
                TurnContext = _turnContext,
                Output = output ?? _resultSummary,
                Outcome = TraceContract.NormalizeOutcome(outcome),
                TotalSteps = totalSteps,
                DurationMs = finishMs - StartMs,
                StartMs = StartMs,
                Spans = _spans.ToList(),
                ModelRounds = _modelRounds.ToList(),
                Plan = _plan,
                Nudges = nudges,
                Context = context,
                Improvised = _improvised,
                SpansOnly = SpansOnly,
                Score = _score,
                ScoreName = _scoreName,
                ScoreComment = _scoreComment
            };
        }

        private ContextManifestPayload BuildProvenanceManifest()
        {
            // The stored manifest is filled in place, so the context returned by repeated
            // BuildReport calls is the same object.
            var context = _context ?? new ContextManifestPayload();
            // SchemaVersion is always forced to 2, but the other fields are filled only when null,
            // so values from the captured manifest win.
            context.SchemaVersion = 2;
            context.Provider ??= "vellafen-backend";
            context.PluginVersion ??= BuildIdentity.Running.Version.ToString();
            context.Release ??= BuildIdentity.Running.Channel;
            context.BuildCommit ??= BuildIdentity.Running.Commit;

            try
            {
                // If the snapshot throws, Prompts keeps whatever value it had and the report is
                // still built.
                context.Prompts = RemotePromptCache.SnapshotProvenance().Select(prompt => new PromptProvenancePayload
                {
                    Name = prompt.Name,
                    Version = prompt.Version,
                    Label = prompt.Label,
                    Source = prompt.Source,
                    CacheStatus = prompt.CacheStatus
                }).ToList();
            }
            catch
            {
            }

            return context;
        }

        /// <summary>
        /// A disposable token that restores the trace which was current when the scope was made.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            private readonly AgentTraceContext _previous;
            private readonly bool _restore;
            private bool _disposed;

            public Scope(AgentTraceContext previous, bool restore = true)
            {
                _previous = previous;
                _restore = restore;
            }

            public void Dispose()
            {
                // A second Dispose returns here, so it cannot overwrite a trace entered after the
                // first dispose.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                if (_restore)
                {
                    // This assignment affects the disposing flow and the flows it starts
                    // afterwards.
                    CurrentSlot.Value = _previous;
                }
            }
        }
    }
}
