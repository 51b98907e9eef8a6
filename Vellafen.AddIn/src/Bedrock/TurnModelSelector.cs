using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock
{
    /// <summary>
    /// The signed-in session's lineup truth — the level the sign-in resolved through the one
    /// lineup decoder, stored and cleared with the transcript it claims.
    /// </summary>
    /// <param name="TierToken">The resolved level token; null before any resolution or after a clear.</param>
    /// <param name="Plan">The resolved plan; null likewise.</param>
    public sealed record SessionModelLevel(string TierToken, string Plan)
    {
        /// <summary>The value of a freshly constructed client and of a session with no resolution.</summary>
        public static readonly SessionModelLevel Unknown = new SessionModelLevel(null, null);
    }

    /// <summary>
    /// Resolves what a turn dispatches, in one precedence order:
    /// <list type="number">
    /// <item>an explicit model the caller already picked — the chat footer or the agent tool;</item>
    /// <item>the session's level token, when it parses, is allowed for the session plan's rank
    ///   and is not a pay-as-you-go level;</item>
    /// <item>the default model of the session's plan, when a plan is known;</item>
    /// <item>the catalog default — only when the session carried no usable level <em>and</em> no plan.</item>
    /// </list>
    /// </summary>
    public static class TurnModelSelector
    {
        /// <summary>
        /// <paramref name="explicitPick"/> wins when non-blank. Otherwise the turn follows the
        /// signed-in transcript's own level — read before the call, never from the request's
        /// relayed footer token, so a manipulated footer cannot lower the model.
        /// </summary>
        /// <param name="explicitPick">The model a caller picked, or null to follow the lineup.</param>
        /// <param name="session">The level the signed-in transcript carries.</param>
        public static string Resolve(string explicitPick, SessionModelLevel session)
        {
            // The pick is trimmed, not validated. A whitespace-only pick counts as no pick and
            // falls through.
            if (!string.IsNullOrWhiteSpace(explicitPick))
            {
                return explicitPick.Trim();
            }

            // A null session reads as Unknown, so it skips the level and plan steps and ends at
            // the catalog default.
            var level = session ?? SessionModelLevel.Unknown;
            // All three must hold. A level above the plan's rank, or a pay-as-you-go level, does
            // not fail the turn; it falls through to the plan default.
            if (VellafenModelIds.ParseTier(level.TierToken) is { } tier
                && VellafenModelIds.IsTierAllowedForRank(tier, VellafenPlans.Rank(level.Plan))
                && !VellafenModelIds.IsPayAsYouGo(tier))
            {
                return VellafenModelIds.ModelForTier(tier);
            }

            // A known plan with no usable level gets its own default, never the catalog default.
            if (!string.IsNullOrWhiteSpace(level.Plan))
            {
                return VellafenModelIds.DefaultModelForPlan(level.Plan);
            }

            // Reached only with no explicit pick, no usable level and a blank plan.
            return ModelCatalog.DefaultModelId;
        }
    }
}
