using System.Text.Json;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Stamps outcomes on the batch and posts this round's stage transitions - the only bridge to the
/// pane. Settlement derives from the structured result every path already returns, and the
/// round-level filters reuse the same settlement instead of restating the envelope conventions.
///
/// A step's membership is not a marker on the activity and not a reads-until-next-Beginning span.
/// It is the cursor as this call saw it coming: the step the last `update_plan` declared in
/// progress, or the step an earlier call already opened. A plan-less conversation keeps the
/// activity's standalone group and never reads as in step with a plan that appeared later.
/// </summary>
internal sealed class ToolCallLifecycle {
    /// <summary>
    /// How long a call waits for the pane to catch up before it takes the SolidWorks thread.
    /// </summary>
    internal static readonly TimeSpan PaneCatchUpBudget = TimeSpan.FromSeconds(5);

    private readonly int _round;
    private readonly AgentActivityFeed _feed;
    private readonly AgentSession _session;
    private readonly object _filing = new();

    // A call's proposal and its filing can be handled on different threads; the step cursor and
    // each proposal's step are guarded by `_filing`, so every reader agrees.
    private readonly Dictionary<string, int?> _proposalSteps = new(StringComparer.Ordinal);
    private readonly HashSet<string> _followedPlanUpdates = new(StringComparer.Ordinal);
    private bool _cursorOpened;
    private int? _stepTheNextCallServes;

    internal ToolCallLifecycle(int round, AgentActivityFeed feed, AgentSession session) {
        _round = round;
        _feed = feed;
        _session = session;
    }

    internal int Round => _round;
    internal AgentActivityFeed Feed => _feed;

    /// <summary>
    /// Raised at the instant the model's call for a tool has been read - before its input has
    /// arrived. The proposal carries the plan step recorded for its call id.
    /// </summary>
    internal void Proposed(int index, string callId, string tool) => _feed.Emit(new ToolCallActivity(
        _round,
        Record(
            callId,
            index,
            tool,
            null,
            ToolCallStage.Proposed,
            ProposalStep(callId)
        )
    ));

    /// <summary>
    /// Raised once per call at the instant its arguments have completed on the wire. Only a
    /// completed `update_plan` carries anything this needs: its intent decides whether later
    /// calls belong to the step it declares in progress or to the step that follows it, and
    /// that must be decided in wire order - before any later call is filed.
    /// </summary>
    internal void Written(string callId, string tool, string argumentsJson) {
        if (IsPlanUpdate(tool)) {
            // Followed as soon as the arguments complete on the wire, so later calls see the new
            // cursor before they are filed; File repeats the follow, and the call-id set makes the
            // second one a no-op.
            Follow(callId, ToolInputReader.FromStreamedArguments(argumentsJson));
        }
    }

    /// <summary>
    /// The round restarts: the recorded proposal steps and followed plan updates are cleared and
    /// the cursor reopens at the plan the model is actually in now.
    /// </summary>
    internal void Restart() {
        // Only the cursor's opened flag is reset, not its value; the next OpenCursor reloads the
        // step from the session's active plan.
        lock (_filing) {
            _proposalSteps.Clear();
            _followedPlanUpdates.Clear();
            _cursorOpened = false;
        }
    }

    /// <summary>
    /// Decides, in the call's own filing slot, the plan step the call and everything after it
    /// belong to - the step the last filed `update_plan` declared in progress. A `completed`
    /// plan update closes the step; every call after it belongs to the next working step. The
    /// deciding read runs under the filing lock, so an on-wire `update_plan` proposal filed on
    /// another thread cannot move the cursor between the read and the call's card.
    /// </summary>
    internal void File(ToolCallState call) {
        // The step is fixed before this call's own plan update moves the cursor, so an
        // `update_plan` call belongs to the step in force before it, not the one it declares.
        StepOf(call);

        if (IsPlanUpdate(call.Name)) {
            Follow(call.ToolCallId, call.Input);
        }
    }

    internal void Queued(ToolCallState call) => Emit(call, ToolCallStage.Queued);

    /// <summary>
    /// The call is about to take the SolidWorks thread.
    /// </summary>
    internal void Running(ToolCallState call) => Emit(call, ToolCallStage.Running);

    /// <summary>
    /// Marks the call running, then waits up to <see cref="PaneCatchUpBudget"/> for the pane to
    /// confirm delivery. A pane that has not caught up is logged and the call goes ahead anyway.
    /// </summary>
    internal async Task RunningOnTheUiThreadAsync(ToolCallState call, CancellationToken cancellationToken) {
        Running(call);

        // A timeout only logs; the call proceeds either way, so a slow pane can delay a call by at
        // most the budget.
        if (!await _feed.DeliveredWithinAsync(PaneCatchUpBudget, cancellationToken).ConfigureAwait(false)) {
            Logger.Warn(
                string.Concat("[Agent] round ", _round, ": the pane had not caught up ", PaneCatchUpBudget.TotalSeconds.ToString("0"), " s after ", call.Name, " was marked running; it takes the SolidWorks thread anyway.")
            );
        }
    }

    internal void Settle(ToolCallState call) => Report(call, call.ResultOrEmpty);

    /// <summary>
    /// Settles the call with the given result, unless the call has been abandoned.
    /// </summary>
    internal void Settle(ToolCallState call, string resultJson) {
        // An abandoned call posts nothing here; the parameterless overload does not check this and
        // relies on the claim alone.
        if (call.Abandoned) {
            return;
        }

        Report(call, resultJson);
    }

