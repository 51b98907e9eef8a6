using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Shared;

/// <summary>
/// The rate card: what a turn on each model id costs, in whole microdollars per million tokens
/// (per image and per call for those two axes), and the arithmetic that prices a metered spend
/// against a card.
/// </summary>
public static class QuotaBasis
{
    /// <summary>Microdollars in one dollar.</summary>
    private const decimal MicrodollarsPerDollar = 1_000_000m;

    /// <summary>
    /// The cards published by model id. A model id with no entry has no published rates: a row
    /// on it must carry a 'rates' object of its own. The built-in lineup's models are on it at one
    /// placeholder rate (a dollar per million input and output tokens): the product's prices are
    /// not in the code.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ModelRates> Card =
        new[] { "gpt-6-astra", "gpt-6-sol", "gpt-5-6-sol", "gpt-5-6-terra", "gpt-6-luna" }
            .ToDictionary(id => id, _ => FromDollars(1m, 1m, 0m, 0m, 0m, 0m, 0m), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The card of a row the customer runs on their own machine: nothing reaches a Vellafen
    /// backend, so nothing is priced.
    /// </summary>
    public static ModelRates CustomerRun { get; } = new(0L, 0L, 0L, 0L, 0L, 0L, 0L);

    /// <summary>A card from the dollars the catalog spells, rounded to whole microdollars.</summary>
    public static ModelRates FromDollars(
        decimal input, decimal output, decimal cacheRead, decimal cacheWrite, decimal cacheWrite1h,
        decimal perImage, decimal perCall) =>
        new(Micro(input), Micro(output), Micro(cacheRead), Micro(cacheWrite), Micro(cacheWrite1h),
            Micro(perImage), Micro(perCall));

    private static long Micro(decimal dollars) =>
        (long)Math.Round(dollars * MicrodollarsPerDollar, MidpointRounding.AwayFromZero);

    /// <summary>The card published for the model id, or null when none is.</summary>
    public static ModelRates? Published(string? modelId) =>
        modelId is not null && Card.TryGetValue(modelId, out var rates) ? rates : null;

    /// <summary>The card on the rate card for the model id, or null when it has none.</summary>
    public static ModelRates? OnTheCard(string? modelId) => Published(modelId);

    /// <summary>
    /// The card the model id requires. A model id with no published card is refused: a row
    /// written or served on it could not be costed.
    /// </summary>
    public static ModelRates RequiredFor(string modelId) =>
        Published(modelId) ?? throw new InvalidOperationException(
            $"'{modelId}' has no published rates on the QuotaBasis rate card, so a turn on it could not be costed.");

    /// <summary>
    /// The rates a turn on the model id is priced at: the current lineup row's own card, else the
    /// published one; no rates at all when neither is known.
    /// </summary>
    public static ModelRates RatesFor(string? modelId) =>
        ModelRegistry.Find(modelId)?.Rates ?? Published(modelId) ?? CustomerRun;

    /// <summary>What a spend costs at a card, slot for slot, in whole microdollars.</summary>
    public static long MicrodollarsFor(ModelRates rates, MeteredSpend spend)
    {
        ArgumentNullException.ThrowIfNull(rates);
        ArgumentNullException.ThrowIfNull(spend);
        decimal perMillion =
            (decimal)spend.InputTokens * rates.InputPerMillion
            + (decimal)spend.OutputTokens * rates.OutputPerMillion
            + (decimal)spend.CacheReadTokens * rates.CacheReadPerMillion
            + (decimal)spend.CacheWriteTokens * rates.CacheWritePerMillion
            + (decimal)spend.CacheWrite1hTokens * rates.CacheWrite1hPerMillion;
        decimal total = perMillion / 1_000_000m
            + (decimal)spend.Images * rates.PerImage
            + (decimal)spend.Calls * rates.PerCall;
        return (long)Math.Ceiling(total);
    }

    /// <summary>Characters per token when a count has to be estimated from text.</summary>
    private const int CharsPerToken = 4;

    /// <summary>The tokens a run of characters is estimated at, rounded up.</summary>
    public static long EstimatedTokensForChars(long chars) =>
        chars <= 0 ? 0L : (chars + CharsPerToken - 1) / CharsPerToken;
}
