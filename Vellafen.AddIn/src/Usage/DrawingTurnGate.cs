using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Usage
{
    /// <summary>
    /// Decides whether a drawings turn may run at all. Pure decision logic, no I/O — the
    /// caller composes it with the notices so it stays a few lines.
    /// </summary>
    public static class DrawingTurnGate
    {
        /// <summary>
        /// Why a drawings turn must be refused before it runs, or <see cref="DrawingTurnRefusal.None"/>
        /// when it may run. An exhausted allowance wins over a missing entitlement, because that is
        /// the message that tells the user what to do about it.
        /// </summary>
        public static DrawingTurnRefusal RefusalFor(UsageLimitInfo info)
        {
            // Checked before the limit and entitlement tests, so a null info always yields
            // AccountUnconfirmed.
            if (info == null)
            {
                // No usage information at all — signed out or not yet signed in. Refusing
                // routes that session away from drawings and says why, instead of running a
                // build the user has not been permitted to make.
                return DrawingTurnRefusal.AccountUnconfirmed;
            }

            // Over-limit is checked before entitlement, so an exhausted allowance is reported even
            // when the plan also lacks drawings.
            if (info.OverLimit)
            {
                return DrawingTurnRefusal.OverLimit;
            }

            if (!info.Has(PlanCapability.Drawings))
            {
                return DrawingTurnRefusal.NotEntitled;
            }

            return DrawingTurnRefusal.None;
        }

        /// <summary>
        /// Refuses a turn that must not run: says why through the matching delegate and reports
        /// <c>true</c>. A return of <c>false</c> means the caller may start its build.
        ///
        /// All three are callbacks rather than direct calls into SolidWorks so this class stays
        /// testable.
        /// </summary>
        public static async Task<bool> RefuseAsync(
            UsageLimitInfo info,
            Func<Task> sayOverLimit,
            Func<Task> sayNotEntitled,
            Func<Task> sayUnconfirmed)
        {
            // Exactly one delegate runs per refusal; None and any other value start no message and
            // return false.
            switch (RefusalFor(info))
            {
                case DrawingTurnRefusal.OverLimit:
                    await sayOverLimit().ConfigureAwait(false);
                    return true;
                case DrawingTurnRefusal.NotEntitled:
                    await sayNotEntitled().ConfigureAwait(false);
                    return true;
                case DrawingTurnRefusal.AccountUnconfirmed:
                    await sayUnconfirmed().ConfigureAwait(false);
                    return true;
                default:
                    return false;
            }
        }
    }
}
