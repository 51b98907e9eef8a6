/*
 * Turns a failed upstream response into the exception to throw, checking in order for a retired
 * lineup, a usage limit, a 401 (reported as an expired session), and otherwise a generic status
 * exception. The response overload only reads the Retry-After header and passes it on.
 */
using System;
using System.Net.Http;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Usage;

namespace Vellafen.AddIn.Core.Bedrock
{
    internal static class UpstreamFailure
    {
        public static Exception For(HttpResponseMessage response, string body, string label) =>
            For((int)response.StatusCode, body, label, UpstreamStatusException.RetryAfterOf(response));

        public static Exception For(int transportStatus, string body, string label, TimeSpan? statedRetryAfter = null)
        {
            var retired = LineupRetiredException.TryFrom(transportStatus, body);
            if (retired is not null)
            {
                return retired;
            }

            var overLimit = UsageLimitException.TryFrom(transportStatus, body);
            if (overLimit is not null)
            {
                return overLimit;
            }

            // Runs after the two body checks, so a retired-lineup or over-limit body still wins on
            // a 401.
            if (transportStatus == 401)
            {
                return CredentialUnavailableException.SessionExpired();
            }

            var fault = UpstreamStatusException.Read(body);
            // Values the body states win over transport ones: a transport 502 whose body says
            // upstreamStatus 429 gives Status 429.
            return new UpstreamStatusException(
                fault.Status ?? transportStatus,
                $"{label} {transportStatus}: {body}",
                fault.Failure,
                fault.RetryAfter ?? statedRetryAfter,
                fault.Error);
        }
    }
}
