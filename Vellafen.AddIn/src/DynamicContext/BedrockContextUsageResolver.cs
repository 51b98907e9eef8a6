using System;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class BedrockContextUsageResolver
{
    private const double CacheWriteCostMultiplier = 1.25;
    private const double CacheReadCostMultiplier = 0.1;

    public static int ResolveUsedTokens(ModelUsage usage)
    {
        if (usage is null) return 0;
        // A provider-reported total wins; the sum below is used only when it is zero or negative.
        if (usage.TotalTokens > 0) return usage.TotalTokens;

        var total = usage.InputTokens + usage.OutputTokens;
        // A failing cache read leaves the total unchanged instead of failing the whole count.
        try { total += usage.CachedInputTokens; } catch { }
        try { total += usage.CacheWriteTokens; } catch { }
        return total;
    }

    /// <summary>
    /// The token cost of this round for the context budget. When the cache read nothing and the previous round's input is
    /// known, the round counts only its input growth plus its reply; otherwise input and output are counted in full, cache
    /// writes and cache reads at their own cost multipliers.
    /// </summary>
    public static int ResolveBudgetTokens(
        ModelUsage usage,
        int? previousRoundInputTokens = null,
        bool cachingConfirmedDead = false)
    {
        if (usage is null) return 0;

        var inputTokens = usage.InputTokens;
        var outputTokens = usage.OutputTokens;
        var cacheReadInputTokens = ResolveCacheReadInputTokens(usage);
        var cacheWriteInputTokens = ResolveCacheWriteInputTokens(usage);

        // Example: previous input 10,000, input 10,800, output 300 gives 800 + 300 = 1,100 tokens.
        if (!cachingConfirmedDead &&
            cacheReadInputTokens == 0 &&
            previousRoundInputTokens is { } previousInputTokens &&
            previousInputTokens > 0 &&
            inputTokens > 0)
        {
            var inputReplyGrowth = Math.Max(0, inputTokens - previousInputTokens) + Math.Max(0, outputTokens);
            // Zero growth, from shrunk input and no reply, falls through to the full count below.
            if (inputReplyGrowth > 0)
                return inputReplyGrowth;
        }

        // Example: input 2,000, output 500, cache write 1,000, cache read 8,000 gives 2,000 + 500
        // + 1,250 + 800 = 4,550.
        double costWeightedTokens =
            Math.Max(0, inputTokens) +
            Math.Max(0, outputTokens) +
            Math.Max(0, cacheWriteInputTokens) * CacheWriteCostMultiplier +
            Math.Max(0, cacheReadInputTokens) * CacheReadCostMultiplier;

        if (costWeightedTokens >= 1)
            return (int)Math.Round(costWeightedTokens);

        // Reached when the weighted sum is under one token; negative totals become 0.
        return usage.TotalTokens > 0 ? usage.TotalTokens : 0;
    }

    /// <summary>
    /// Reads the cache-read count defensively; any failure counts as zero.
    /// </summary>
    private static int ResolveCacheReadInputTokens(ModelUsage usage)
    {
        try { return Math.Max(0, usage.CachedInputTokens); }
        catch { return 0; }
    }

    private static int ResolveCacheWriteInputTokens(ModelUsage usage)
    {
        try { return Math.Max(0, usage.CacheWriteTokens); }
        catch { return 0; }
    }
}
