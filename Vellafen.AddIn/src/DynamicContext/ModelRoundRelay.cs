using System.Threading;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Relays a round's model-side frames onto its activity feed as the phases they actually describe — the
/// phase line certifies the named phase as observed, so nothing is entered without a frame behind it.
/// </summary>
internal sealed class ModelRoundRelay : IModelRoundObserver
{
    /// <summary>
    /// Quiet beats a round still waiting for the model may take before it is shown as stalled.
    /// </summary>
    internal const int QuietBeatsThatAreStillThinking = 1;

    internal ModelRoundRelay(ToolCallLifecycle calls)
    {
        _round = calls.Round;
        _feed = calls.Feed;
        _calls = calls;
    }

    private readonly int _round;
    private readonly AgentActivityFeed _feed;
    private readonly ToolCallLifecycle _calls;

    // Per attempt, reset with the attempt and nothing outside the model pass — the calls already on
    // screen from a failed attempt are withdrawn when a retry starts, so the slots must start over too or
    // the new attempt's first call collides with a withdrawn ordinal. The relay is constructed on the
    // loop's thread and these are written on the stream reader's, so they are read and written with
    // interlocked operations.
    private int _proposed;
    private int _quietBeats;

    public void AttemptStarted(int attempt)
    {
        // Ordinals start at zero per attempt: Increment returns one and the minus one makes the
        // first call zero.
        Interlocked.Exchange(ref _proposed, 0);
        Interlocked.Exchange(ref _quietBeats, 0);
        // Every proposal still on screen is withdrawn, matched by the always-true predicate,
        // marked as cut off.
        _feed.WithdrawProposals(new ToolFailure("RESPONSE_CUT_OFF", null), _ => true);
        _calls.Restart();
        // The first attempt enters no phase here; a retry resets to waiting only when the Retrying
        // phase is not already showing.
        if (attempt > 0 && _feed.CurrentPhase.GetValueOrDefault() != AgentRunPhase.Retrying)
            _feed.EnterPhase(_round, AgentRunPhase.WaitingForModel);
    }

    public void Opened()
    {
    }

    public void ToolCallStarted(string callId, string tool)
    {
        Writing();
        // Ignored rather than registered blind: the call completes without a value, which is what lets
        // ToolCallAccumulator drop a call whose arguments never completed. A fabricated value would make
        // the feed wait for an execution that can never start.
        if (string.IsNullOrEmpty(callId) || string.IsNullOrEmpty(tool))
            return;
        // The ordinal is taken only for calls with both an id and a tool, so skipped frames leave
        // no gaps.
        _calls.Proposed(Interlocked.Increment(ref _proposed) - 1, callId, tool);
    }

    public void ToolCallWritten(string callId, string tool, string argumentsJson)
        => _calls.Written(callId, tool, argumentsJson);

    public void Text(string delta)
    {
        Writing();
        _feed.Emit(new NarrationActivity(_round, delta));
    }

    public void Reasoning(string delta)
    {
        Thinking();
        _feed.Emit(new ThinkingActivity(_round, delta));
    }

    public void ReasoningTitled(int part, string title)
    {
        Thinking();
        _feed.Emit(new ReasoningActivity(_round, part, title));
    }

    public void Notice(RoundNotice notice)
    {
        switch (notice.Kind)
        {
            case RoundNoticeKind.ModelQuiet:
                // With one allowed beat, the first quiet notice only beats the phase; the second
                // in the same attempt marks the wait as stalled. Other phases just beat.
                if (_feed.CurrentPhase is AgentRunPhase.WaitingForModel
                    && Interlocked.Increment(ref _quietBeats) > QuietBeatsThatAreStillThinking
                    && _feed.EnterPhase(_round, AgentRunPhase.WaitingForModel, AgentPhaseReason.Stalled))
                {
                    // Stalled was entered, so the beat is skipped; if EnterPhase declines, the
                    // notice falls through to an ordinary beat.
                    break;
                }
                _feed.BeatPhase();
                break;
            case RoundNoticeKind.Resending:
                Retrying(AgentPhaseReason.Unavailable, notice);
                break;
            case RoundNoticeKind.ResendingAfterStall:
                Retrying(AgentPhaseReason.Stalled, notice);
                break;
            case RoundNoticeKind.WaitingOutThrottle:
                Retrying(AgentPhaseReason.RateLimited, notice);
                break;
            default:
                // An unknown notice kind throws, so a newly added kind is not silently dropped.
                throw new System.ArgumentOutOfRangeException(nameof(notice), notice.Kind, null);
        }
    }

    private void Thinking()
        => _feed.EnterPhase(_round, AgentRunPhase.Reasoning);

    private void Writing()
        => _feed.EnterPhase(_round, AgentRunPhase.Writing);

    private void Retrying(AgentPhaseReason reason, RoundNotice notice)
        => _feed.EnterPhase(_round, AgentRunPhase.Retrying, reason, notice.Attempt, notice.Wait);
}
