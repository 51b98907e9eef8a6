using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// Per-model context limits and catalog lookups over the shared model registry.
/// </summary>
public static class ModelCatalog
{
    /// <summary>0.28 * usable per-model context, capped at 300k input tokens.</summary>
    public const int IntraTurnCompactionCapTokens = 300_000;

    /// <summary>0.30 * usable per-model context, capped at 350k input tokens.</summary>
    public const int CrossTurnCompactionCapTokens = 350_000;

    /// <summary>
    /// 16,000 tokens of the window kept back for the system prompt.
    /// </summary>
    public const int SystemPromptReserveTokens = 16_000;

    public const int CompactionOverheadTokens = 48_000;

    /// <summary>1,024-token automatic top-level prefix-caching minimum from Bedrock's cache docs.</summary>
    public const int AutomaticPrefixCacheMinimumTokens = 1_024;

    /// <summary>The default model: the low tier's.</summary>
    public static string DefaultModelId => VellafenModelIds.ModelForTier(ModelTier.Low);

    /// <summary>The medium tier's model, used for request_read.</summary>
    public static string RequestReadModelId => VellafenModelIds.ModelForTier(ModelTier.Medium);

    /// <summary>One row per registered model: every consumer reads these.</summary>
    public static IReadOnlyList<ModelRegistration> Models => ModelRegistry.Rows;

    public static ModelRegistration? FindById(string? id) => ModelRegistry.Find(id);

    public static ModelRegistration GetDefault() => ModelRegistry.For(ModelTier.Low);

    /// <summary>
    /// Whether the request carrying this model's continuation may hold unsigned reasoning:
    /// only a registered model whose protocol tolerates it.
    /// </summary>
    public static bool ToleratesUnsignedReasoning(string? modelId)
    {
        var registration = FindById(modelId);
        // An unregistered id is never tolerated; registered models tolerate it unless they use the
        // Anthropic Messages protocol, whose thinking blocks replay only signed.
        return registration is not null && registration.Protocol != ModelProtocol.AnthropicMessages;
    }

    /// <summary>
    /// The owner's plan token to its best agent model id, used to pick the model
    /// when the owner has not chosen one explicitly; null for anything the
    /// server does not know, which then falls through to the catalog default.
    /// </summary>
    public static string? BestAgentModelForPlan(string? plan)
    {
        if (string.IsNullOrWhiteSpace(plan))
        {
            return null;
        }

        // Plan tokens match case- and whitespace-insensitively, e.g. " Pro " becomes "pro".
        var normalized = plan.Trim().ToLowerInvariant();
        if (!VellafenPlans.All.Contains(normalized))
        {
            return null;
        }

        return VellafenModelIds.DefaultModelForPlan(normalized);
    }

    public static ModelTier TierFor(string? modelId) =>
        FindById(modelId)?.Tier ?? VellafenModelIds.TierForModel(modelId).GetValueOrDefault();

    public static string TierTokenFor(string? modelId) => VellafenModelIds.TierToken(TierFor(modelId));

    /// <summary>
    /// The model a user turn runs on: the owner's own id when they named one, the plan's best model otherwise.
    /// </summary>
    public static string? ResolveAgentRunModel(string? userPickedModelId, string? plan) =>
        !string.IsNullOrWhiteSpace(userPickedModelId)
            ? userPickedModelId.Trim()
            : BestAgentModelForPlan(plan);

    /// <summary>
    /// Intra-turn and cross-turn compaction caps, as 0.28 and 0.30 of the model's usable
    /// context after the compaction overhead (<see cref="CompactionOverheadTokens"/> by default),
    /// each clamped into [5k..300k] and [8k..350k].
    /// </summary>
    public static (int IntraTurn, int CrossTurn) GetCompactionBudgets(
        string? modelId,
        int? compactionOverheadTokens = null)
    {
        const int IntraTurnFloorTokens = 5_000;
        const int CrossTurnFloorTokens = 8_000;

        const double IntraTurnFraction = 0.28;
        const double CrossTurnFraction = 0.30;

        var overhead = compactionOverheadTokens ?? CompactionOverheadTokens;
        var usable = FindById(modelId)?.Capabilities.UsableContextTokens ?? 0;

        // Unknown models have usable context 0, so they land here with fixed caps of 22k and 36k.
        if (usable <= overhead)
        {
            return (22_000, 36_000);
        }

        // Example: 1,000,000 usable less 48,000 overhead is 952,000; 0.28 gives 266,560 intra and
        // 0.30 gives 285,600 cross, both within caps.
        var budgetContext = usable - overhead;
        var intra = Math.Clamp(
            (int)(budgetContext * IntraTurnFraction),
            IntraTurnFloorTokens,
            IntraTurnCompactionCapTokens);
        var cross = Math.Clamp(
            (int)(budgetContext * CrossTurnFraction),
            CrossTurnFloorTokens,
            CrossTurnCompactionCapTokens);

        return (intra, cross);
    }

