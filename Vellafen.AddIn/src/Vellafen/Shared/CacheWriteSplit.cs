namespace Vellafen.Shared;

/// <summary>Cache-write tokens, broken down by how long the provider would
/// keep them.</summary>
/// <remarks>
/// Exactly two tiers. A provider reporting one combined write total is read as
/// all 5-minute, which is what it bills.
/// </remarks>
public readonly record struct CacheWriteSplit(int Tokens5m, int Tokens1h)
{
    /// <summary>
    /// Of(null) returns this value.
    /// </summary>
    public static readonly CacheWriteSplit None = new(0, 0);

    public int Total => Tokens5m + Tokens1h;

    /// <summary>Everything written is presumed short-lived until a provider
    /// reports otherwise: the 5-minute tier is the default.</summary>
    public static CacheWriteSplit Ephemeral(int tokens) => new(NonNegative(tokens), 0);

    /// <summary>From a provider's two figures, split only where it actually did:
    /// a reported total with no long-lived component is read as all 5-minute,
    /// which is what it bills.</summary>
    /// <remarks>
    /// The 1-hour figure is clamped to the total first, so a total that came
    /// out SMALLER than the parts reported is never surfaced as a negative
    /// 5-minute remainder.
    /// </remarks>
    public static CacheWriteSplit Of(int reportedTotal, int reportedLongLived)
    {
        var total = NonNegative(reportedTotal);
        var longLived = NonNegative(reportedLongLived);
        // The figures are clamped to zero first. Of(100, 30) gives (70, 30), and Of(100, 150)
        // gives (0, 100), never a negative 5-minute share.
        if (longLived > total)
        {
            longLived = total;
        }
        return new CacheWriteSplit(total - longLived, longLived);
    }

    /// <summary>
    /// Usage that is already split is taken tier by tier with no cross-check, so Total is simply
    /// their sum.
    /// </summary>
    public static CacheWriteSplit Of(ModelUsage? usage) => usage is null
        ? None
        : new CacheWriteSplit(NonNegative(usage.CacheWrite5mTokens), NonNegative(usage.CacheWrite1hTokens));

    // Negative input (a provider that under-reported into the negative) reads
    // as "wrote nothing" rather than carrying a negative share.
    private static int NonNegative(int tokens) => tokens <= 0 ? 0 : tokens;
}
