using System.Diagnostics;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Agent;
using Vellafen.Drawings.Model;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>
/// The drawings agent's function-calling loop: Converse on the ready model with the drawing's
/// tools on offer, execute the model's tool calls through the SolidWorks-bound dispatch, feed
/// the results back, and repeat until the model stops calling — bounded by the turn's budget.
/// Tool failures come back to the model as error results. The
/// conversation holds the whole message history for the life of this turn.
/// </summary>
internal sealed class DrawingsAgentLoop
{
    private readonly IModelTurnClient _client;
    private readonly IToolRoundTransport _transport;

    public DrawingsAgentLoop(IModelTurnClient client, IToolRoundTransport transport)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    /// <summary>
    /// Runs one turn to its ending — answered, declined, cancelled, clarifying, or out of steam.
    /// All SolidWorks tool work is marshalled onto the UI thread by the <paramref name="host"/>.
    /// A cancellation through <paramref name="ct"/> ends the turn as cancelled.
    /// </summary>
    public async Task<DrawingsAgentOutcome> RunAsync(
        DrawingsAgentTurn turn,
        IDrawingsTurnHost host,
        IDrawingsAgentObserver observer,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(observer);

        // Both usage scopes last the whole turn, so every model call and tool call in it is
        // counted under this hop.
        using var hop = UsageRequestContext.EnterModelHop(ModelHop.DrawingRefine);
        using var _ = UsageRequestContext.EnterDrawingHop("agent");
        // The conversation, dispatch and budget live in one TurnRun per request, so nothing
        // carries over from one turn to the next.
        var run = new TurnRun(DrawingsAgentConversation.Open(turn, host.Offered, _client),
            new DrawingsToolDispatch(host, turn.MayWrite), observer);
        try
        {
            return await run.ToTheEndAsync(_transport, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return run.Ended(DrawingsAgentEnding.Cancelled);
        }
    }

    /// <summary>One occurrence of the function-calling loop answering one request.</summary>
    private sealed class TurnRun
    {
        private readonly DrawingsAgentConversation _conversation;
        private readonly DrawingsToolDispatch _dispatch;
        private readonly IDrawingsAgentObserver _observer;
        private readonly List<DrawingsAgentRound> _rounds = new();
        private DrawingsAgentBudget _budget = DrawingsAgentBudget.Fresh;

        public TurnRun(
            DrawingsAgentConversation conversation,
            DrawingsToolDispatch dispatch,
            IDrawingsAgentObserver observer)
        {
            _conversation = conversation;
            _dispatch = dispatch;
            _observer = observer;
        }

        /// <summary>Rounds until the model settles or the budget runs out.</summary>
        public async Task<DrawingsAgentOutcome> ToTheEndAsync(
            IToolRoundTransport transport, CancellationToken ct)
        {
            while (true)
            {
                // Checked at the top of every round so a cancellation between rounds ends the turn
                // without another model call.
                if (ct.IsCancellationRequested) return Ended(DrawingsAgentEnding.Cancelled);

                // Rounds are numbered from 1, and every round that reaches a reply is recorded, so
                // the count always gives the next number.
                var number = _rounds.Count + 1;
                // Read before the round runs and before the budget moves, so the flag describes
                // the round now being sent, the one whose notes carried the wrap-up brief.
                var final = _budget.NextRoundIsFinal;
                var reply = await transport
                    .ExecuteAsync(_conversation.Round(number, _observer.Round(number)), ct)
                    .ConfigureAwait(false);
                // The budget moves once per model round, whether or not the round goes on to call
                // tools; tool calls move it further inside AnswerAsync.
                _budget = _budget.AfterRound();

                if (await AfterReplyAsync(number, final, reply, ct).ConfigureAwait(false) is { } outcome)
                    return outcome;
            }
        }

        /// <summary>The ending for a turn that stopped where it stands.</summary>
        public DrawingsAgentOutcome Ended(DrawingsAgentEnding ending)
            => new(ending, _rounds.ToList(), _budget);

        /// <summary>
        /// What the loop does with a reply once it has landed. A non-null outcome ends the turn;
        /// null means the model asked for tools and the loop carries on.
        /// </summary>
        private async Task<DrawingsAgentOutcome?> AfterReplyAsync(
            int number, bool final, StreamedConverseResult reply, CancellationToken ct)
        {
            // Checked before Success, so a cancelled stream is reported as cancelled rather than
            // as a model failure.
            if (reply.WasCancelled) return Closing(number, final, reply, DrawingsAgentEnding.Cancelled);
            if (!reply.Success) return Closing(number, final, reply, DrawingsAgentEnding.ModelFailed)
                with { ModelFailure = reply };

            var ending = ModelStopReason.Classify(reply.StopReason);
            var content = reply.ReconstructedMessage ?? new List<ModelPart>();
            var calls = content.Select(part => part.ToolCall).OfType<ModelToolCall>().ToList();
            var dropped = reply.DroppedToolCalls ?? new List<string>();
            // A Truncated stop with no calls at all means the reply ran out mid-answer; it is sent
            // round again with a cut-short note rather than taken as the answer.
            var cutShort = ending == ModelTurnEnding.Truncated
                && calls.Count == 0 && dropped.Count == 0;

            // A filtered reply ends the turn even if it carried tool calls; none of them are run.
            if (ending == ModelTurnEnding.Filtered) return Closing(number, final, reply, DrawingsAgentEnding.Unanswered);
            // A ToolCall stop with nothing to call means the model expected tools it never named,
            // so the turn ends unanswered rather than returning empty text as an answer.
            if (calls.Count == 0 && dropped.Count == 0 && !cutShort)
                return ending == ModelTurnEnding.ToolCall
                    ? Closing(number, final, reply, DrawingsAgentEnding.Unanswered)
                    : Answered(number, final, reply, content);

            // A model that keeps calling after being handed the wrap-up brief is ignoring it, and
            // running those calls anyway would turn every wrap-up into an uncapped loop again.
            if (final) return Closing(number, final, reply, DrawingsAgentEnding.Unanswered);

            // The model's own message must go into the conversation before the tool results, since
            // each result refers back to a tool-use block in it; an empty message is not added.
            if (content.Count > 0) _conversation.Replied(content);
            return await ToolsAsync(number, reply, calls, dropped, cutShort, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Executes the calls one at a time in the model's order and lays their results — tool
        /// failures among them — before it for the next round, with the budget's notes.
        /// </summary>
        private async Task<DrawingsAgentOutcome?> ToolsAsync(
            int number, StreamedConverseResult reply, IReadOnlyList<ModelToolCall> calls,
            IReadOnlyList<string> cutOff, bool cutShort, CancellationToken ct)
        {
            var results = new List<ModelPart>();
            var records = new List<DrawingsToolCallRecord>();

            foreach (var call in calls)
            {
                switch (await UnlessCancelledAsync(number, call, ct).ConfigureAwait(false))
                {
                    case null:
                        // Calls already run keep their records in the closing round; the rest of
                        // the batch never runs and no results are sent back.
                        return Closing(number, final: false, reply, DrawingsAgentEnding.Cancelled, records);
                    case DrawingsToolTurn.Asked asked:
                        // Ends the turn where it stands — no result for the call — and hands
                        // back the question. What already ran stays.
                        records.Add(new DrawingsToolCallRecord(call.Name, IsError: false, ChangedDrawing: false));
                        return Closing(number, final: false, reply, DrawingsAgentEnding.NeedsChoice,
                                records) with { Choice = asked.Choice };
                    case DrawingsToolTurn.Answered turn:
                        records.Add(new DrawingsToolCallRecord(call.Name, turn.Answer.IsError,
                            turn.ChangedDrawing));
                        results.Add(ResultOf(call, turn.Answer));
                        break;
                    // Any other tool turn type is a programming error, not a tool failure, so it
                    // is thrown rather than handed to the model.
                    case { } other:
                        throw new InvalidOperationException(
                            $"{other.GetType().Name} is not a tool turn the loop knows");
                }
            }

            // All results go back together after the whole batch has run, in the model's call
            // order.
            _conversation.Returned(results, Notes(cutOff, cutShort));
            // A round that carries on is recorded without an ending; only the closing round's log
            // line shows one.
            Recorded(number, false, reply, records);
            return null;
        }

        /// <summary>
        /// Answers one call unless the turn is cancelled first. A cancellation before or during
        /// the call comes back as null, ending the loop the way every other cancellation point
        /// does rather than handing a tool error back.
        /// </summary>
        private async Task<DrawingsToolTurn?> UnlessCancelledAsync(
            int number, ModelToolCall call, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return null;
            // A cancellation that arrives while a tool runs ends the turn here instead of going
            // back to the model as an error result.
            try { return await AnswerAsync(number, call, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
        }

        /// <summary>
        /// One call, with the observer told and a timing line logged. The budget the turn carries
        /// moves with what the call actually did, and the observer sees the answer.
        /// </summary>
        private async Task<DrawingsToolTurn> AnswerAsync(
            int number, ModelToolCall call, CancellationToken ct)
        {
            _observer.Calling(number, call.Name);
            var clock = Stopwatch.StartNew();
            // The dispatch returns the turn with its updated budget, which replaces the loop's
            // copy.
            var turn = await _dispatch.AnswerAsync(call, _budget, ct).ConfigureAwait(false);
            // Each call sees the budget as the previous call left it, so a later call in the same
            // batch can find the group limit already reached.
            _budget = turn.Budget;
            Logger.Info($"[DrawingsAgent] round {number} {call.Name} {turn.Outcome} in {clock.ElapsedMilliseconds} ms; " +
                        $"groups {_budget.GroupsRun}/{_budget.GroupLimit}, undos {_budget.UndosRun}");

            // A question that ends the turn is not shown to the observer as an answer; it comes
            // back through the outcome's Choice instead.
            if (turn is DrawingsToolTurn.Answered answered)
                _observer.Answered(number, call.Name, answered.Answer);
            return turn;
        }

        /// <summary>The budget's steerings for the round the model is about to run, if any.</summary>
        private IEnumerable<string> Notes(IReadOnlyList<string> cutOff, bool cutShort)
        {
            // Once the next round is the final one, only the wrap-up brief is sent; cut-off and
            // cut-short notes are dropped so they do not invite more calls.
            if (_budget.NextRoundIsFinal)
            {
                yield return DrawingsAgentPrompt.Final();
                yield break;
            }
            // Names of tool calls the stream dropped, so the model can learn they never ran.
            if (cutOff.Count > 0) yield return DrawingsAgentPrompt.CutOff(cutOff);
            if (cutShort) yield return DrawingsAgentPrompt.CutShort();
        }

        /// <summary>
        /// A tool's answer as the model's next turn hears it: its own error flag and observed
        /// content, attached to the tool-use block it belongs to. An image with the answer is
        /// handed back as a second part after the text.
        /// </summary>
        private static ModelPart ResultOf(ModelToolCall call, DrawingsToolAnswer answer) => ModelPart.OfToolResult(
            new ModelToolResult
            {
                ToolCallId = call.ToolCallId,
                Status = answer.IsError ? ModelToolResultStatus.Error : ModelToolResultStatus.Success,
                Parts = answer.Image is { } image
                    ? new List<ModelPart> { ModelPart.OfText(answer.Text), ModelPart.OfFile(image) }
                    : new List<ModelPart> { ModelPart.OfText(answer.Text) },
            });

        /// <summary>The ending for a reply with no tool calls left in it.</summary>
        private DrawingsAgentOutcome Answered(
            int number, bool final, StreamedConverseResult reply, IReadOnlyList<ModelPart> parts)
        {
            // Only the text parts make the answer; whitespace alone counts as no answer and the
            // turn ends unanswered.
            var text = string.Concat(parts.Select(part => part.Text)).Trim();
            return text.Length > 0
                ? Closing(number, final, reply, DrawingsAgentEnding.Answered) with { Answer = text }
                : Closing(number, final, reply, DrawingsAgentEnding.Unanswered);
        }

        /// <summary>Records the round that ends the turn — and the turn with it — then ends it.</summary>
        private DrawingsAgentOutcome Closing(
            int number, bool final, StreamedConverseResult reply, DrawingsAgentEnding ending,
            IReadOnlyList<DrawingsToolCallRecord>? calls = null)
        {
            // Closing rounds with no calls record an empty list, so a round's Calls is never null.
            Recorded(number, final, reply, calls ?? Array.Empty<DrawingsToolCallRecord>(), ending);
            return Ended(ending);
        }

        /// <summary>
        /// What the model did this round: added to the turn's rounds, handed to the observer,
        /// and logged with its ending once there is one.
        /// </summary>
        private void Recorded(
            int number, bool final, StreamedConverseResult reply,
            IReadOnlyList<DrawingsToolCallRecord> calls, DrawingsAgentEnding? ending = null)
        {
            // Usage may be null, for example on a failed reply; the log line then prints empty
            // token counts.
            var round = new DrawingsAgentRound(number, final, reply.StopReason, reply.Usage, calls);
            _rounds.Add(round);
            _observer.Ended(round);

            var how = $"[DrawingsAgent] round {number}{(final ? " (final)" : "")} stop={reply.StopReason ?? "-"} " +
                      $"success={reply.Success} calls={calls.Count} in={reply.Usage?.InputTokens} " +
                      $"cached={reply.Usage?.CachedInputTokens} out={reply.Usage?.OutputTokens}" +
                      (ending is { } stopped ? $" -> {stopped}" : "");
            Logger.Info(how);
        }
    }
}

/// <summary>
/// What one tool call in a round came to: the tool's name, whether it failed, and whether it
/// changed the drawing.
/// </summary>
internal sealed record DrawingsToolCallRecord(string Tool, bool IsError, bool ChangedDrawing);

/// <summary>
/// One round of the turn: which one, whether it was the wrap-up, why the model stopped, what it
/// used, and what it called — by tool name and outcome, not the inputs, which are free-form.
/// </summary>
internal sealed record DrawingsAgentRound(
    int Number,
    bool Final,
    string? StopReason,
    ModelUsage? Usage,
    IReadOnlyList<DrawingsToolCallRecord> Calls);

/// <summary>
/// How a drawings agent turn ended. <see cref="Ending"/> says how; the rounds are the turn's
/// record; an answer, a parked question, a model failure, and the budget's state
/// are what the caller acts on.
/// </summary>
internal sealed record DrawingsAgentOutcome(
    DrawingsAgentEnding Ending,
    IReadOnlyList<DrawingsAgentRound> Rounds,
    DrawingsAgentBudget Budget)
{
    /// <summary>The answer for <see cref="DrawingsAgentEnding.Answered"/>; null otherwise.</summary>
    public string? Answer { get; init; }

    /// <summary>The question parked for <see cref="DrawingsAgentEnding.NeedsChoice"/>; null otherwise.</summary>
    public DrawingsTurnChoice? Choice { get; init; }

    /// <summary>The failure for <see cref="DrawingsAgentEnding.ModelFailed"/>; null otherwise.</summary>
    public StreamedConverseResult? ModelFailure { get; init; }
}