    /// <summary>
    /// The biggest prompt this model takes at all: the window less the fixed
    /// output reserve, and no more than the long-context threshold when the
    /// rate card publishes one. Null for a model without a known window or
    /// threshold.
    /// </summary>
    public static long? PromptCeilingFor(string? modelId)
    {
        var window = FindById(modelId)?.Capabilities;
        long? fromWindow = window is null
            ? null
            : window.UsableContextTokens - window.MaxOutputTokens;
        var cliff = QuotaBasis.Published(modelId)?.LongContext?.ThresholdPromptTokens;

        // When both limits exist the smaller wins; otherwise whichever is known, or null.
        return fromWindow is { } f && cliff is { } c ? Math.Min(f, c) : fromWindow ?? cliff;
    }

    /// <summary>Every catalog model follows the same <c>/converse</c>-and-stream path.</summary>
    public static bool ModelSupportsStreaming(string? modelId) =>
        !string.IsNullOrWhiteSpace(modelId);

    /// <summary>Whether this model caches its own prompt prefix.</summary>
    public static bool ModelSupportsPromptCaching(string? modelId) =>
        FindById(modelId)?.Capabilities.CachesPrompts ?? false;

    /// <summary>Whether this family writes its own prefix cache point.</summary>
    public static bool ModelMarksItsOwnCacheBoundary(string? modelId) =>
        FindById(modelId)?.Capabilities.MarksItsOwnCacheBoundary ?? true;

    /// <summary>Which catalog models cache an hour rather than the default five minutes.</summary>
    public static bool ModelSupportsExtendedCacheTtl(string? modelId) =>
        FindById(modelId)?.Capabilities.CachesForAnHour ?? false;

    /// <summary>The id a turn will run on: the one the user picked, or the catalog default when they picked none.</summary>
    public static string ResolveOrDefault(string? modelId) =>
        string.IsNullOrWhiteSpace(modelId) ? DefaultModelId : modelId.Trim();

    /// <summary>
    /// Prompt window for the id the turn will run on, so an unrecognised id
    /// still gets a working ceiling rather than the library default.
    /// </summary>
    public static int UsableContextTokensFor(string? modelId) =>
        FindById(ResolveOrDefault(modelId))?.Capabilities.UsableContextTokens ?? 1_000_000;

    /// <summary>Whether the model behind this id reads images.</summary>
    public static bool ReadsImages(string? modelId) =>
        FindById(ResolveOrDefault(modelId))?.Capabilities.Images ?? true;

    /// <summary>Whether the model behind this id reads a PDF document natively.</summary>
    public static bool ReadsPdfDocuments(string? modelId) =>
        FindById(ResolveOrDefault(modelId))?.Capabilities.ReadsDocumentsNatively ?? false;

    public static ModelCapabilities? CapabilitiesOf(string? modelId) => FindById(modelId)?.Capabilities;

    public static int ImagesPerRequestFor(string? modelId) =>
        CapabilitiesOf(modelId)?.ImagesPerRequest ?? 20;

    public static bool DefersColdTools(string? modelId) =>
        CapabilitiesOf(modelId)?.DefersColdTools ?? false;

    /// <summary>Whether the catalog model speaks an OpenAI wire (chat/completions or Responses).</summary>
    public static bool IsOpenAiModel(string? modelId) =>
        FindById(modelId)?.Protocol is ModelProtocol.OpenAiChatCompletions or ModelProtocol.OpenAiResponses;

    /// <summary>Whether the model takes the typed effort/summary fields.</summary>
    public static bool TakesReasoningParameters(string? modelId) =>
        CapabilitiesOf(modelId)?.TakesReasoningParameters ?? false;
}
