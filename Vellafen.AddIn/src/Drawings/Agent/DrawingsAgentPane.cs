/*
 * Relays the agent loop's streamed text to the text callback and turns each tool answer and each
 * model round into a span through the span sink, timed by the injected millisecond clock. Round
 * records when a round began and returns this same instance as that round's observer. Calling
 * stamps the start that the following Answered reports, so the two must come in that order. Ended
 * reads the round's recorded start. Reasoning, attempt and call-progress callbacks do nothing, and
 * notices go only to the log.
 */
using Vellafen.Drawings.Agent;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution.Toolbox;

namespace Vellafen.AddIn.Core.Drawings.Agent
{
    /// <summary>
    /// Observes the drawing agent's loop: streams its text to the pane and records each tool answer
    /// and each round as a drawings.agent.* span.
    /// </summary>
    internal sealed class DrawingsAgentPane : IDrawingsAgentObserver, IModelRoundObserver
    {
        /// <summary>
        /// A refused tool's error text is cut to this many characters before it goes into the span.
        /// </summary>
        private const int SpanErrorChars = 200;
        private const string SpanPrefix = "drawings.agent.";
        private const string RoundSpan = SpanPrefix + "round";

        private readonly Action<string> _text;
        private readonly DrawingSpanSink _span;
        private readonly Func<long> _nowMs;
        private long _toolStart;
        /// <summary>
        /// Start times keyed by round number; a repeated Round call for the same number replaces
        /// the earlier start, and entries are never removed.
        /// </summary>
        private readonly Dictionary<int, long> _roundStarts = new();

        public DrawingsAgentPane(Action<string> text, DrawingSpanSink span, Func<long> nowMs)
        {
            _text = text ?? throw new ArgumentNullException(nameof(text));
            _span = span ?? throw new ArgumentNullException(nameof(span));
            _nowMs = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
        }

        public IModelRoundObserver Round(int round)
        {
            _roundStarts[round] = _nowMs();
            return this;
        }

        /// <summary>
        /// Only one pending start is kept, so a second Calling before Answered overwrites the first
        /// call's start.
        /// </summary>
        public void Calling(int round, string tool) => _toolStart = _nowMs();

        /// <summary>
        /// For tool cad_run refusing with a 5000-character message, the span is
        /// drawings.agent.cad_run, detail "refused, 5000 chars", success false, and carries the
        /// first 200 characters ellipsized.
        /// </summary>
        public void Answered(int round, string tool, DrawingsToolAnswer answer) =>
            _span(
                SpanPrefix + tool,
                $"round {round}",
                $"{(answer.IsError ? "refused" : "answered")}, {answer.Text.Length} chars",
                success: !answer.IsError,
                answer.IsError ? TextTruncation.Ellipsize(answer.Text, SpanErrorChars) : null,
                _toolStart,
                round);

        /// <summary>
        /// A null stop reason prints "-", and missing usage leaves the in, cached and out values
        /// blank.
        /// </summary>
        public void Ended(DrawingsAgentRound round) =>
            _span(
                RoundSpan,
                $"round {round.Number}{(round.Final ? " (final)" : "")}",
                $"stop={round.StopReason ?? "-"} calls={round.Calls.Count} in={round.Usage?.InputTokens} "
                    + $"cached={round.Usage?.CachedInputTokens} out={round.Usage?.OutputTokens}",
                success: true,
                error: null,
                _roundStarts.GetValueOrDefault(round.Number, _nowMs()),
                round.Number);

        public void AttemptStarted(int attempt)
        {
        }

        public void Opened()
        {
        }

        public void ToolCallStarted(string callId, string tool)
        {
        }

        public void ToolCallWritten(string callId, string tool, string argumentsJson)
        {
        }

        public void Text(string delta) => _text(delta);

        public void Reasoning(string delta)
        {
        }

        public void ReasoningTitled(int part, string title)
        {
        }

        /// <summary>
        /// The wait prints with at most one decimal, so 1.5 s shows "1.5" and 3 s shows "3".
        /// </summary>
        public void Notice(RoundNotice notice) =>
            Logger.Info(
                $"[DrawingsAgent] round {notice.Step} {notice.Kind}, waiting {notice.Wait.TotalSeconds:0.#} s");
    }
}
