namespace Vellafen.FeatureEngine.Contracts;

// The token strings this carries on IOperationResult.ErrorType and in the receipt's
// failure class, kept as one vocabulary of constants so a consumer-side switch and a
// failure class label compare against the same spelling.
public static class FeatureErrorTypes
{
    /// <summary>
    /// These strings are compared by callers; renaming a constant's value breaks any switch already
    /// written against it.
    /// </summary>
    public const string SilentFailure = "SILENT_FAILURE";
    public const string Error = "ERROR";
    public const string PreconditionFailed = "PRECONDITION_FAILED";
    public const string Unsupported = "UNSUPPORTED";
    public const string ValidationFailed = "VALIDATION_FAILED";
    public const string FeatureRebuildError = "FEATURE_REBUILD_ERROR";
    public const string ReorderFailed = "REORDER_FAILED";
    public const string ExecutionError = "EXECUTION_ERROR";
    public const string TargetContextChanged = "TARGET_CONTEXT_CHANGED";
    public const string TargetStale = "TARGET_STALE";
    public const string TargetAmbiguous = "TARGET_AMBIGUOUS";
    /// <summary>
    /// Indeterminate is a separate type from a failure because the outcome was never settled either
    /// way.
    /// </summary>
    public const string VerificationIndeterminate = "VERIFICATION_INDETERMINATE";
    public const string RollbackFailed = "ROLLBACK_FAILED";
    /// <summary>
    /// Pairs with RunDisposition.ConnectionLost, not with an ordinary tool failure.
    /// </summary>
    public const string ComConnectionLost = "COM_CONNECTION_LOST";
    public const string Cancelled = "CANCELLED";
}
