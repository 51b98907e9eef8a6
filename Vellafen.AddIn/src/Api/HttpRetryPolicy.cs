using System.Net;
using System.Net.Http.Headers;

namespace Vellafen.AddIn.Core.Api;

/// <summary>
/// Retry classification and backoff delays for transient HTTP failures (429 / 5xx).
/// </summary>
internal static class HttpRetryPolicy
{
    /// <summary>Transient for the retry loop: rate limits and 5xx.</summary>
    public static bool IsRetryable(HttpStatusCode status) =>
        status == (HttpStatusCode)429 || (int)status >= 500;

    /// <summary>Naturally safe verbs that may be repeated (GET/HEAD).</summary>
    public static bool IsSafeToRepeat(HttpMethod method) =>
        method == HttpMethod.Get || method == HttpMethod.Head;

    /// <summary>Exponential delay — the fallback when the server gives no hint.</summary>
    public static TimeSpan ExponentialDelay(int attempt, TimeSpan baseDelay) =>
        TimeSpan.FromMilliseconds(baseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1));

    /// <summary>
    /// Honors the server's own hint (Retry-After) when it is longer than the exponential delay:
    /// a too-short sleep just trips the limit again and burns the attempt budget.
    /// </summary>
    public static TimeSpan NextDelay(HttpResponseMessage response, int attempt, TimeSpan baseDelay, DateTimeOffset utcNow)
    {
        // Attempt is 1-based: with a 500 ms base, attempt 1 waits 500 ms, attempt 3 waits 2000 ms.
        var exponential = ExponentialDelay(attempt, baseDelay);
        var requested = RequestedDelay(response, utcNow);
        // The longer of the two wins, so a short or past Retry-After never shortens the backoff
        // below the exponential delay.
        return requested is { } hint && hint > exponential ? hint : exponential;
    }

    /// <summary>The delay the response explicitly asked for (Retry-After, RFC 7231 seconds-or-date).</summary>
    public static TimeSpan? RequestedDelay(HttpResponseMessage response, DateTimeOffset utcNow)
    {
        var retryAfter = response.Headers.RetryAfter;
        // The seconds form is checked first and returned as is, without reference to the clock.
        if (retryAfter?.Delta is { } delta) return delta;
        // A date already in the past gives a negative span here; NextDelay then falls back to the
        // exponential delay.
        if (retryAfter?.Date is { } date) return date - utcNow;
        return null;
    }
}
