using System;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// Delivers agent activity to the WebView.
///
/// Progress to the WebView is sent ONLY from a background task started in the constructor, so a slow WebView cannot block
/// the caller. `DeliveredAsync` completes once every event that exists has been sent, so the terminal response cannot pass
/// the activity events it followed.
internal sealed class AgentProgressSink : IAgentActivitySink, IAsyncDisposable
{
    readonly Func<int> _nextSequence;
    /// <summary>
    /// SingleReader stays false because the sender reads both through TryRead and through
    /// DrainBacklogInto peeks.
    /// </summary>
    readonly Channel<(string Type, JObject Payload)> _queue = Channel.CreateUnbounded<(string Type, JObject Payload)>(new UnboundedChannelOptions { SingleReader = false, SingleWriter = false });
    readonly Task _sender;
    readonly StreamLane _text = new("agent-token", AgentProgressWire.BuildAgentTokenPayload);
    readonly StreamLane _thinking = new("agent-thinking", AgentProgressWire.BuildThinkingPayload);
    // Serialises the finish-time flush, the progress feed, and the waiter's snapshot. The lock never covers posting.
    readonly object _gate = new();
    readonly AgentPlanBroadcast _plans;
    /// TRUE while the one item the background task has TAKEN is being SENT (or inspected for a follower). The channel's COUNT cannot
    /// answer this: `TryRead` removes the item, so between a take and its bridge call the queue is empty.
    bool _sending;
    bool _stopped;
    /// Created only when a waiter asks while events are still pending, and released once the queue has caught up.
    TaskCompletionSource? _caughtUp;

    internal AgentProgressSink(
        IWebViewBridge bridge,
        string? requestId,
        TurnExecutionPolicy runsIn,
        Func<int> nextSequence,
        CancellationToken cancellationToken)
    {
        _plans = new AgentPlanBroadcast(runsIn);
        _nextSequence = nextSequence;
        _sender = Task.Run(() => SendQueuedAsync(bridge, requestId, cancellationToken), cancellationToken);
    }

    internal bool ShowedPlan
    {
        get { lock (_gate) return _plans.Sent; }
    }

    /// ENQUEUE ONLY AND RETURN IMMEDIATELY REGARDLESS OF DELIVERY STATE.
    internal void Post(string eventType, JObject payload)
    {
        if (!_queue.Writer.TryWrite((eventType, payload)))
            Logger.Warn($"Dropped {eventType} event because the progress writer was closed.");
    }

