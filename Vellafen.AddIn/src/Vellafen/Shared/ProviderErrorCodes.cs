using System.Globalization;

namespace Vellafen.Shared;

/// <summary>
/// Maps a provider's own failure code onto <see cref="ModelFailureCodes"/>, in
/// one place.
/// </summary>
public static class ProviderErrorCodes
{
    /// <summary>The provider's own failure code mapped to a failure code, or, for
    /// a numeric code, the failure its HTTP status means; null when there is no
    /// confident mapping.</summary>
    /// <remarks>
    /// Null does NOT mean the call succeeded: it means the run is not counted
    /// under a label the evidence cannot support.
    /// </remarks>
    public static string? FailureFor(string? providerCode)
    {
        // Codes compare after normalising, so "Rate-Limit_Exceeded" and "ratelimitexceeded" match
        // the same row. A null code becomes the empty token, which no row holds.
        if (FailureByCode.TryGetValue(Token(providerCode), out var failure))
        {
            return failure;
        }

        // NumberStyles.None takes digits only, with no sign or whitespace, so "429" maps to
        // rate_limited and " 429" does not.
        if (int.TryParse(providerCode, NumberStyles.None, CultureInfo.InvariantCulture, out var status))
        {
            var fromStatus = ModelFailureCodes.FromStatus(status);
            // A status with no specific meaning gives null rather than Unknown.
            if (fromStatus != ModelFailureCodes.Unknown)
            {
                return fromStatus;
            }
        }

        return null;
    }

    private static IReadOnlyDictionary<string, string> Table(
        params (string Failure, string[] Codes)[] rows)
    {
        // Add throws on a duplicate, so two rows whose codes normalise to the same token fail type
        // initialisation.
        var byCode = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var code in ModelFailureCodes.All.Where(code => code != ModelFailureCodes.Unknown))
        {
            // Identity, not a typing obligation: a future provider's "rate_limited"
            // must land under ours without a row.
            byCode.Add(Token(code), code);
        }

        foreach (var (failure, codes) in rows)
        {
            foreach (var code in codes)
            {
                byCode.Add(Token(code), failure);
            }
        }

        return byCode;
    }

    /// <summary>
    /// Keeps letters and digits in lower case, so "rate_limit_error" becomes "ratelimiterror".
    /// </summary>
    private static string Token(string? code) => new(System.Linq.Enumerable.ToArray(
        System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(code ?? "", char.IsLetterOrDigit),
            char.ToLowerInvariant)));

    private static readonly IReadOnlyDictionary<string, string> FailureByCode =
        Table(
            ("rate_limited", [
                "rate_limit_exceeded",
                "rate_limit_error",
                "too_many_requests"
            ]),
            ("unavailable", [
                "overloaded_error",
                "server_error",
                "api_error"
            ]),
            ("timeout", ["timeout_error"]),
            ("context_too_large", [
                "context_length_exceeded",
                "string_above_max_length"
            ]),
            ("content_filtered", [
                "content_filter",
                "content_policy_violation",
                "responsible_ai_policy_violation",
                "image_content_policy_violation",
                "bio_policy",
                "misalignment_policy_violation",
                "moderation_blocked",
                "image_generation_user_error"
            ]),
            ("image_rejected", [
                "invalid_image", "image_parse_error", "invalid_image_format",
                "invalid_base64_image", "invalid_image_url", "invalid_image_mode",
                "image_too_large", "image_too_small", "image_file_too_large",
                "unsupported_image_media_type", "empty_image_file",
                "failed_to_download_image", "image_file_not_found"
            ]));
}
