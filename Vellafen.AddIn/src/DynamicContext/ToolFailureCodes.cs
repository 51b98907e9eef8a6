/*
 * Names the codes a tool call can fail with, and turns a gate kind or an error type into a
 * ToolFailure. Blocked and Failed pass a string through only when it appears, with exact case, in
 * their own allow-list; otherwise they fall back to RUNNER_BLOCKED or ERROR. Counted skips that
 * check and attaches one named count, keyed by one of the parameter names below.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The failure codes a tool call may end with, and the parameters some of them carry.</summary>
public static class ToolFailureCodes
{
    /// <summary>
    /// These eight codes form the block allow-list. Blocked("SEMANTIC_LOCK") keeps the code, while
    /// "semantic_lock" or null becomes RUNNER_BLOCKED, because the set compares ordinally.
    /// </summary>
    public const string PostMutationVerifyRequired = "POST_MUTATION_VERIFY_REQUIRED";
    public const string UndoBlocked = "UNDO_BLOCKED";
    public const string SemanticLock = "SEMANTIC_LOCK";
    public const string PlanCommitFailed = "PLAN_COMMIT_FAILED";
    public const string IdenticalCallAlreadyFailed = "IDENTICAL_CALL_ALREADY_FAILED";
    public const string ToolExhausted = "TOOL_EXHAUSTED";
    public const string MutationNotAuthorized = "MUTATION_NOT_AUTHORIZED";
    public const string RunnerBlocked = "RUNNER_BLOCKED";
    public const string TargetResolveFailed = "TARGET_RESOLVE_FAILED";
    public const string TimedOut = "TIMED_OUT";
    public const string StoppedMidCall = "STOPPED_MID_CALL";
    /// <summary>
    /// StoppedByUser and the codes from EarlierMutationFailed down appear in neither allow-list, so
    /// Blocked and Failed never return them; Counted accepts any code.
    /// </summary>
    public const string StoppedByUser = "STOPPED_BY_USER";
    public const string EarlierMutationFailed = "EARLIER_MUTATION_FAILED";
    public const string ConceptsProposedFirst = "CONCEPTS_PROPOSED_FIRST";
    public const string AbortedAfterHungCall = "ABORTED_AFTER_HUNG_CALL";
    public const string RepeatedFailure = "REPEATED_FAILURE";
    public const string NotExecuted = "NOT_EXECUTED";
    public const string ResponseCutOff = "RESPONSE_CUT_OFF";
    public const string PastTheRoundCap = "PAST_THE_ROUND_CAP";
    public const string ConceptsUnavailable = "CONCEPTS_UNAVAILABLE";

    /// <summary>
    /// These are the keys for Counted's dictionary: Counted(TimedOut, SecondsParam, 300) yields
    /// code TIMED_OUT with the single entry seconds = 300.
    /// </summary>
    public const string AttemptsParam = "attempts";
    public const string SecondsParam = "seconds";
    public const string LimitParam = "limit";

    /// <summary>A gate's block; an unknown gate kind becomes <see cref="RunnerBlocked"/>.</summary>
    public static ToolFailure Blocked(string? gateKind) =>
        new(gateKind != null && BlockCodes.Contains(gateKind) ? gateKind : RunnerBlocked, null);

    /// <summary>A tool's own failure; an unknown error type becomes the generic <c>ERROR</c>.</summary>
    public static ToolFailure Failed(string? errorType = null) =>
        new(errorType != null && FailureCodes.Contains(errorType) ? errorType : "ERROR", null);

    /// <summary>A failure carrying one counted parameter.</summary>
    public static ToolFailure Counted(string code, string param, long value) =>
        new(code, new Dictionary<string, long>(StringComparer.Ordinal) { [param] = value });

    static readonly HashSet<string> BlockCodes = new(StringComparer.Ordinal)
    {
        PostMutationVerifyRequired,
        UndoBlocked,
        SemanticLock,
        PlanCommitFailed,
        IdenticalCallAlreadyFailed,
        ToolExhausted,
        MutationNotAuthorized,
        RunnerBlocked,
    };

    /// <summary>
    /// This is Failed's allow-list, and it holds three of the named constants above, so TIMED_OUT
    /// passes through Failed but becomes RUNNER_BLOCKED through Blocked.
    /// </summary>
    static readonly HashSet<string> FailureCodes = new(StringComparer.Ordinal)
    {
        "SILENT_FAILURE",
        "ERROR",
        "PRECONDITION_FAILED",
        "UNSUPPORTED",
        "VALIDATION_FAILED",
        "FEATURE_REBUILD_ERROR",
        "REORDER_FAILED",
        "EXECUTION_ERROR",
        "TARGET_CONTEXT_CHANGED",
        "TARGET_STALE",
        "TARGET_AMBIGUOUS",
        "VERIFICATION_INDETERMINATE",
        "ROLLBACK_FAILED",
        "COM_CONNECTION_LOST",
        "CANCELLED",
        TargetResolveFailed,
        TimedOut,
        StoppedMidCall,
    };
}
