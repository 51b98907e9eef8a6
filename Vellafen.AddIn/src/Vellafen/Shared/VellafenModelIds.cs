namespace Vellafen.Shared;

/// <summary>
/// Translates a stable model tier (low/medium/high/max) into the real model id, for every
/// place that has to agree on what a tier means.
/// </summary>
public static class VellafenModelIds
{
    public const string Gpt6Luna    = "gpt-6-luna";         // LOW
    public const string Gpt56Terra  = "gpt-5-6-terra";      // MEDIUM
    public const string Gpt56Sol    = "gpt-5-6-sol";        // HIGH
    public const string Gpt6Sol     = "gpt-6-sol";          // MAX, GPT route
    public const string ClaudeOpus5 = "global.anthropic.claude-opus-5"; // MAX, Claude route
    public const string Gpt6Astra   = "gpt-6-astra";        // payg XHIGH, GPT route

    /// <summary>The plan rank of a tier no plan can reach.</summary>
    public const int UnreachableRank = int.MaxValue;

    /// <summary>
    /// The tiers in ladder order, each with its model id and the plan-rank floor it is
    /// reachable from, read from the registry on every call.
    /// </summary>
    public static (ModelTier Tier, string ModelId, int MinPlanRank)[] Tiers =>
        ModelRegistry.Rows.Select((row) => (row.Tier, row.ModelId, row.MinPlanRank)).ToArray();

    /// <summary>Whether the registry marks <paramref name="tier"/> as pay-as-you-go. An unknown
    /// tier has no row and is not.</summary>
    public static bool IsPayAsYouGo(ModelTier tier) => ModelRegistry.Current.Row(tier)?.IsPayAsYouGo ?? false;

    /// <summary>Every tier the registry marks pay-as-you-go, in ladder order. The billing mode
    /// is data on the registry's row rather than a property of the tier's name, so the two
    /// cannot drift apart when a tier is added.</summary>
    public static IReadOnlyList<ModelTier> PayAsYouGoTiers =>
        ModelRegistry.Rows.Where((row) => row.IsPayAsYouGo).Select((row) => row.Tier).ToArray();

    /// <summary>The registry's model ids, for a gate that has to keep offering everything the
    /// registry still knows.</summary>
    public static string[] Offered => ModelRegistry.Rows.Select((row) => row.ModelId).ToArray();

    /// <summary>The tiers the registry says are served, in ladder order.</summary>
    public static IReadOnlyList<ModelTier> ServedTiers => ModelRegistry.Current.ServedTiers;

    /// <summary>The wire/settings-file spelling for a tier ("low"/"medium"/"high"/"max").</summary>
    public static string TierToken(ModelTier tier) => tier.ToString().ToLowerInvariant();

    /// <summary>
    /// Parses a tier token, case-insensitively; returns null for anything that isn't a known tier.
    /// Callers decide whether null means "unset, fall back" or "bad value".
    /// </summary>
    public static ModelTier? ParseTier(string token)
    {
        // A null token is treated like an empty one instead of throwing.
        var trimmed = (token ?? "").Trim();
        // Enum.TryParse accepts numeric strings, which would let any number through as a tier.
        if (trimmed.Length == 0 || char.IsDigit(trimmed[0])) return null;
        // Enum.IsDefined also rejects a combined or out-of-range value that TryParse might still
        // produce.
        if (!Enum.TryParse<ModelTier>(trimmed, true, out var parsed) || !Enum.IsDefined(parsed))
            return null;
        return parsed;
    }

    /// <summary>The model id a tier resolves to.</summary>
    /// <remarks>
    /// Reads <see cref="ModelRegistry"/>'s loaded value, so a registry that has been swapped
    /// at runtime is what every caller of this method sees.
    /// </remarks>
    public static string ModelForTier(ModelTier tier) => ModelRegistry.Current.Require(tier).ModelId;

