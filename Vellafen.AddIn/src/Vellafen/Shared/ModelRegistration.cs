/*
 * Holds one model's registration: its tier, identity, deployment, endpoint, plan threshold and
 * capabilities, plus optional billing, failover and per-hop effort settings. Derived members give
 * the name used to address the model, its ordered routes, and whether a given name matches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Shared;

public sealed record ModelRegistration(
    ModelTier Tier,
    string ModelId,
    string Deployment,
    ModelProtocol Protocol,
    ModelEndpoint Endpoint,
    int MinPlanRank,
    ModelCapabilities Capabilities,
    ModelRates? Rates = null,
    BillingMode Billing = BillingMode.Subscription,
    string? EndpointBaseUrl = null,
    string? EndpointSecretName = null,
    IReadOnlyList<ModelRoute>? Failover = null,
    string? InferenceProfile = null,
    IReadOnlyDictionary<ModelHop, string>? EffortByHop = null)
{
    public string? DeclaredEffortFor(ModelHop hop) =>
        EffortByHop is not null && EffortByHop.TryGetValue(hop, out var e) ? e : null;
    public bool IsPayAsYouGo => Billing == BillingMode.PayAsYouGo;
    /// <summary>
    /// Whitespace-only or null profiles fall back to Deployment.
    /// </summary>
    public string Addressed => string.IsNullOrWhiteSpace(InferenceProfile) ? Deployment : InferenceProfile!;
    public EndpointBinding Binding => new(Endpoint, EndpointBaseUrl, EndpointSecretName);
    /// <summary>
    /// Rebuilt on each access: primary deployment first, then failover routes in given order.
    /// </summary>
    public IReadOnlyList<ModelRoute> Routes =>
        [new ModelRoute(Deployment, Binding), .. (Failover ?? Array.Empty<ModelRoute>())];

    /// <summary>
    /// Case-insensitive match on ModelId or any route's deployment, failover included.
    /// </summary>
    public bool Claims(string deploymentOrId) =>
        string.Equals(ModelId, deploymentOrId, StringComparison.OrdinalIgnoreCase)
        || Routes.Any(route => string.Equals(route.Deployment, deploymentOrId, StringComparison.OrdinalIgnoreCase));
}
