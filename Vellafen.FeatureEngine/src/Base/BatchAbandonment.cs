using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// What a batch write does with the names it did not reach: each gets a
/// <see cref="BatchItemResult"/> that names it, says why, and marks it unsuccessful.
/// </summary>
public static class BatchAbandonment
{
    /// <summary>The skip record for a name that was never attempted: success false,
    /// duration 0.</summary>
    public static IEnumerable<BatchItemResult> NotAttempted(
        IEnumerable<string> targetNames, string reason, string? errorType)
        => targetNames.Select(name => new BatchItemResult
        {
            TargetName = name,
            Success = false,
            ErrorType = errorType,
            UserFacingMessage = reason,
            DurationMs = 0,
        });

    /// <summary>A run that stopped before the names reached it, recorded with its own
    /// <c>CANCELLED</c> category and <see cref="NotAttempted"/>'s record shape.</summary>
    public static IEnumerable<BatchItemResult> StoppedMidRun(IEnumerable<string> targetNames, string toolName)
        => NotAttempted(targetNames, FeatureEngineErrors.StoppedMidRun(toolName), "CANCELLED");
}
