/*
 * Holds a plan's usage, limit, credit and capability state, read from a JSON object by FromJson or
 * built directly by the usage-limit exception for 402 and 429 replies. FromJson fills defaults as
 * it reads: a missing plan becomes "free", missing counts become 0, and credit counts are clamped
 * to zero or more. Capabilities are read only from wire keys whose value is true, and Has,
 * AgentAllowed and DrawingsAllowed all check that set.
 */
using Vellafen.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Usage
{
    public sealed class UsageLimitInfo
    {
        public const string FreePlan = "free";

        /// <summary>
        /// One shared empty set is the default, so an instance with no capabilities set answers
        /// false to every Has call.
        /// </summary>
        private static readonly IReadOnlySet<PlanCapability> NoCapabilities = new HashSet<PlanCapability>().ToReadOnlySet();

        public string Plan { get; init; } = FreePlan;

        public long Used { get; init; }

        public long? Limit { get; init; }

        public long? Remaining { get; init; }

        public bool Unlimited { get; init; }

        public bool OverLimit { get; init; }

        public long ResetAtMs { get; init; }

        public string DashboardUrl { get; init; }

        public IReadOnlySet<PlanCapability> Capabilities { get; init; } = NoCapabilities;

        public bool ZeroRetention { get; init; }

        public long CreditsPurchased { get; init; }

        public long CreditsUsed { get; init; }

        public long CreditsRemaining { get; init; }

        /// <summary>
        /// Stays false whenever FromJson finds a missing, null or negative creditsRemaining,
        /// because NonNegative turns those into 0.
        /// </summary>
        public bool HasCredits => CreditsRemaining > 0;

        public bool CreditsRequired { get; init; }

        public bool Has(PlanCapability capability)
        {
            return Capabilities.Contains(capability);
        }

        public bool AgentAllowed => Has(PlanCapability.Agent);

        public bool DrawingsAllowed => Has(PlanCapability.Drawings);

        /// <summary>
        /// Example: {"limit": null} gives Unlimited true with Limit and Remaining null, while
        /// {"unlimited": false, "limit": 50} keeps Limit at 50.
        /// </summary>
        public static UsageLimitInfo FromJson(JObject jo)
        {
            // An explicit "unlimited" flag wins; without it, a JSON null limit means unlimited,
            // while a missing limit does not.
            bool unlimited = jo["unlimited"]?.Value<bool?>() ?? (jo["limit"]?.Type == JTokenType.Null);
            return new UsageLimitInfo
            {
                Plan = jo["plan"]?.ToString() ?? FreePlan,
                Used = jo["used"]?.Value<long?>() ?? 0L,
                Limit = unlimited ? null : jo["limit"]?.Value<long?>(),
                Remaining = unlimited ? null : jo["remaining"]?.Value<long?>(),
                Unlimited = unlimited,
                OverLimit = jo["overLimit"]?.Value<bool?>() ?? false,
                ResetAtMs = jo["resetAt"]?.Value<long?>() ?? 0L,
                Capabilities = ReadCapabilities(jo),
                ZeroRetention = jo["zeroRetention"]?.Type == JTokenType.Boolean && jo["zeroRetention"].Value<bool>(),
                CreditsPurchased = NonNegative(jo, "creditsPurchased"),
                CreditsUsed = NonNegative(jo, "creditsUsed"),
                CreditsRemaining = NonNegative(jo, "creditsRemaining")
            };
        }

        /// <summary>
        /// Missing, null or negative values become 0, so -5 credits reads as 0.
        /// </summary>
        private static long NonNegative(JObject jo, string key)
        {
            long value = jo[key]?.Value<long?>() ?? 0L;
            return value > 0L ? value : 0L;
        }

        private static IReadOnlySet<PlanCapability> ReadCapabilities(JObject jo)
        {
            var held = new HashSet<PlanCapability>();
            // Only capabilities listed for the wire are read; a missing or false key leaves the
            // capability out.
            foreach (PlanCapability capability in PlanCapabilities.OnTheWire)
            {
                // A wire key that is missing or null falls back to false through the
                // null-coalescing default.
                if (jo[PlanCapabilities.WireKey(capability)]?.Value<bool?>() ?? false)
                {
                    held.Add(capability);
                }
            }
            return held.ToReadOnlySet();
        }
    }
}
