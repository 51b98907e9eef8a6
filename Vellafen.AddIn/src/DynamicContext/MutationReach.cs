using System.Collections.Generic;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Which failed calls could have reached the model.
    /// </summary>
    internal static class MutationReach
    {
        /// <summary>
        /// Error types of calls that were refused before touching the model.
        /// </summary>
        private static readonly HashSet<string> RefusedBeforeTouchingTheModel = new(System.StringComparer.OrdinalIgnoreCase)
        {
            "VALIDATION_FAILED",
            "PRECONDITION_FAILED",
            "UNSUPPORTED",
            "TARGET_AMBIGUOUS",
            "TARGET_STALE",
            "TARGET_CONTEXT_CHANGED",
            "CANCELLED",
            "COM_CONNECTION_LOST",
            "RUNNER_BLOCKED",
        };

        /// <summary>
        /// A result whose error type cannot be read is treated as possibly reaching the model.
        /// </summary>
        internal static bool CallCouldHaveReachedTheModel(string resultJson)
            => ErrorCouldHaveReachedTheModel(ToolResultJson.ReadErrorType(resultJson));

        /// <summary>
        /// A null error type or an unlisted one both count as reached. Only the listed refusals,
        /// matched case-insensitively, rule a change out.
        /// </summary>
        internal static bool ErrorCouldHaveReachedTheModel(string errorType)
            => errorType is null || !RefusedBeforeTouchingTheModel.Contains(errorType);
    }
}
