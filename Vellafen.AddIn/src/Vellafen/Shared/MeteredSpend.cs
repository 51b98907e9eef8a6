namespace Vellafen.Shared;

/// <summary>
/// What one metered call spent, slot for slot with <see cref="ModelRates"/>: the five token counts,
/// the images and the calls.
/// </summary>
public sealed record MeteredSpend(
    long InputTokens,
    long OutputTokens,
    long CacheReadTokens,
    long CacheWriteTokens,
    long CacheWrite1hTokens,
    long Images,
    long Calls)
{
    public static MeteredSpend None { get; } = new(0L, 0L, 0L, 0L, 0L, 0L, 0L);

    /// <summary>Token spend only: no one-hour cache writes, images or calls.</summary>
    public static MeteredSpend Tokens(long input, long output, long cacheRead, long cacheWrite) =>
        new(input, output, cacheRead, cacheWrite, 0L, 0L, 0L);
}
