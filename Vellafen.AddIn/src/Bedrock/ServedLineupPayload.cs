using System.Linq;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bedrock
{
    /// <summary>
    /// Builds the served chat lineup response off <see cref="ModelRegistry"/> — the one table
    /// the rest of the add-in answers from. Pure JSON shaping, no host dependency.
    /// </summary>
    internal static class ServedLineupPayload
    {
        internal const string Levels = "levels";
        internal const string DefaultTier = "defaultTier";
        internal const string Tier = "tier";
        internal const string MinPlanRank = "minPlanRank";

        /// <summary>
        /// Stamps <c>levels[{tier, minPlanRank}]</c> and <c>defaultTier</c> — every string projected
        /// off <see cref="ModelRegistry.Rows"/>, the same enum the turn's model string projects out
        /// of, so the row that renders default-selected and the model the default turn dispatches
        /// cannot come apart.
        /// </summary>
        internal static void Stamp(JObject payload, string plan)
        {
            // Every registry row is emitted whatever the plan, each with its own minPlanRank; the
            // plan decides only defaultTier below.
            payload[Levels] = new JArray(ModelRegistry.Rows.Select(row => new JObject
            {
                [Tier] = VellafenModelIds.TierToken(row.Tier),
                [MinPlanRank] = row.MinPlanRank,
            }));
            // Goes through the same TierToken projection as each row's tier, so defaultTier and
            // the row it names are equal strings.
            payload[DefaultTier] = VellafenModelIds.TierToken(VellafenModelIds.DefaultTierForPlan(plan));
        }
    }
}
