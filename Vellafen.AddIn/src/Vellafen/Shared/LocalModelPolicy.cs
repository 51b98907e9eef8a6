namespace Vellafen.Shared;

/// <summary>
/// The rules a customer-local runtime row must pass before this add-in will offer it in place of the
/// hosted lineup.
/// </summary>
public static class LocalModelPolicy
{
    public const ModelEndpoint Endpoint = ModelEndpoint.CustomerLocal;
    public const ModelProtocol Protocol = ModelProtocol.OpenAiChatCompletions;

    /// <summary>
    /// Bumped in step with the server when the signed content changes.
    /// </summary>
    public const string SignatureVersion = "vellafen-local-row-v1";

    /// <summary>
    /// The longest base URL a local row may carry.
    /// </summary>
    public const int MaxBaseUrlChars = 200;

    /// <summary>
    /// The cap the chat-completions wire applies to a tools array.
    /// </summary>
    public const int MaxTools = 128;

    /// <summary>
    /// How long a grant lasts.
    /// </summary>
    public static readonly TimeSpan GrantLifetime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// True only for an origin on the machine running this add-in: a loopback host on an http or https
    /// scheme, with no query, fragment or embedded credentials.
    /// </summary>
    public static bool BindsToThisMachine(string? baseUrl)
    {
        // The length check runs before parsing, so overlong input is refused without building a
        // Uri.
        if (string.IsNullOrWhiteSpace(baseUrl) || baseUrl.Length > MaxBaseUrlChars)
        {
            return false;
        }

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        // IsLoopback covers localhost and loopback IP addresses; any query, fragment or user info
        // refuses the address.
        return uri.IsLoopback && uri.Query.Length == 0 && uri.Fragment.Length == 0 && uri.UserInfo.Length == 0;
    }

    /// <summary>
    /// Why an address fails <see cref="BindsToThisMachine"/>.
    /// </summary>
    public static string WhyNotBound(string baseUrl)
        => $"'{baseUrl}' is not an address on the machine running the add-in. A local model is reached by the " +
           $"add-in and never by this platform's backend, so its address is a loopback {Uri.UriSchemeHttp} or {Uri.UriSchemeHttps} URL of at most {MaxBaseUrlChars} characters carrying no query, fragment or " +
           "embedded credentials. An address off this machine would be a third-party endpoint issued without a credential and metered on the customer's word.";

    /// <summary>
    /// The modes a plan reaches.
    /// </summary>
    public static IReadOnlyList<string> ModesFor(string plan)
        => [.. VellafenModes.All.Where(mode => ModeEntitlements.AllowsPlan(mode, plan))];

    /// <summary>
    /// Which gated tools a plan reaches. Ungated tools are deliberately absent: they are honoured
    /// because nothing is required.
    /// </summary>
    public static IReadOnlyList<PlanCapability> ToolCapabilitiesFor(string plan)
        => [..ToolEntitlements.GatedTools
            .Select(ToolEntitlements.RequiredFor)
            .Where(capability => capability is not null && PlanCapabilities.Has(plan, capability.Value))
            .Select(capability => capability!.Value)
            .Distinct()
            .OrderBy(capability => capability)];

    /// <summary>
    /// The capabilities a local row declares.
    /// </summary>
    public static readonly ModelCapabilities Capabilities = new(
        ContextWindowTokens: 200_000,
        MaxOutputTokens: 32_000,
        Reasoning: ReasoningControl.OpenAiEffort,
        EffortFloor: "off",
        EffortCeiling: "high",
        Caching: CachingControl.ImplicitPrefix,
        Documents: DocumentSupport.TextExtraction,
        Images: false,
        ParallelToolCalls: true,
        false,
        false,
        true,
        MaxTools,
        false,
        false,
        20,
        false,
        false,
        null);
}