    /// Completes once every event posted before this call has been sent -- not merely taken off the channel.
    public Task DeliveredAsync()
    {
        lock (_gate)
        {
            // Nothing is pending when the sender is idle and the queue is empty, or once the
            // sender has stopped, so the waiter returns at once.
            if (_stopped || !_sending && !_queue.Reader.TryPeek(out _))
                return Task.CompletedTask;

            // "Sending" counts: the item is already TAKEN, so the queue is empty while the bridge call has NOT RETURNED.
            return (_caughtUp ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
    }

    public void Accept(AgentActivity activity)
    {
        // Holding the lock across the whole switch keeps flushes, sequence numbers and posts for
        // one activity in order relative to other callers.
        lock (_gate) switch (activity)
        {
            case PhaseActivity p:
                // A phase boundary ends the text it followed, so pending text is flushed before the phase is posted.
                if (p.Phase is not (AgentRunPhase.Generating or AgentRunPhase.Settling))
                    Flush(_text);

                if (p.Phase != AgentRunPhase.Reasoning)
                    Flush(_thinking);

                Post("agent-phase", AgentProgressWire.ForPhase(p));
                break;

            case NarrationActivity n:
                Stream(_text, n.Round, n.Delta);
                break;

            case ThinkingActivity th:
                Stream(_thinking, th.Round, th.Delta);
                break;

            case ReasoningActivity r:
                // Not posted when there is nothing to report.
                if (AgentProgressWire.ForReasoning(r) is { } payload)
                    Post("agent-reasoning", payload);
                break;

            case PlanActivity pl:
                if (_plans.TryPayloadFor(pl.Plan) is { } outgoing)
                    Post("agent-plan", outgoing);
                break;

            case ContextUsageActivity u:
                Post("agent-context-usage", AgentProgressWire.ToJObject(new AgentContextUsagePayload(u.UsedTokens, u.WindowTokens, _nextSequence())));
                break;

            case ContextCompactedActivity:
                Post("agent-context-compacted", AgentProgressWire.ToJObject(new AgentContextCompactedPayload(_nextSequence())));
                break;

            case ToolCallActivity s:
                Post("agent-tool", AgentProgressWire.ForToolCall(s));
                break;

            case RunOutcomeActivity o:
                Post("agent-outcome", AgentProgressWire.ForOutcome(o.Outcome));
                break;

            default:
                // An unknown activity type throws, so a new kind must get its own case here.
                throw new ArgumentOutOfRangeException(nameof(activity), activity.GetType().Name, null);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The TURN IS OVER, so anything still held must reach the WebView now.
        lock (_gate)
        {
            // Flushing before the writer completes; after TryComplete a late Post would be dropped
            // with a warning.
            Flush(_text);
            Flush(_thinking);
        }

        _queue.Writer.TryComplete();
        // Waits for the BACKGROUND TASK to RETURN; a cancelled sender is accepted.
        try
        {
            await _sender.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// ADMITS one delta; a new round flushes whatever the lane still held for the previous one.
    void Stream(StreamLane lane, int round, string delta)
    {
        // Round is null after a flush, so the first delta of any lane always starts a new round.
        if (lane.Round != round)
        {
            Flush(lane);
            lane.Round = round;
        }

        // The redactor may hold part of a delta back; an empty result posts nothing and the held
        // tail is released on Flush.
        var admitted = lane.Redactor.FilterForUi(delta);
        if (admitted.Length > 0) PostToken(lane, round, admitted);
    }

    void Flush(StreamLane lane)
    {
        // A held fragment is posted before the lane is reset.
        if (lane.Round is { } round && lane.Redactor.TakeHeldTail() is { Length: > 0 } held)
            PostToken(lane, round, held);

        lane.Redactor.Reset();
        lane.Round = null;
    }

    void PostToken(StreamLane lane, int round, string delta)
        => Post(lane.EventType!, lane.Payload!(round, _nextSequence(), delta));

    async Task SendQueuedAsync(IWebViewBridge bridge, string? requestId, CancellationToken cancellationToken)
    {
        try
        {
            while (await _queue.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Set before the first TryRead, so a waiter that finds the queue empty still sees
                // the taken item as pending.
                lock (_gate) _sending = true;

                while (_queue.Reader.TryRead(out var next))
                    await SendOneAsync(bridge, requestId, next.Type, next.Payload).ConfigureAwait(false);

                // Waiters are released only once the queue is empty after the last send; new items
                // keep _sending true.
                ReleaseWaitersOnceCaughtUp(stopped: false);
            }
        }
        finally
        {
            // A waiter that slipped in as the writer completed is freed rather than stranded.
            ReleaseWaitersOnceCaughtUp(stopped: true);
        }
    }

    /// Sends one taken event; a text stream event first absorbs the queued deltas that directly follow it.
    async Task SendOneAsync(IWebViewBridge bridge, string? requestId, string eventType, JObject queued)
    {
        try
        {
            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = eventType,
                RequestId = requestId,
                Payload = AgentDeltaBatch.Streams(eventType)
                    ? AgentDeltaBatch.DrainBacklogInto(eventType, queued, _queue.Reader)
                    : queued,
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Failed to send queued {eventType} event: {ex.Message}");
        }
    }

    void ReleaseWaitersOnceCaughtUp(bool stopped)
    {
        TaskCompletionSource? source;
        lock (_gate)
        {
            // Once stopped stays stopped, so later DeliveredAsync calls complete at once.
            _stopped |= stopped;
            if (!_stopped && _queue.Reader.TryPeek(out _))
                return;

            _sending = false;
            source = _caughtUp;
            _caughtUp = null;
        }

        // Completed outside the lock; RunContinuationsAsynchronously also keeps waiter code off
        // the sender.
        source?.TrySetResult();
    }

    /// What a lane is (its event type and payload builder) and what it holds (the round and the redactor), in one place.
    sealed class StreamLane
    {
        internal StreamLane(string eventType, Func<int, int, string, JObject> payload)
        {
            EventType = eventType;
            Payload = payload;
        }
        internal string EventType { get; }
        internal Func<int, int, string, JObject> Payload { get; }
        internal int? Round { get; set; }
        internal CopilotUiStreamRedactor Redactor { get; } = new();
    }
}
