using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

// The model tier a chat request asked the turn to run on, and the concrete model that tier
// resolved to. One owner for the tier <-> model mapping: the bridge reads it off the `chat`
// request to build `TurnBudget.For(tier)` (the `modelTier` field), and stamps the result with
// the resolved concrete model id (`modelId`) so marketplace skill commands bound to a fast/higher
// model can be routed back to that family without rediscovering the UI's tier.
//
// `modelTier` stays the durable tier shape while `modelId` is per-request metadata: a hub flow
// sends `modelId` on the request and the metadata stamp reads it through. When both are present
// the tier wins.
internal static class TurnModelTier
{
    internal const string PayloadKey = "modelTier";

    // The bridge stamps the resolved concrete model on the outbound response from whichever model
    // field the request carried. The hub's `start_chat` tool sends `modelId`, a requested tier
    // request sends `modelTier`, and metadata prefers `modelTier` end to end when it is set.
    internal const string ResolvedModelKey = "modelId";

    /// <summary>
    /// A missing payload, a missing field, or a token ParseTier does not recognise all count as no
    /// tier. What ParseTier returns for an unknown token is decided there.
    /// </summary>
    internal static ModelTier? From(JObject payload) =>
        VellafenModelIds.ParseTier(payload?[PayloadKey]?.ToString());

    // The Bedrock model id the request resolved to, or null when neither field is present.
    internal static string ModelIdFrom(JObject payload) =>
        From(payload) is { } tier ? VellafenModelIds.ModelForTier(tier) : payload?[ResolvedModelKey]?.ToString() is { Length: > 0 } modelId ? modelId : null;

    // The tier token for a concrete model id — the inverse of the dispatch a marketplace skill
    // applies to its bound model.
    internal static string TokenFor(string modelId) =>
        VellafenModelIds.TierToken(VellafenModelIds.TierForModel(modelId).GetValueOrDefault());
}