    /// <summary>The tier a model id resolves to, or null for an unrecognised id.</summary>
    public static ModelTier? TierForModel(string? modelId)
    {
        // Ids are compared ignoring case, so "GPT-6-LUNA" resolves to the same tier as
        // "gpt-6-luna".
        var trimmed = (modelId ?? "").Trim();
        if (trimmed.Length == 0) return null;
        foreach (var row in ModelRegistry.Rows)
            if (string.Equals(row.ModelId, trimmed, StringComparison.OrdinalIgnoreCase))
                return row.Tier;
        return null;
    }

    /// <summary>The minimum plan rank (<see cref="VellafenPlans"/>) a tier is reachable from,
    /// or <see cref="UnreachableRank"/> for an unknown tier.
    /// </summary>
    public static int MinPlanRankForTier(ModelTier tier)
    {
        // UnreachableRank is int.MaxValue, so no rank passes rank >= it and an unknown tier is
        // always refused.
        foreach (var row in ModelRegistry.Rows)
            if (row.Tier == tier)
                return row.MinPlanRank;
        // An unknown tier is reachable from no rank.
        return UnreachableRank;
    }

    /// <summary>True when a user at <paramref name="rank"/> may use <paramref name="tier"/>.</summary>
    public static bool IsTierAllowedForRank(ModelTier tier, int rank)
        => rank >= MinPlanRankForTier(tier);

    /// <summary>The tiers a user at <paramref name="rank"/> may use, in tier order.
    /// Driven by the registry, so the list the UI shows is the same set the gate behind
    /// <see cref="IsTierAllowedForRank"/> accepts.</summary>
    public static IReadOnlyList<ModelTier> AllowedTiersForRank(int rank)
        => ModelRegistry.Rows.Where((row) => rank >= row.MinPlanRank).Select((row) => row.Tier).ToArray();

    /// <summary>
    /// The tier a given plan defaults to, from <see cref="PlanDefaultTiers"/>. A plan with no
    /// row, or whose row names a tier it may not use or a pay-as-you-go tier, gets the highest
    /// tier its rank allows that is not pay-as-you-go.
    /// </summary>
    public static ModelTier DefaultTierForPlan(string? plan)
    {
        // Matching the normalized token against PlanDefaultTiers needs the same spelling
        // VellafenPlans.Normalize produces.
        var normalized = VellafenPlans.Normalize(plan);
        var rank = VellafenPlans.Rank(normalized);

        // Only the first row for a plan is used; a later duplicate row is never reached.
        foreach (var (row, defaultTier) in PlanDefaultTiers)
            if (row == normalized)
            {
                // A plan's starting tier must never resolve to a pay-as-you-go one, and never
                // outrank what the plan may use either.
                if (!IsTierAllowedForRank(defaultTier, rank) || IsPayAsYouGo(defaultTier))
                    return HighestTierForRank(rank);
                return defaultTier;
            }

        return HighestTierForRank(rank);
    }

    /// <summary>
    /// The highest tier a rank allows that isn't pay-as-you-go, starting from the last
    /// served tier.
    /// </summary>
    public static ModelTier HighestTierForRank(int rank)
    {
        // Starts from the last served tier, so the result never sits below it even for a rank that
        // reaches nothing; this throws on an empty served list.
        var highest = ModelRegistry.Current.ServedTiers.Last();

        // Only tiers above the starting point replace it, so enum order decides "highest", not row
        // order.
        foreach (var row in ModelRegistry.Rows)
            if (rank >= row.MinPlanRank && row.Tier > highest && !IsPayAsYouGo(row.Tier))
                highest = row.Tier;

        return highest;
    }

    /// <summary>
    /// Inherits DefaultTierForPlan's fallbacks, then throws through Require if the registry has no
    /// row for that tier.
    /// </summary>
    public static string DefaultModelForPlan(string? plan) => ModelForTier(DefaultTierForPlan(plan));

    /// <summary>
    /// Plan tokens and the tier each one starts on.
    /// </summary>
    public static readonly (string Plan, ModelTier Tier)[] PlanDefaultTiers =
    [
        ("free",         ModelTier.Low),
        ("student",      ModelTier.Medium),
        ("standard",     ModelTier.Medium),
        ("professional", ModelTier.Medium),
        ("enterprise",   ModelTier.Max),
        ("dev",          ModelTier.Max),
    ];
}

