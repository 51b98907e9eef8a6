namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// The severity vocabulary a shop-fit <c>issues[].severity</c> token and the
/// <c>warning_by_severity.*</c> counter keys are spelled from. One place, so
/// the contract's schema, the dispatcher's counter keys, and the aggregate
/// response's own severity tallies cannot drift apart one at a time.
/// </summary>
public static class ShopFitSeverities
{
    /// <summary>
    /// Exact spellings used as counter keys and schema values; changing one breaks consumers that
    /// tally by key.
    /// </summary>
    public const string Blocker = "Blocker";
    public const string Major = "Major";
    public const string Minor = "Minor";
    public const string Unverified = "Unverified";
}
