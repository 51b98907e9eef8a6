using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Vellafen.Shared;

/// <summary>
/// One model service a lineup declares: the model and deployment it runs on,
/// the endpoint it is reached through, and the rates it is billed at.
/// </summary>
public sealed record ServiceRegistration(
    ModelService Service,
    string ModelId,
    string Deployment,
    ModelProtocol Protocol,
    ModelEndpoint Endpoint,
    ModelRates Rates,
    string EndpointBaseUrl = null,
    string EndpointSecretName = null,
    ServiceLatency Latency = null,
    string Effort = null)
{
    /// <summary>
    /// A fresh binding is built on each read from the three endpoint fields, so it always reflects
    /// the current record values.
    /// </summary>
    public EndpointBinding Binding =>
        new(Endpoint, EndpointBaseUrl, EndpointSecretName);

    /// <summary>
    /// The single rate this service is measured against, in the axis the cost bound
    /// caps. Per million tokens for everything except image generation. For the
    /// authoring lanes and web search this is the cheaper of input and output.
    /// </summary>
    public long BilledRate => Service switch
    {
        ModelService.ConceptImage => Rates.PerImage,
        ModelService.Embedding => Rates.InputPerMillion,
        ModelService.ConceptAuthoring or ModelService.ConceptAuthoringFailover or ModelService.WebSearch
            => System.Math.Min(Rates.InputPerMillion, Rates.OutputPerMillion),

        _ => throw new ArgumentOutOfRangeException(nameof(Service), Service,
            "This service names no axis it is billed on, so a row serving it could be " +
            "published with a rate card that prices nothing it does. Name the axis when " +
            "you add the service.")
    };

    /// Which unit the number above is per, for a sentence that surfaces it.
    public string BilledAxis => Service switch
    {
        ModelService.ConceptImage => "perImage",
        ModelService.Embedding => "input",
        ModelService.ConceptAuthoring or ModelService.ConceptAuthoringFailover or ModelService.WebSearch
            => "input and output",

        _ => throw new ArgumentOutOfRangeException(nameof(Service), Service, "This service names no axis.")
    };
}


/// <summary>
/// The model services the add-in knows, and the wire name each travels under.
/// </summary>
public static class ModelServices
{
    /// The services in declaration order.
    public static readonly IReadOnlyList<ModelService> All = Enum.GetValues<ModelService>();

    /// The two concept-authoring routes, primary first.
    public static readonly IReadOnlyList<ModelService> ConceptAuthoringRoutes =
        [ModelService.ConceptAuthoring, ModelService.ConceptAuthoringFailover];

    /// The wire name a row travels under.
    public static string Token(ModelService service) => service switch
    {
        ModelService.ConceptImage => "conceptImage",
        ModelService.Embedding => "embedding",
        ModelService.ConceptAuthoring => "conceptAuthoring",
        ModelService.ConceptAuthoringFailover => "conceptAuthoringFailover",
        ModelService.WebSearch => "webSearch",

        _ => throw new ArgumentOutOfRangeException(nameof(service), service,
            "This service has no wire token, so a lineup carrying it could not be " +
            "published or read back.")
    };

    /// <summary>
    /// The service a wire name names, or <see cref="LineupRefused"/> naming the ones that do.
    /// </summary>
    public static ModelService Parse(string token)
    {
        // A null token is treated as empty and surrounding whitespace is dropped, so " webSearch "
        // parses; an empty token matches nothing and is refused.
        string text = (token ?? "").Trim();
        // Walking All through Token means any service added without a token throws
        // ArgumentOutOfRangeException here instead of LineupRefused.
        foreach (ModelService service in All)
        {
            // Matching ignores case, so "ConceptImage" and "conceptimage" both parse to
            // ConceptImage, but Token always writes the lower-camel form back.
            if (string.Equals(Token(service), text, StringComparison.OrdinalIgnoreCase))
                return service;
        }
        // The message quotes the token as given, before trimming, and lists every wire name so the
        // author can pick the right one.
        throw new LineupRefused(
            $"'{token}' is not a service this lineup can declare. The services are " +
            $"[{string.Join(", ", All.Select(Token))}].");
    }

    /// Whether a service's answer is a token stream a reader is waiting on: true for
    /// the concept-authoring routes.
    public static bool StreamsText(ModelService service)
        => ConceptAuthoringRoutes.Contains(service);
}

/// <summary>
/// The bar a model has to clear to run the agent at all.
/// </summary>
public static class AgenticFloor
{
    /// The window the compaction budgets and the cached tool definitions are sized for.
    public const int ContextWindowTokens = 200_000;

    /// One token out - a tool-call response, which is all an authoring turn ever asks for.
    public const int OutputTokens = 1;

    /// One tool offered, since a model that cannot be offered anything cannot call a tool.
    public const int Tools = 1;

    /// <summary>
    /// Why a model on these capabilities cannot run the agent at all, or
    /// <c>null</c> when it can. Every reason names the property that failed,
    /// because the deployment author reading it needs the fix, not the rule.
    /// </summary>
    public static string FirstUnmetBy(ModelCapabilities capabilities)
    {
        // A null capabilities record yields a reason rather than an exception, so callers can
        // treat every refusal the same way.
        if (capabilities == null) return "no capabilities at all";

        // Requirements is lazy, so returning on the first unmet entry means later checks are never
        // evaluated; only one reason ever reaches the author.
        foreach ((bool met, string missing) in Requirements(capabilities))
        {
            // The returned text is the sentence the deployment author reads, so each reason must
            // stand on its own.
            if (!met) return missing;
        }
        return null;
    }

    // Ordered, because the first failure is the one named.
    private static IEnumerable<(bool met, string missing)> Requirements(
        ModelCapabilities capabilities)
    {
        // The order below is the order of precedence: a model that cannot call tools is reported
        // for that even if its context or caching also fall short.
        yield return (capabilities.CallsTools,
            $"it declares tool capacity {capabilities.MaxTools}, so no level bound to it " +
            "could call a tool");
        yield return (capabilities.ParallelToolCalls,
            "it cannot call tools in parallel, and every mode issues probe batches in one round");
        // This compares the usable tokens, not the model's window, so a 1,000,000-token model
        // deployed to admit 128,000 fails here and the message blames the deployment.
        yield return (capabilities.UsableContextTokens >= ContextWindowTokens,
            $"{UsableContext(capabilities)}, under the {ContextWindowTokens:N0} the compaction " +
            "budgets and the cached tool block are sized for");
        // With OutputTokens at 1, this fails only when the declared output window is zero or
        // negative.
        yield return (capabilities.MaxOutputTokens >= OutputTokens,
            $"its output window is {capabilities.MaxOutputTokens:N0} tokens, so a turn on it " +
            "could emit nothing");
        yield return (capabilities.Caching != CachingControl.None,
            "it declares no prompt caching, and the cached prefix is most of what a turn costs");
        yield return (capabilities.Reasoning != ReasoningControl.None,
            "it declares no reasoning control, so effort could neither be raised for a " +
            "mutation nor capped for cost");
    }

    // Two ways a ceiling falls short, and the sentence names which: the deployment
    // admits less than the model's window, or the window itself is too small.
    private static string UsableContext(ModelCapabilities capabilities) =>
        capabilities.UsableContextTokens < capabilities.ContextWindowTokens
            ? $"its deployment admits {capabilities.UsableContextTokens:N0} tokens in one request"
            : $"its context window is {capabilities.ContextWindowTokens:N0} tokens";
}
