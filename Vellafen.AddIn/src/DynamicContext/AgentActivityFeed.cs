using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Publishes a run's activity to a sink. It tracks open tool-call proposals so they can be
    /// withdrawn, and settled mutations so their verdicts can be amended later.
    /// </summary>
    public sealed class AgentActivityFeed
    {
        /// <summary>
        /// When null, Emit publishes nothing and tracks nothing, and DeliveredWithinAsync reports
        /// true at once.
        /// </summary>
        private readonly IAgentActivitySink _sink;
        /// <summary>
        /// Guards the two maps and the current phase; the sink is always called outside this lock.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Dictionary<string, ToolCallActivity> _proposals = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ToolCallActivity> _settledMutations = new(StringComparer.Ordinal);
        private PhaseActivity _phase;

        public AgentActivityFeed(IAgentActivitySink sink)
        {
            _sink = sink;
        }

        /// <summary>
        /// Publishes the activity to the sink.
        /// </summary>
        /// <remarks>
        /// The publish itself never throws: a sink fault is logged and ignored.
        /// </remarks>
        public void Emit(AgentActivity activity)
        {
            if (_sink == null)
                return;
            // Tracking runs before the sink call, so a proposal stays withdrawable even when its
            // publish throws.
            if (activity is ToolCallActivity tool)
                Track(tool);
            try
            {
                _sink.Accept(activity);
            }
            catch (Exception ex)
            {
                Logger.Warn(
                    $"[Agent] round {activity.Round}: the {activity.GetType().Name} sink threw, " +
                    $"ignoring: {ex.Message}");
            }
        }

        /// <summary>
        /// Waits up to <paramref name="budget"/> for the sink to drain, returning whether it
        /// did.
        /// </summary>
        public async Task<bool> DeliveredWithinAsync(TimeSpan budget, CancellationToken cancellationToken)
        {
            var delivered = _sink?.DeliveredAsync() ?? Task.CompletedTask;
            // Cancelling the token ends the delay early, so the wait returns false unless delivery
            // already finished.
            var winner = await Task.WhenAny(
                delivered,
                Task.Delay(budget, cancellationToken)).ConfigureAwait(false);
            return ReferenceEquals(winner, delivered);
        }

        /// <summary>
        /// Announces the run entered a phase. Re-entering the current phase of the same round
        /// keeps its start time; when nothing changed, nothing is emitted and false is returned.
        /// </summary>
        public bool EnterPhase(
            int round,
            AgentRunPhase phase,
            AgentPhaseReason? reason = null,
            int? attempt = null,
            TimeSpan? retryIn = null)
        {
            PhaseActivity activity;
            lock (_gate)
            {
                var now = DateTimeOffset.UtcNow;
                // Start time carries over only when both round and phase match; any change
                // restarts it at now.
                var since = _phase is { } current
                            && current.Round == round
                            && current.Phase == phase
                    ? current.Since
                    : now;
                activity = new PhaseActivity(
                    round,
                    phase,
                    since,
                    reason,
                    attempt,
                    retryIn is { } delay ? now + delay : (DateTimeOffset?)null);
                // Record equality compares every field, so a change in reason, attempt or retry
                // deadline still emits.
                if (activity == _phase)
                    return false;
                _phase = activity;
            }

            Emit(activity);
            return true;
        }

        /// <summary>
        /// Heartbeat: re-emits the current phase, if any.
        /// </summary>
        public void BeatPhase()
        {
            PhaseActivity activity;
            lock (_gate)
            {
                // Heartbeats re-send the stored record unchanged, including its original start
                // time.
                activity = _phase;
            }

            if (activity != null)
                Emit(activity);
        }

        public AgentRunPhase? CurrentPhase
        {
            get
            {
                lock (_gate)
                {
                    return _phase?.Phase;
                }
            }
        }

        /// <summary>
        /// Settles each open proposal selected by <paramref name="withdraws"/> as skipped, with
        /// the given reason.
        /// </summary>
        public void WithdrawProposals(ToolFailure reason, Func<string, bool> withdraws)
        {
            List<ToolCallActivity> withdrawn;
            lock (_gate)
            {
                // The predicate runs under the lock, so it must not call back into this feed.
                withdrawn = _proposals.Values.Where(proposal => withdraws(proposal.Call.CallId)).ToList();
                foreach (var proposal in withdrawn)
                {
                    // Removed before emitting, so a second withdraw cannot settle the same call
                    // twice.
                    _proposals.Remove(proposal.Call.CallId);
                }
            }

            foreach (var proposal in withdrawn)
            {
                var settled = proposal with
                {
                    Call = proposal.Call.SettledAs(ToolCallStage.Skipped, reason, DateTimeOffset.UtcNow),
                };

                // Emit tracks the settled record, which clears any proposal entry and may record a
                // settled mutation.
                Emit(settled);
            }
        }

        /// <summary>
        /// Re-emits each settled mutation whose call record changes once the verdicts from
        /// <paramref name="receipts"/> are applied.
        /// </summary>
        public void AmendVerdicts(IReadOnlyDictionary<string, MutationReceipt> receipts)
        {
            List<ToolCallActivity> amended;
            lock (_gate)
            {
                // Amended copies are only emitted, not stored here; storage happens when Emit
                // tracks them, so an unchanged verdict later compares equal and is skipped.
                amended = _settledMutations.Values
                    .Select(
                        settled => settled with
                                   {
                                       Call = ToolCallReceipt.WithVerdict(settled.Call, receipts),
                                   })
                    .Where(candidate => candidate != _settledMutations[candidate.Call.CallId])
                    .ToList();
            }

            foreach (var record in amended)
                Emit(record);
        }

        private void Track(ToolCallActivity tool)
        {
            lock (_gate)
            {
                // Any later stage for the same call id ends its open proposal.
                if (tool.Call.Stage == ToolCallStage.Proposed)
                    _proposals[tool.Call.CallId] = tool;
                else
                    _proposals.Remove(tool.Call.CallId);
                // Only settled calls that carry a mutation id can have their verdict amended
                // later.
                if (tool.Call is { IsSettled: true, MutationId: not null })
                {
                    _settledMutations[tool.Call.CallId] = tool;
                }
            }
        }
    }
}
