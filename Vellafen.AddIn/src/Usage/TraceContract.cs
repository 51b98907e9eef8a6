using System.Globalization;
using System.Linq;

namespace Vellafen.AddIn.Core.Usage
{
    /// <summary>
    /// The shapes a trace report shares with the observability service: span ids and the outcome vocabulary.
    /// </summary>
    internal static class TraceContract
    {
        public const string Unknown = "unknown";

        /// <summary>
        /// A span id unique within its trace: the prefix, the trace, the kind of span, the step, the
        /// span's sequence number and its name reduced to letters, digits, '-' and '_'.
        /// </summary>
        public static string Id(string prefix, string? traceId, string kind, int step, int sequence, string? name)
        {
            var safeName = new string((name ?? string.Empty)
                .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? char.ToLowerInvariant(c) : '_')
                .ToArray());
            return string.Join("-",
                prefix,
                string.IsNullOrWhiteSpace(traceId) ? "none" : traceId,
                kind,
                step.ToString(CultureInfo.InvariantCulture),
                sequence.ToString(CultureInfo.InvariantCulture))
                + (safeName.Length > 0 ? "-" + safeName : string.Empty);
        }

        /// <summary>The outcome as one lower-case token (spaces become '_'); a missing one is <see cref="Unknown"/>.</summary>
        public static string NormalizeOutcome(string? outcome)
        {
            var normalized = (outcome ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
            return normalized.Length > 0 ? normalized : Unknown;
        }
    }
}
