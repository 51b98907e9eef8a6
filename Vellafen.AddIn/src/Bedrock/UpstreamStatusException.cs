using System;
using System.Net.Http;
using System.Text.Json;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock
{
    /// <summary>
    /// A surfaced upstream status with the signal that survives the host's downstream translation.
    /// The host renders only this exception's <see cref="Exception.Message"/>, and its UI reads what it
    /// renders as <c>"{Message}: {detail}"</c> — so a gateway body appended to the message gets split on
    /// its colons by that UI and the structured fields are lost. When a fallback must be chosen, <see cref="Status"/> and
    /// <see cref="Failure"/> decide it. Nothing may settle by reading the sentence.
    /// </summary>
    public sealed class UpstreamStatusException : Exception
    {
        /// <param name="status">The upstream status, or null when no status was produced — a transport fault.</param>
        /// <param name="message">The human-readable line.</param>
        /// <param name="failure">The <see cref="ModelFailureCodes"/> the edge assigned, when known.</param>
        /// <param name="retryAfter">The providers requested hold, when the body stated one.</param>
        /// <param name="gatewayError">The gateway's own error phrase, for callers that want the cause.</param>
        public UpstreamStatusException(int? status, string message, string failure = null, TimeSpan? retryAfter = null, string gatewayError = null) : base(message)
        {
            Status = status;
            // Failure is never null. Any code ModelFailureCodes does not know, null included, is
            // stored as "unknown".
            Failure = ModelFailureCodes.IsKnown(failure) ? failure : "unknown";
            RetryAfter = retryAfter;
            GatewayError = gatewayError;
        }

        public int? Status { get; }

        public string Failure { get; }

        public string GatewayError { get; }

        public TimeSpan? RetryAfter { get; }

        /// <summary>True only for 4xx statuses that must not be retried or trip the fallback hop.</summary>
        public bool IsPermanent => Status is 400 or 403;

        /// <summary>
        /// The hold the upstream itself requested. The type understands only the non-streaming
        /// surfaces' <c>Retry-After</c> header; the streaming gateway states the hold as
        /// <c>retryAfterSeconds</c> in its body and attaches it via <see cref="UpstreamFault"/>.
        /// </summary>
        public static TimeSpan? RetryAfterOf(HttpResponseMessage response)
        {
            // Delta form: "Retry-After: 30" gives 30 seconds. A zero delta is ignored.
            var header = response.Headers.RetryAfter;
            if (header?.Delta is { } delta && delta > TimeSpan.Zero)
            {
                return delta;
            }

            // Date form: the time left from now, e.g. a date 90 seconds ahead gives 00:01:30. A
            // date already past gives null, not zero.
            if (header?.Date is { } at && at - DateTimeOffset.UtcNow is var when && when > TimeSpan.Zero)
            {
                return when;
            }

            return null;
        }

        /// <summary>
        /// Reads the typed fields a failure body carries. Absent, non-JSON, and fields of the wrong
        /// shape all read as no signal — the caller's general fallbacks then apply unchanged.
        /// </summary>
        public static UpstreamFault Read(string body)
        {
            // Default has every field null, so the caller's own status and hold stand.
            if (string.IsNullOrWhiteSpace(body))
            {
                return default;
            }

            try
            {
                using var document = JsonDocument.Parse(body);
                // A JSON array or scalar parses but carries no named fields.
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return default;
                }

                // Only a positive whole number counts: 15 gives a 15-second hold, while 0 or -5
                // give none.
                var holdSeconds = Number(document, "retryAfterSeconds");
                return new UpstreamFault(
                    Number(document, "upstreamStatus"),
                    Text(document, "failure"),
                    holdSeconds is > 0 ? TimeSpan.FromSeconds(holdSeconds.Value) : null,
                    Text(document, "error"));
            }
            catch (JsonException)
            {
                // A body that is not JSON is not a gateway error envelope.
                return default;
            }
        }

        /// <summary>
        /// A fractional value such as 2.5, or one outside Int32 range, fails TryGetInt32 and reads
        /// as absent.
        /// </summary>
        private static int? Number(JsonDocument document, string property)
        {
            return document.RootElement.TryGetProperty(property, out var element)
                && element.ValueKind == JsonValueKind.Number
                && element.TryGetInt32(out var value)
                    ? value
                    : null;
        }

        /// <summary>
        /// Only JSON strings count. A number stored under "failure" reads as absent.
        /// </summary>
        private static string Text(JsonDocument document, string property)
        {
            return document.RootElement.TryGetProperty(property, out var element)
                && element.ValueKind == JsonValueKind.String
                    ? element.GetString()
                    : null;
        }
    }

    /// <summary>What a failure body's gateway-written fields said, each when present.</summary>
    /// <param name="Status">The upstream status the edge recorded — present even when a
    /// transport path reports its own transformed status as the HTTP outcome.</param>
    /// <param name="Failure">The <see cref="ModelFailureCodes"/> code the edge assigned.</param>
    /// <param name="RetryAfter">The providers requested hold.</param>
    /// <param name="Error">The gateway's own short error phrase.</param>
    public readonly record struct UpstreamFault(int? Status, string Failure, TimeSpan? RetryAfter, string Error);
}
