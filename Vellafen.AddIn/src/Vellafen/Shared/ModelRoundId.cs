using System.Buffers;
using System.Globalization;

namespace Vellafen.Shared;

/// <summary>
/// How one model request identifies itself, and how its billing claim is
/// derived from that identity.
/// </summary>
/// <remarks>
/// <para>
/// <b>Billing claim: <c>round-</c> + <c>{roundId}</c> + <c>-</c> + shape.</b>
/// The shape is a stable hash of the model id, the message count and the
/// prompt length, so two differently shaped requests under one round id get
/// different claims.
/// </para>
/// </remarks>
public static class ModelRoundId
{
    /// <summary>The longest accepted round id. A self-minted claim is
    /// <c>round-</c> + 80 + <c>-</c> + 8 hex characters: 95 characters.</summary>
    public const int MaxLength = 80;

    // An interned SearchValues<char>, which the runtime turns into a vectorised
    // membership test, created once rather than per call.
    private static readonly SearchValues<char> Allowed =
        SearchValues.Create("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_");

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, which is always well formed.
    /// </summary>
    public static string New() => Guid.NewGuid().ToString("N");

    /// <summary>Whether a value a caller offers is safe to build a document path
    /// from: not blank, at most <see cref="MaxLength"/> characters, and only
    /// letters, digits, '-' and '_'.</summary>
    public static bool IsWellFormed(string? roundId) =>
        !string.IsNullOrWhiteSpace(roundId)
        && roundId.Length <= MaxLength
        && roundId.AsSpan().IndexOfAnyExcept(Allowed) < 0;

    /// <summary>The accepted identity, trimmed, or null when it may not be used
    /// verbatim.</summary>
    public static string? Accept(string? roundId) =>
        IsWellFormed(roundId) ? roundId!.Trim() : null;

    /// <summary>The billing claim for one REQUEST: round- + round id + - + 8 hex
    /// characters of shape.</summary>
    public static string BillFor(
        string roundId,
        string modelId,
        int messageCount,
        long promptChars)
    {
        // For example, round id "abc" gives "round-abc-" followed by eight hex digits. The
        // invariant culture keeps the number formatting the same on every machine.
        return FormattableString.Invariant(
            $"round-{roundId}-{Shape(modelId, messageCount, promptChars)}");
    }

    /// <summary>STABLE, not secret: it must survive a redeploy or an evicted retry
    /// would double-bill, and it identifies no person because its inputs are a
    /// model choice and two structure counters.</summary>
    private static string Shape(string? modelId, int messageCount, long promptChars)
    {
        // Each input is hashed separately and the hashes are XOR-ed; "x8" pads to exactly eight
        // digits.
        return (StableHash(modelId ?? "") ^
                StableHash(messageCount.ToString(CultureInfo.InvariantCulture)) ^
                StableHash(promptChars.ToString(CultureInfo.InvariantCulture)))
            .ToString("x8", CultureInfo.InvariantCulture);
    }

    private static uint StableHash(string value)
    {
        // FNV-1a, written out rather than borrowed from HashCode because that one
        // is salted per process: the family must be identical on every instance
        // that might resolve it.
        const uint offset = 2_166_136_261;
        // These are the 32-bit FNV offset basis and prime. Changing either changes every claim.
        const uint prime = 16_777_619;
        var hash = offset;
        foreach (var c in value)
        {
            // The product wraps modulo 2^32 on purpose, and each UTF-16 unit is mixed in whole.
            hash = unchecked((hash ^ c) * prime);
        }
        return hash;
    }
}
