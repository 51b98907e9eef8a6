using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Live session diagnostics for the prefix cache, computed from the usage figures a response reports.
/// </summary>
public static class PrefixBillingDiagnostics
{
    /// <summary>
    /// An uncached input count at or above this means the round sent a prefix large enough that a
    /// dead cache is worth reporting.
    /// </summary>
    public const int CacheDeadInputTokenFloor = 30000;

    /// <summary>
    /// The number of rounds at that size with no cache read before the cache is called dead.
    /// </summary>
    public const int CacheDeadRoundThreshold = 2;

    /// <summary>Above this, a turn whose first round re-supplied its whole prefix paid for it.</summary>
    public const int UncachedTailWarnFloor = 25000;

    /// <summary>Below this fraction of its high-water the cached prefix did not survive.</summary>
    public const double PrefixSurvivalRatio = 0.9;

    /// <summary>
    /// The largest uncached tail (<c>inputTokens + cacheWrite</c>) under which a request that read from a
    /// cache counts as a whole-request cache hit.
    /// </summary>
    private const int WholeRequestHitMaxUncachedTokens = 64;

    /// <summary>
    /// A short, stable digest of a string: enough to tell two payloads apart in a log.
    /// SHA-256 is here for certainty, not secrecy.
    /// </summary>
    public static string Fingerprint(string? s)
    {
        // Null and empty both map to "0", the same token FingerprintToolSpecs uses for no tools,
        // so "nothing" logs alike either way.
        if (string.IsNullOrEmpty(s)) return "0";

        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
        // Twelve hex characters keep 48 bits of the hash, plenty to tell log entries apart while
        // staying short.
        return Convert.ToHexString(hash)[..12];
    }

    /// <summary>
    /// The text a tool list is fingerprinted by: each tool's name, description and normalized schema, in order.
    /// </summary>
    public static string ToolSpecSignature(IReadOnlyList<ModelToolSpec>? specs)
    {
        // No tools yields an empty signature rather than a string of separators.
        if (specs == null || specs.Count == 0) return string.Empty;

        var sb = new System.Text.StringBuilder();
        foreach (var spec in specs)
        {
            // Separators stop one field's text from running into the next, so "ab|c" and "a|bc"
            // give different signatures.
            sb.Append(spec.Name).Append('|').Append(spec.Description).Append('|');
            sb.Append(ToolSchemaJson(spec)).Append(';');
        }

        return sb.ToString();
    }