/// <summary>
/// The billing modes an LLM call can carry, and the wire token each one is written with.
/// </summary>
public static class UsageBillingModes
{
    public const string Subscription = "subscription";
    public const string PayAsYouGo   = "payg";

    /// <summary>
    /// A discard arm throws rather than defaulting, so an added mode fails at the first write
    /// instead of being billed as subscription.
    /// </summary>
    public static string Wire(BillingMode mode) => mode switch
    {
        BillingMode.Subscription => Subscription,
        BillingMode.PayAsYouGo   => PayAsYouGo,
        _ => throw new InvalidOperationException(
            $"Billing mode '{mode}' has no wire token, so a usage row would be written without one and every " +
            $"reader that excludes separately-billed spend would silently count it against the monthly " +
            $"allowance. Give each mode a token when you add it."),
    };
}

/// <summary>
/// The test for whether a stored model id names an Anthropic model, and the endpoints
/// such a model is reached through.
/// </summary>
public static class ModelVendor
{
    private const string AnthropicFamilyToken = "claude";

    public const ModelProtocol AnthropicProtocol = ModelProtocol.AnthropicMessages;

    /// <summary>The prefixes an Anthropic model id may carry, most specific first.</summary>
    public static readonly string[] AnthropicIdPrefixes =
    [
        "global.anthropic.", "us.anthropic.", "eu.anthropic.", "apac.anthropic.", "anthropic.",
    ];

    /// <summary>The endpoints an Anthropic model is reached through.</summary>
    public static readonly ModelEndpoint[] AnthropicEndpoints =
    [
        ModelEndpoint.AwsBedrock, ModelEndpoint.AnthropicDirect,
    ];

    /// <summary>
    /// Whether the id names an Anthropic model: it carries one of the
    /// <see cref="AnthropicIdPrefixes"/>, starts with the family name, or holds the family
    /// name followed by a line and a version anywhere inside it.
    /// </summary>
    public static bool NamesAnthropic(string? modelIdOrDeployment)
    {
        var id = (modelIdOrDeployment ?? "").Trim();
        if (id.Length == 0) return false;

        // Matching is case-insensitive, so "US.Anthropic.x" counts.
        foreach (var prefix in AnthropicIdPrefixes)
            if (id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;

        // A family name at the front of an id is Anthropic even when the whole id is not
        // one this build has been taught yet.
        return id.StartsWith(AnthropicFamilyToken, StringComparison.OrdinalIgnoreCase)
            || CarriesAVersionedAnthropicFamily(id);
    }

    /// <summary>
    /// Whether any occurrence of the family name in the id is followed by a line and a
    /// version, as in "claude-opus-5"; "oclaude-v5" does not qualify.
    /// </summary>
    private static bool CarriesAVersionedAnthropicFamily(string id)
    {
        // Restarts one past each hit so every occurrence is tried, not only the first.
        for (var at = id.IndexOf(AnthropicFamilyToken, StringComparison.OrdinalIgnoreCase);
             at >= 0;
             at = id.IndexOf(AnthropicFamilyToken, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            if (NamesALineAndAVersionAfter(id, at + AnthropicFamilyToken.Length))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A hyphen, a run of letters, another hyphen and a digit starting at <paramref name="at"/>:
    /// the digit is what separates a family from a model inside it.
    /// </summary>
    private static bool NamesALineAndAVersionAfter(string id, int at)
    {
        // Past the end of the id or no hyphen: the family name stands alone, as in "claude" or
        // "xclaude".
        if (at >= id.Length || id[at] != '-')
            return false;

        var lineEnd = at + 1;
        while (lineEnd < id.Length && char.IsLetter(id[lineEnd]))
            lineEnd++;

        // Needs at least one letter in the line and a character after the second hyphen;
        // "claude-opus-5" passes, "claude-5" and "claude-opus-" do not.
        return lineEnd > at + 1 && lineEnd + 1 < id.Length && id[lineEnd] == '-' && char.IsDigit(id[lineEnd + 1]);
    }
}
