using System.Linq;
using System.Text.Json.Nodes;

namespace Vellafen.Shared;

/// <summary>Wire spelling for /v1/local-model.</summary>
public static class LocalModelWire
{
    // ------------------------------------------------------------ local-model

    public const string LocalModel = "localModel";
    public const string Tier = "tier";
    public const string ModelId = "modelId";
    public const string BaseUrl = "baseUrl";
    public const string MinPlanRank = "minPlanRank";
    public const string IssuedAt = "issuedAt";
    public const string ExpiresAt = "expiresAt";
    public const string Modes = "modes";
    public const string ToolCapabilities = "toolCapabilities";
    public const string Signature = "signature";

    public const string Grant = "grant";
    public const string RoundId = "roundId";
    public const string Rounds = "rounds";
    public const string Mode = "mode";
    public const string ChatId = "chatId";
    public const string Usage = "usage";
    public const string Input = "input";
    public const string Output = "output";
    public const string CacheRead = "cacheRead";
    public const string CacheWrite = "cacheWrite";
    public const string CacheWrite1h = "cacheWrite1h";
    public const string Receipt = "receipt";
    public const string Units = "units";

    /// <summary>Writes the grant body inside the local-model object. A missing
    /// signature is written as null; it fails verification, it never passes.</summary>
    public static JsonObject Write(LocalModelGrant grant)
    {
        // A null grant throws here rather than writing an object with every field missing.
        ArgumentNullException.ThrowIfNull(grant);
        return new JsonObject
        {
            [Tier] = VellafenModelIds.TierToken(grant.Tier),
            [ModelId] = grant.ModelId,
            [BaseUrl] = grant.BaseUrl,
            [MinPlanRank] = grant.MinPlanRank,
            [IssuedAt] = grant.IssuedAtMs,
            [ExpiresAt] = grant.ExpiresAtMs,
            [Modes] = new JsonArray(grant.Modes.Select(mode => JsonValue.Create(mode)).ToArray()),
            [ToolCapabilities] = new JsonArray(
                grant.ToolCapabilities.Select(capability => JsonValue.Create(capability.ToString())).ToArray()),
            [Signature] = grant.Signature
        };
    }

    /// <summary>Reads the local-model object into an unverified grant, or null
    /// when the node is missing, is not an object, or lacks the fields every
    /// grant must carry: no tier, model id, URL, plan rank, issue time, expiry,
    /// or signature means no grant.</summary>
    public static LocalModelGrant? Read(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return null;
        }
        // Tier, model id, URL and signature are checked in turn, and the first one missing ends
        // the read with no grant.
        if (VellafenModelIds.ParseTier(Text(obj, Tier)) is not { } tier)
        {
            return null;
        }
        var modelId = Text(obj, ModelId);
        // The text is already trimmed, so a model id of only whitespace counts as missing.
        if (modelId is not { Length: > 0 })
        {
            return null;
        }
        var baseUrl = Text(obj, BaseUrl);
        if (baseUrl is not { Length: > 0 })
        {
            return null;
        }
        var signature = Text(obj, Signature);
        if (signature is not { Length: > 0 })
        {
            return null;
        }
        // Each number must read as a whole long; a fractional or quoted value counts as missing
        // and rejects the grant.
        if (Number(obj, MinPlanRank) is not { } rank || Number(obj, IssuedAt) is not { } issuedAt ||
            Number(obj, ExpiresAt) is not { } expiresAt)
        {
            return null;
        }

        // Unknown mode names and capability tokens are dropped rather than kept:
        // a grant decides what the tool may DO, so nothing unrecognised rides it.
        var modes = Texts(obj, Modes).Where(mode => VellafenModes.TryParse(mode, out _)).ToArray();
        // Enum.TryParse also accepts numeric strings and comma-joined names, and IsDefined drops
        // any such result that is not a single declared member.
        var capabilities = Texts(obj, ToolCapabilities)
            .Select(token => System.Enum.TryParse<PlanCapability>(token, out var parsed) &&
                System.Enum.IsDefined(parsed) ? parsed : (PlanCapability?)null)
            .Where(parsed => parsed.HasValue)
            .Select(parsed => parsed!.Value)
            .ToArray();

        // Modes and capabilities may come back empty; only the scalar fields above are required.
        return new LocalModelGrant(
            tier,
            modelId,
            baseUrl,
            (int)rank,
            issuedAt,
            expiresAt,
            modes,
            capabilities,
            signature);
    }

    /// <summary>
    /// Only the five token counts are written, and ReadUsage reads back the same five.
    /// </summary>
    public static JsonObject WriteUsage(MeteredSpend spend) => new()
    {
        [Input] = spend.InputTokens,
        [Output] = spend.OutputTokens,
        [CacheRead] = spend.CacheReadTokens,
        [CacheWrite] = spend.CacheWriteTokens,
        [CacheWrite1h] = spend.CacheWrite1hTokens
    };

    /// <summary>The tokens from a usage object, each clamped at zero. A count
    /// that cannot be read as an integer is counted as zero, and a node that is
    /// not an object reads as no spend at all.</summary>
    public static MeteredSpend ReadUsage(JsonNode? node)
    {
        return node is not JsonObject obj
            ? MeteredSpend.None
            : new MeteredSpend(
                Count(obj, Input),
                Count(obj, Output),
                Count(obj, CacheRead),
                Count(obj, CacheWrite),
                Count(obj, CacheWrite1h),
                0,
                0);
    }

    /// <summary>
    /// A missing, non-integer or negative count all read as zero, so spend never goes below zero.
    /// </summary>
    private static long Count(JsonObject node, string key) => Math.Max(0, Number(node, key) ?? 0);

    /// <summary>
    /// Values are trimmed, so callers compare and store them without surrounding whitespace.
    /// </summary>
    private static string? Text(JsonObject node, string key) =>
        node[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : null;

    private static long? Number(JsonObject node, string key) =>
        node[key] is JsonValue value && value.TryGetValue<long>(out var number) ? number : null;

    /// <summary>
    /// Items that are not strings, or are blank after trimming, are skipped, and a missing array
    /// yields nothing.
    /// </summary>
    private static IEnumerable<string> Texts(JsonObject node, string key) =>
        node[key] is not JsonArray array
            ? []
            : array.Select(item => item is JsonValue v && v.TryGetValue<string>(out var text)
                ? text.Trim()
                : "")
                .Where(text => text.Length > 0);
}