    private void Report(ToolCallState call, string resultJson) {
        // Only the first claimant reports, so a call settled from two paths, or handed off and
        // then settled, emits one terminal activity.
        if (!call.TryClaimOutcome()) {
            return;
        }

        var settlement = call.Settlement(resultJson);
        var receipt = ToolCallReceipt.Of(resultJson, ActivityOf(call.Name));

        _feed.Emit(new ToolCallActivity(
            _round,
            Record(call, settlement.Stage, settlement.Failure) with {
                Outcome = receipt.Outcome,
                MutationId = receipt.MutationId
            }
        ));
    }

    /// <summary>
    /// The running activity for a call handed off to another worker, or null when the call was
    /// abandoned or its outcome has already been claimed.
    /// </summary>
    internal ToolCallActivity HandOff(ToolCallState call) {
        // Claiming here means a later Settle for the same call emits nothing; the receiving worker
        // owns the outcome.
        if (call.Abandoned || !call.TryClaimOutcome()) {
            return null;
        }

        return new ToolCallActivity(_round, Record(call, ToolCallStage.Running, null));
    }

    /// <summary>
    /// Posts a heartbeat for the feed's current phase.
    /// </summary>
    internal void StillRunning() => _feed.BeatPhase();

    private static bool IsPlanUpdate(string tool) =>
        string.Equals(tool, "update_plan", StringComparison.OrdinalIgnoreCase);

    private int? StepOf(ToolCallState call) => call.FileUnder(() => StepForTheCall(call.ToolCallId));

    /// <summary>
    /// The plan step a proposal carries. Recorded once per call id under the same lock the
    /// filing slot takes, so the proposal and its result agree on the same value.
    /// </summary>
    private int? ProposalStep(string callId) {
        lock (_filing) {
            if (!_proposalSteps.TryGetValue(callId, out var step)) {
                // The first proposal for a call id fixes its step; a repeated proposal or the
                // later filing reads the same value even if the cursor has moved since.
                _proposalSteps[callId] = step = OpenCursor();
            }

            return step;
        }
    }

    /// <summary>
    /// The plan step a call belongs to - a recorded proposal keeps the step it was proposed
    /// under, so both of its states agree on one value. Every other call draws the current cursor.
    /// </summary>
    private int? StepForTheCall(string callId) {
        lock (_filing) {
            return _proposalSteps.TryGetValue(callId, out var step) ? step : OpenCursor();
        }
    }

    /// <summary>
    /// Settles what an `update_plan` call declares under the same lock the deciding read runs
    /// under, so a proposal cannot read a half-moved cursor between the two statements.
    /// </summary>
    private void Follow(string callId, IReadOnlyDictionary<string, object> input) {
        lock (_filing) {
            // Each `update_plan` call id moves the cursor at most once, though it is followed both
            // on the wire and at filing.
            if (!_followedPlanUpdates.Add(callId)) {
                return;
            }

            // Opened first so the opened flag is set; otherwise a later OpenCursor would overwrite
            // the step just declared with the session's working step.
            OpenCursor();
            _stepTheNextCallServes = ActivePlanState.WorkingStepAfter(
                _session.ActivePlan,
                UpdatePlanTool.IntentOf(input)
            );
        }
    }

    /// <summary>
    /// A call with no declaring `update_plan` before it falls back to the plan the model is in
    /// when the round's calls are filed - a conversation that never planned, or one that
    /// plans late, never reads as in step with it.
    /// </summary>
    private int? OpenCursor() {
        // The session's plan is read only once per round (or per restart); after that the cursor
        // moves only through Follow.
        if (!_cursorOpened) {
            _stepTheNextCallServes = _session.ActivePlan?.WorkingStepId;
            _cursorOpened = true;
        }

        return _stepTheNextCallServes;
    }

    private void Emit(ToolCallState call, ToolCallStage stage) => _feed.Emit(
        new ToolCallActivity(
            _round,
            Record(call, stage, null)
        )
    );

    /// <summary>
    /// A queued call carries no start instant; a queued or running call carries no end instant.
    /// </summary>
    private ToolCallRecord Record(ToolCallState call, ToolCallStage stage, ToolFailure failure = null) {
        // Any stage other than Queued or Running is terminal and carries an end instant.
        var stamped = stage is not (ToolCallStage.Queued or ToolCallStage.Running);

        return Record(
            call.ToolCallId,
            call.Index,
            call.Name,
            call.Input,
            stage,
            StepOf(call),
            stage == ToolCallStage.Queued ? null : Instant(call.SpanStartMs),
            stamped ? Instant(call.SpanEndMs) : null,
            failure
        );
    }

    private ToolCallRecord Record(
        string callId,
        int index,
        string tool,
        IReadOnlyDictionary<string, object> input,
        ToolCallStage stage,
        int? planStepId,
        DateTimeOffset? startedAt = null,
        DateTimeOffset? endedAt = null,
        ToolFailure failure = null
    ) => new(
        callId,
        index,
        tool,
        ActivityOf(tool),
        stage,
        ToolSubjects.Of(tool, input),
        DocumentOf(_session.LastSeenDocHandle),
        planStepId,
        startedAt,
        endedAt,
        failure
    );

    /// <summary>
    /// Read from the shared tool registry; an unrecognised tool takes the generic identity.
    /// </summary>
    private static ToolActivity ActivityOf(string tool) =>
        AgentToolRegistry.Find(tool)?.Activity ?? ToolActivities.UnknownTool;

    private static ToolDocument DocumentOf(DocHandle handle) =>
        handle is not null && !string.IsNullOrWhiteSpace(handle.DisplayName)
            ? new ToolDocument(handle.DisplayName, string.IsNullOrWhiteSpace(handle.FilePath) ? null : handle.FilePath)
            : null;

    /// <summary>
    /// A zero or negative timestamp means the instant was never stamped, so it maps to null rather
    /// than the Unix epoch.
    /// </summary>
    private static DateTimeOffset? Instant(long unixMs) =>
        unixMs <= 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
}
