using System;
using System.Threading;

namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// Records that Vellafen's own command dispatch is in flight, so a mutating host command
    /// that follows a routed command can be classified as agent move rather than user input.
    /// Reads and confirm-preview commands never bracket this.
    /// </summary>
    public static class AgentMutationStamp
    {
        /// <summary>How long after a routed command a following host mutation is still treated as agent-caused.</summary>
        public static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Number of dispatches in flight. Begin and End must be paired, and the decrement stops at
        /// zero so an extra End cannot make the count negative.
        /// </summary>
        static int _activeDispatches;
        /// <summary>
        /// Zero means no dispatch has ended yet; the getter below maps it to null, since a real
        /// UtcNow tick count is never zero.
        /// </summary>
        static long _lastDispatchEndedUtcTicks;

        public static void BeginDispatch() => Interlocked.Increment(ref _activeDispatches);

        public static void EndDispatch()
        {
            // The end time is stamped before the decrement, so a reader never sees the count at
            // zero without a fresh end time to measure the settle window from.
            Interlocked.Exchange(ref _lastDispatchEndedUtcTicks, DateTime.UtcNow.Ticks);
            while (true)
            {
                var current = Volatile.Read(ref _activeDispatches);
                // An unmatched End leaves the count at zero rather than taking it below zero.
                if (current <= 0)
                    break;
                // A compare-and-swap loop rather than Interlocked.Decrement, so the zero floor
                // holds against concurrent Ends.
                if (Interlocked.CompareExchange(ref _activeDispatches, current - 1, current) == current)
                    break;
            }
        }

        /// <summary>True while Vellafen's own SldWorks.Execute dispatch is in flight.</summary>
        public static bool InDispatch => Volatile.Read(ref _activeDispatches) > 0;

        /// <summary>UTC instant when the most recent Vellafen dispatch finished, if any.</summary>
        public static DateTime? LastDispatchEndedUtc
        {
            get
            {
                // Interlocked.Read keeps a 64-bit read whole even on a 32-bit process.
                var ticks = Interlocked.Read(ref _lastDispatchEndedUtcTicks);
                return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        /// <summary>
        /// True when a host command that just changed <c>isDirty</c> looks agent-caused: a
        /// dispatch is in flight or settled within <see cref="SettleWindow"/>.
        /// </summary>
        public static bool IsLikelyAgentMutation => IsLikelyAgentMutationAt(DateTime.UtcNow);

        internal static bool IsLikelyAgentMutationAt(DateTime utcNow)
        {
            if (InDispatch)
                return true;
            var last = LastDispatchEndedUtc;
            // The window includes its edge: a mutation at exactly 2 seconds after the end still
            // counts, and one at 2.001 seconds does not.
            return last is { } ended && utcNow - ended <= SettleWindow;
        }

        /// <summary>Active dispatch count for diagnostics and tests.</summary>
        internal static int ActiveDispatchCount => Volatile.Read(ref _activeDispatches);

        internal static void ResetForTests()
        {
            // Both fields are reset so one test's dispatches cannot make the next test see a
            // mutation as agent-caused.
            Interlocked.Exchange(ref _activeDispatches, 0);
            Interlocked.Exchange(ref _lastDispatchEndedUtcTicks, 0L);
        }
    }
}
