using Vellafen.Shared;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Observability;
using Vellafen.AddIn.Core.Usage;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// The model we ran on broke under it, so the turn ran once more on
    /// the down-ladder rung. It is the failure return like any other, and
    /// the caller tells it apart by reading whether it is there.
    /// </summary>
    public sealed record ModelRestart(string FromModelId, string ToModelId, string Reason);

    /// <summary>
    /// At most one failure shape is set per result: Restart, Refusal, UsageLimit, or Cancelled.
    /// Callers branch by checking which one is present.
    /// </summary>
    public sealed class StreamedConverseResult
    {
        /// <summary>
        /// Set when the model we ran on broke under it. Everything the
        /// broken attempt produced is exactly what the restart replaces.
        /// </summary>
        public ModelRestart? Restart { get; init; }
        /// <summary>
        /// Starts at 1 because even a result that is never retried made one wire attempt.
        /// </summary>
        public int WireAttempts { get; set; } = 1;

        /// <summary>
        /// The refusal that ended the turn, when the failure was a contract
        /// refusal rather than a transport one. Lets a caller name the
        /// refusal instead of parsing the projected text for it.
        /// </summary>
        public CodedRefusal? Refusal { get; init; }
        /// <summary>
        /// Every factory here sets Success to false, so successful results are always built with an
        /// object initializer.
        /// </summary>
        public bool Success { get; init; }
        /// <summary>
        /// Only Cancelled() sets this flag, and it uses the fixed message "Cancelled".
        /// </summary>
        public bool WasCancelled { get; init; }
        public bool IsStreamed { get; init; }
        public string? StopReason { get; init; }
        public string? ErrorMessage { get; init; }
        /// <summary>
        /// The failure class behind ErrorMessage, whenever there is one. The
        /// retry layer types its error from it rather than from the message,
        /// which <see cref="AgentMessageSnapshot.ProjectAnswer"/> has changed on
        /// top of - so a retry would otherwise be decided by exactly the
        /// rendering it retries.
        /// </summary>
        public string? Failure { get; init; }
        /// <summary>
        /// When set, this holds the assistant message rebuilt from the stream's parts, which the
        /// caller uses instead of re-parsing any text.
        /// </summary>
        public List<ModelPart>? ReconstructedMessage { get; init; }
        /// <summary>
        /// Names of tool calls left out of the reconstructed message.
        /// </summary>
        public List<string>? DroppedToolCalls { get; init; }

        /// <summary>
        /// The attempts of this request that failed.
        /// </summary>
        public IReadOnlyList<RoundAttempt> FailedAttempts { get; set; } = Array.Empty<RoundAttempt>();
        /// <summary>
        /// Null when no usage was reported for the call.
        /// </summary>
        public ModelUsage? Usage { get; init; }

        /// <summary>
        /// Attachments that were actually sent as content blocks on this
        /// turn. Used by the caller to stamp the user turn so a later
        /// replay can re-inject the same bytes.
        ///
        /// Empty when no attachments were sent.
        /// </summary>
        public List<PersistedAttachmentWire>? SavedAttachments { get; init; }

        /// <summary>
        /// Set when the turn failed on quota exhaustion rather than a
        /// transport problem. Lets the caller surface the upgrade card
        /// (surface, tier, reset) instead of a generic "try again".
        /// </summary>
        public UsageLimitInfo? UsageLimit { get; init; }

        public static StreamedConverseResult Cancelled() =>
            new() { Success = false, WasCancelled = true, ErrorMessage = "Cancelled" };

        /// <summary>
        /// The failure class is stored separately from the diagnostic text. The refusal is derived
        /// from that class, so retry typing and refusal naming never depend on the wording of the
        /// message.
        /// </summary>
        public static StreamedConverseResult Failed(string failure, string diagnostic) =>
            new() { Success = false, ErrorMessage = diagnostic, Failure = failure, Refusal = TransportFailure.RefusalFor(failure) };

        /// <summary>A failure the transport can describe but not name with a gateway code: "unknown".</summary>
        public static StreamedConverseResult Failed(string diagnostic) => Failed("unknown", diagnostic);

        /// <summary>
        /// A failure carried by a refusal; without a diagnostic, the
        /// refusal's transcript is the error message.
        /// </summary>
        public static StreamedConverseResult Refused(
            CodedRefusal refusal, string? diagnostic = null) =>
            new()
            {
                Success = false,
                ErrorMessage = diagnostic ?? refusal.Transcript,
                Refusal = refusal
            };

        /// <summary>
        /// A failure on quota exhaustion, carrying the limit details.
        /// </summary>
        public static StreamedConverseResult QuotaExhausted(UsageLimitInfo info, string diagnostic) =>
            new() { Success = false, ErrorMessage = diagnostic, UsageLimit = info };

        /// <summary>
        /// A run that broke on its model and restarts on the replacement;
        /// the restart's reason becomes the error message.
        /// </summary>
        public static StreamedConverseResult RestartOn(ModelRestart restart, CodedRefusal refusal) =>
            new() { Success = false, ErrorMessage = restart.Reason, Refusal = refusal, Restart = restart };
    }

}
