/*
 * Models one usage-read outcome as exactly two cases, since the private constructor admits only
 * the nested Answered and Failed records.
 */
namespace Vellafen.AddIn.Core.Usage
{
    public abstract record UsageReadAttempt
    {
        private UsageReadAttempt()
        {
        }

        public sealed record Answered(UsageLimitInfo Account) : UsageReadAttempt;

        public sealed record Failed(string Why, bool Transient, TimeSpan? RetryAfter = null) : UsageReadAttempt;
    }
}
