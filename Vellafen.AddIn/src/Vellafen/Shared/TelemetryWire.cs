/*
 * Constant strings for telemetry events: the JSON field keys, the four severity levels, and the
 * ops-audit kind and outcome words.
 */
using System.Collections.Generic;

namespace Vellafen.Shared
{
    // The telemetry wire's own vocabulary: field names, severity levels and kinds.
    // TimestampFormat is the round-trip "o" format.
    public static class TelemetryWire
    {
        public const string Timestamp = "ts";
        public const string Kind = "kind";
        public const string Level = "level";
        public const string SessionId = "sessionId";
        public const string Message = "message";
        public const string Data = "data";
        /// <summary>
        /// The round-trip format keeps fractional seconds and the offset, so a written timestamp
        /// parses back to the same instant.
        /// </summary>
        public const string TimestampFormat = "o";

        public const string Debug = "debug";
        public const string Info = "info";
        public const string Warn = "warn";
        public const string Error = "error";

        /// <summary>
        /// Listed from least to most severe.
        /// </summary>
        public static readonly IReadOnlyList<string> Levels = [Debug, Info, Warn, Error];

        public const string OpsAuditKind = "ops_audit";
        public const string OpsAuditFailurePrefix = "fail";
        public const string Accepted = "accepted";
        public const string Retained = "retained";
        public const string Observed = "observed";
    }
}
