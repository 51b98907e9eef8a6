using Vellafen.FeatureEngine.Audit;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace Vellafen.AddIn.Utils
{
    public static class TelemetryRedaction
    {
        public static bool FullContentEnabled =>
            Vellafen.Shared.EnvFlags.IsTruthy(Environment.GetEnvironmentVariable("VELLAFEN_TELEMETRY_FULL_CONTENT"));

        /// <summary>
        /// Without full content, only the length survives: "hello" becomes "[redacted:5 chars]";
        /// null and empty both become an empty string, never the marker.
        /// </summary>
        public static string RedactText(string text)
        {
            if (FullContentEnabled) return text ?? string.Empty;
            int length = text?.Length ?? 0;
            return length > 0 ? $"[redacted:{length} chars]" : string.Empty;
        }

        public static string RedactPath(string path)
        {
            // Null comes back as empty and empty comes back unchanged, so callers never receive
            // null.
            if (string.IsNullOrEmpty(path)) return path ?? string.Empty;
            return FullContentEnabled ? path : LogRedactor.Scrub(path);
        }

        /// <summary>
        /// Scrubs a line of OUR OWN diagnostics before it becomes telemetry or a log entry.
        /// With full content enabled only secrets are scrubbed; otherwise the line goes through
        /// <see cref="LogRedactor.Scrub"/> and the current username is replaced with <c>&lt;user&gt;</c>.
        /// </summary>
        public static string ScrubLogLine(string message)
        {
            // Null and empty pass through as an empty string before any scrubbing or username
            // lookup runs.
            if (string.IsNullOrEmpty(message)) return message ?? string.Empty;
            if (FullContentEnabled) return LogRedactor.ScrubSecrets(message);
            var scrubbed = LogRedactor.Scrub(message);
            // A username can still appear outside a profile path. A short one, or one that overlaps
            // "Vellafen", is left alone: replacing it would rewrite the product's own names.
            var user = SafeUserName();
            // The word-boundary match keeps a username inside a longer word intact, and the match
            // ignores case, so "ALICE" and "alice" are both replaced.
            return ScrubsMoreThanTheUserName(user)
                ? scrubbed
                : Regex.Replace(scrubbed, "\\b" + Regex.Escape(user) + "\\b", "<user>", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True when replacing the username would rewrite more than the username itself:
        /// the name is shorter than three characters, or it overlaps "Vellafen".
        /// </summary>
        internal static bool ScrubsMoreThanTheUserName(string user) =>
            user.Length < 3
            || "Vellafen".Contains(user, StringComparison.OrdinalIgnoreCase)
            || user.Contains("Vellafen", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Never throws; an unreadable username is treated as empty.
        /// </summary>
        private static string SafeUserName()
        {
            try { return Environment.UserName ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Rewrites every string value in the JSON tree with <paramref name="scrubValue"/>.
        /// Values are rewritten through the parsed tree rather than patched inside the serialized
        /// text, so escapes in the serialized form cannot break the line.
        /// </summary>
        public static void ScrubJsonValues(JToken token, Func<string, string> scrubValue)
        {
            ArgumentNullException.ThrowIfNull(scrubValue);
            // A null token is a no-op, but a null delegate throws first, so a bad callback is
            // reported even for empty input.
            if (token is null) return;
            switch (token)
            {
                // Only string values are rewritten; property names, numbers, booleans and nulls
                // keep their form.
                case JValue { Type: JTokenType.String } value:
                    value.Value = scrubValue(value.Value<string>() ?? string.Empty);
                    break;
                case JContainer container:
                    // Properties are containers too, so recursion reaches the value of every
                    // property and every array element.
                    foreach (var child in container.Children()) ScrubJsonValues(child, scrubValue);
                    break;
            }
        }

        /// <summary>
        /// Scrubs the string values of one serialized JSON line and serializes it back.
        /// A line that is not valid JSON is scrubbed as plain text.
        /// </summary>
        public static string ScrubSerializedJsonLine(string line, Func<string, string> scrubValue)
        {
            ArgumentNullException.ThrowIfNull(scrubValue);
            // Whitespace-only lines are returned as given rather than parsed, because parsing them
            // would throw and they hold nothing to scrub.
            if (string.IsNullOrWhiteSpace(line)) return line ?? string.Empty;
            JToken token;
            try
            {
                token = JToken.Parse(line);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                // Only a reader error falls back to plain text; any exception from the callback
                // itself propagates.
                return scrubValue(line);
            }
            ScrubJsonValues(token, scrubValue);
            // Formatting.None re-serializes onto one line, so a pretty-printed input still yields
            // a single log line.
            return token.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