    // A schema the serializer cannot handle contributes nothing to the signature.
    private static string ToolSchemaJson(ModelToolSpec spec)
    {
        var schema = spec.Schema;
        if (schema == null) return string.Empty;

        try
        {
            // Normalizing first means two schemas that differ only in the serializer's layout
            // still give one signature.
            return ModelJson.Normalized(schema)?.ToJsonString() ?? string.Empty;
        }
        catch (NotSupportedException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The empty case skips hashing so it matches Fingerprint's "0" for an empty string.
    /// </summary>
    public static string FingerprintToolSpecs(IReadOnlyList<ModelToolSpec>? specs) =>
        specs == null || specs.Count == 0 ? "0" : Fingerprint(ToolSpecSignature(specs));

    /// <summary>The characters contributed by each prompt section and by the tools, for the session log.</summary>
    public static string PrefixSizes(SystemPromptParts prompt, IReadOnlyList<ModelToolSpec> wireTools)
    {
        var sections = string.Join(" ", prompt.Sections
            .Where(section => section.Chars > 0)
            .Select(section => $"{section.Name}={section.Chars}"));
        // Deferred tools reach the model only as searchable summaries, so they are sized by name
        // and summary, not by schema.
        var specs = wireTools.Where(spec => !ModelFacingToolWire.IsDeferred(spec)).ToList();
        var searchable = wireTools.Where(ModelFacingToolWire.IsDeferred).ToList();
        return $"sections(chars) {sections} | " +
               $"tool schemas {specs.Count}={specs.Sum(spec => spec.Description.Length + ModelJson.CharacterCount(spec.Schema))} " +
               $"searchable {searchable.Count}={searchable.Sum(spec => spec.Name.Length + ModelFacingToolWire.SearchSummary(spec).Length)}";
    }

    /// <summary>
    /// The cache write broken out by tier. The retention the response reported wins; otherwise each tier
    /// that was written gets one clause; <c>none</c> means nothing was written.
    /// </summary>
    public static string CacheTiers(ModelUsage? usage)
    {
        // Zero written tokens is reported as "none" even when a retention tier is named.
        if (usage == null || usage.CacheWriteTokens == 0) return "none";

        var tier = usage.CacheRetention;
        // A reported retention tier names the whole write, so the per-tier split is not consulted.
        if (tier is { Length: > 0 }) return $"{tier}:{usage.CacheWriteTokens}";

        var parts = new List<string>(2);
        if (usage.CacheWrite1hTokens > 0) parts.Add($"1h:{usage.CacheWrite1hTokens}");
        if (usage.CacheWrite5mTokens > 0) parts.Add($"5m:{usage.CacheWrite5mTokens}");
        // If the total is non-zero but neither tier field is, this returns an empty string rather
        // than "none".
        return string.Join(",", parts);
    }

    /// <summary>
    /// With no high-water yet there is nothing to survive, so the answer is false. With a
    /// high-water of 50000 the read must reach 45000.
    /// </summary>
    public static bool CachedPrefixSurvived(int? cacheRead, int highWaterCacheRead) =>
        highWaterCacheRead > 0 && (cacheRead ?? 0) >= (int)(highWaterCacheRead * PrefixSurvivalRatio);

    /// <summary>
    /// This looks at the uncached input alone; cache writes are not counted.
    /// </summary>
    public static bool RebilledAWholePrefix(int? inputTokens) => (inputTokens ?? 0) >= UncachedTailWarnFloor;

    /// <summary>
    /// The prefix a round billed: the input nothing read back from a cache plus what it wrote.
    /// </summary>
    public static int BilledPrefixTokens(int? inputTokens, int? cacheWrite) =>
        (inputTokens ?? 0) + (cacheWrite ?? 0);

    /// <summary>
    /// A request that read nothing back from a cache and billed at least
    /// <see cref="UncachedTailWarnFloor"/> tokens of prefix.
    /// </summary>
    public static bool PaidFullPriceForAnUnreadPrefix(
        int? inputTokens,
        int? cacheRead,
        int? cacheWrite) =>
        (cacheRead ?? 0) == 0 && BilledPrefixTokens(inputTokens, cacheWrite) >= UncachedTailWarnFloor;

    /// <summary>
    /// True when a request read from a cache and its uncached tail (<c>inputTokens + cacheWrite</c>)
    /// stays within <see cref="WholeRequestHitMaxUncachedTokens"/>.
    /// </summary>
    public static bool WasWholeRequestCacheHit(int? cacheRead, int? inputTokens, int? cacheWrite) =>
        cacheRead is > 0 && BilledPrefixTokens(inputTokens, cacheWrite) <= WholeRequestHitMaxUncachedTokens;

    /// <summary>
    /// The whole prompt is the billed part plus the cached part; for example 200 input, 1000
    /// written and 30000 read make 31200.
    /// </summary>
    public static int PromptTokens(int? inputTokens, int? cacheRead, int? cacheWrite) =>
        BilledPrefixTokens(inputTokens, cacheWrite) + (cacheRead ?? 0);

    /// <summary>
    /// How much of the last request's prompt this one did not read back from cache: the previous
    /// prompt size less what this request's cache supplied, never below zero.
    /// </summary>
    public static int ReBoughtFromTheLastRequest(int? previousPromptTokens, int? cacheRead) =>
        Math.Max(0, (previousPromptTokens ?? 0) - (cacheRead ?? 0));

    /// <summary>
    /// True when a request re-bought at least <see cref="UncachedTailWarnFloor"/> tokens of the last
    /// request's prompt that the cache did not supply.
    /// </summary>
    public static bool ReBoughtWhatTheLastRequestSent(int? previousPromptTokens, int? cacheRead) =>
        ReBoughtFromTheLastRequest(previousPromptTokens, cacheRead) >= UncachedTailWarnFloor;
}
