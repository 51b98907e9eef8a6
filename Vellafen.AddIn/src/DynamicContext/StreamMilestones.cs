using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Per-step stream milestones, logged on dispose: where the wait was spent.
    /// 
    /// accepted = <see cref="Accept"/> was called.
    /// reasoningStart = first reasoning delta with text.
    /// firstVisible = first reasoning text OR visible output.
    /// firstToolCall = first tool call started.
    /// 
    /// reasoningParts and titledParts count the distinct (index, part) slots
    /// that carried reasoning text and a title respectively.
    /// </summary>
    internal sealed class StreamMilestones : IDisposable
    {
        /// <summary>
        /// Milestones are milliseconds from construction, so -1 cannot be a reached time.
        /// </summary>
        private const long NotReached = -1;

        private readonly int _step;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private long _acceptedMs = NotReached;
        private long _reasoningStartMs = NotReached;
        private long _firstVisibleMs = NotReached;
        private long _firstToolCallMs = NotReached;
        /// <summary>
        /// A slot counts once however many deltas it gets.
        /// </summary>
        private readonly HashSet<(int Index, int Part)> _reasoningParts = new();
        private readonly HashSet<(int Index, int Part)> _titledParts = new();

        internal StreamMilestones(int step)
        {
            _step = step;
        }

        /// <summary>
        /// Read atomically because Mark may write the field from another thread.
        /// </summary>
        internal bool WasAccepted => Interlocked.Read(ref _acceptedMs) != NotReached;

        internal void Accept() => Mark(ref _acceptedMs);

        internal void Reasoned(ModelReasoningDelta delta)
        {
            if (delta.Title is { Length: > 0 })
            {
                _titledParts.Add((delta.Index, delta.Part));
            }

            // A delta with only a title still counts a titled slot but marks no milestone.
            if (delta.Text.Length == 0)
            {
                return;
            }

            _reasoningParts.Add((delta.Index, delta.Part));
            Mark(ref _reasoningStartMs);
            Mark(ref _firstVisibleMs);
        }

        internal void Visible() => Mark(ref _firstVisibleMs);

        internal void ToolCallStarted() => Mark(ref _firstToolCallMs);

        /// <summary>
        /// Only the first call per milestone writes; later calls find a value other than NotReached
        /// and leave it.
        /// </summary>
        private void Mark(ref long milestone) =>
            Interlocked.CompareExchange(ref milestone, _clock.ElapsedMilliseconds, NotReached);

        /// <summary>
        /// Every reading is taken when the step's stream is disposed, so unreached milestones show
        /// as "-".
        /// </summary>
        public void Dispose()
        {
            Logger.Info(
                $"[Agent] step {_step} stream acceptedMs={Shown(_acceptedMs)} " +
                $"reasoningStartMs={Shown(_reasoningStartMs)} firstVisibleMs={Shown(_firstVisibleMs)} " +
                $"firstToolCallMs={Shown(_firstToolCallMs)} reasoningParts={_reasoningParts.Count} " +
                $"titledParts={_titledParts.Count} totalMs={_clock.ElapsedMilliseconds}");
        }

        private static string Shown(long milestone) =>
            milestone == NotReached ? "-" : milestone.ToString(CultureInfo.InvariantCulture);
    }
}
