using System.Linq;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The model a drawing turn runs on: the one the visit asked for when the plan may use its tier,
/// otherwise the plan's default.
/// </summary>
public static class DrawingModelSelector
{
    /// <summary>
    /// The requested model when it is a known one the plan's rank reaches (any known one when the
    /// plan is not known); otherwise the plan's default model.
    /// </summary>
    public static string Resolve(string? requestedModelId, string? plan = null)
    {
        var tier = VellafenModelIds.TierForModel(requestedModelId);
        if (tier is null)
            return VellafenModelIds.DefaultModelForPlan(plan);

        if (plan is null || VellafenModelIds.IsTierAllowedForRank(tier.Value, VellafenPlans.Rank(VellafenPlans.Normalize(plan))))
            return VellafenModelIds.ModelForTier(tier.Value);

        return VellafenModelIds.DefaultModelForPlan(plan);
    }

    /// <summary>
    /// The model that classifies a drawing request: the lowest served tier, which a turn on any
    /// model may use; the turn's own model when no tier is served.
    /// </summary>
    public static string ForIntentRouting(string turnModelId)
    {
        var served = VellafenModelIds.ServedTiers;
        return served.Count > 0 ? VellafenModelIds.ModelForTier(served.First()) : turnModelId;
    }
}
