/*
 * Holds a model's prices per million tokens for input, output, cache reads and writes, plus
 * per-image and per-call charges, with an optional second rate set for long prompts; ForPrompt
 * chooses the set and EveryContextTier yields one or both.
 */
using System.Collections.Generic;

namespace Vellafen.Shared;

public sealed record LongContextRates(long ThresholdPromptTokens, ModelRates Rates);

public sealed record ModelRates(
    long InputPerMillion,
    long OutputPerMillion,
    long CacheReadPerMillion,
    long CacheWritePerMillion,
    long CacheWrite1hPerMillion,
    long PerImage,
    long PerCall,
    LongContextRates? LongContext = null)
{
    public bool WritesCostMoreForAnHour => CacheWrite1hPerMillion > CacheWritePerMillion;

    /// <summary>
    /// The threshold is exclusive: with a threshold of 200000, a 200000-token prompt keeps these
    /// base rates and only 200001 or more switches to the long-context rates.
    /// </summary>
    public ModelRates ForPrompt(long promptTokens) =>
        LongContext is { } tier && promptTokens > tier.ThresholdPromptTokens ? tier.Rates : this;

    /// <summary>
    /// Yields one item, or two when a long-context tier is set, base rates first.
    /// </summary>
    public IEnumerable<ModelRates> EveryContextTier()
    {
        yield return this;
        if (LongContext is { } tier) yield return tier.Rates;
    }
}
