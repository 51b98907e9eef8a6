/*
 * Builds a UsageLimitException from an HTTP 402 or 429 response whose JSON error field matches the
 * status, so callers can tell a credit or plan limit from other failures. TryFrom returns null for
 * any other status, an empty body, a mismatched error or a body that does not convert.
 */
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Usage
{
    public sealed class UsageLimitException : Exception
    {
        public const int LimitReachedStatus = (int)(HttpStatusCode)429;

        public const int CreditsRequiredStatus = (int)HttpStatusCode.PaymentRequired;

        public UsageLimitInfo Info { get; }

        public UsageLimitException(UsageLimitInfo info)
            : base("Credit limit reached for plan '" + info.Plan + "'.")
        {
            Info = info;
        }

        public static UsageLimitException TryFrom(int statusCode, string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            // 402 expects credits_required and 429 expects limit_reached. Any other status returns
            // null before parsing.
            string expectedError = statusCode switch
            {
                CreditsRequiredStatus => "credits_required",
                LimitReachedStatus => "limit_reached",
                _ => null
            };
            if (expectedError == null)
            {
                return null;
            }

            try
            {
                JObject jo = JObject.Parse(body);
                // Compared ignoring case. A missing error field gives null and so no match.
                if (!string.Equals(jo["error"]?.ToString(), expectedError, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // For 402, used and remaining fill both the plan fields and the credit fields, and
                // ResetAtMs stays 0. For 429, Unlimited is true only when limit is an explicit
                // JSON null: "limit": null gives Limit null and Unlimited true, while an absent
                // limit gives Limit null and Unlimited false.
                bool creditsRequired = statusCode == CreditsRequiredStatus;
                return new UsageLimitException(new UsageLimitInfo
                {
                    Plan = jo["plan"]?.ToString() ?? UsageLimitInfo.FreePlan,
                    Used = jo["used"]?.Value<long?>() ?? 0L,
                    Limit = jo["limit"]?.Type != JTokenType.Null ? jo["limit"]?.Value<long?>() : null,
                    Remaining = jo["remaining"]?.Type != JTokenType.Null ? jo["remaining"]?.Value<long?>() : null,
                    Unlimited = !creditsRequired && jo["limit"]?.Type == JTokenType.Null,
                    OverLimit = true,
                    CreditsRequired = creditsRequired,
                    CreditsUsed = creditsRequired ? (jo["used"]?.Value<long?>() ?? 0L) : 0L,
                    CreditsRemaining = creditsRequired ? (jo["remaining"]?.Value<long?>() ?? 0L) : 0L,
                    ResetAtMs = creditsRequired ? 0L : (jo["resetAt"]?.Value<long?>() ?? 0L),
                    DashboardUrl = jo["dashboardUrl"]?.ToString()
                });
            }
            catch
            {
                // Any parse or conversion error, such as a non-numeric used value, yields null
                // instead of throwing.
                return null;
            }
        }
    }
}
