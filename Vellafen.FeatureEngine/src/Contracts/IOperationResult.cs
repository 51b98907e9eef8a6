namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// The outcome surface callers branch on for automation.
/// </summary>
public interface IOperationResult
{
    // True only when this invocation produced its own authoritative receipt: a durable
    // mutation or a settled failure. A dispatcher rejection, verification failure,
    // unsupported request, or interrupted/indeterminate mutation is false.
    bool Success { get; }

    // Whether this result is a tool's settled outcome, connection loss, or cancellation.
    RunDisposition Disposition { get; }

    // The affected feature's name, or null when none was read back.
    string? FeatureName { get; }

    // The post operation minus pre operation count. Zero is a genuine value.
    int FeatureCountDelta { get; }

    // User-facing translation of the internal failure.
    string? ErrorType { get; }
    /// <summary>
    /// Safe to show a user; Errors holds the internal detail.
    /// </summary>
    string? UserFacingMessage { get; }

    // What the caller can do about the outcome.
    string? Resolution { get; }

    // Whether resolving the outcome needs a person, or null when that is unknown.
    bool? RequiresHumanAction { get; }

    // Substitution and warning records that the mutation was not only what the
    // caller named. Populated regardless of Success.
    IReadOnlyList<string> Warnings { get; }
    /// <summary>
    /// Read even when Success is true: a successful mutation may still have substituted what the
    /// caller named.
    /// </summary>
    IReadOnlyList<string> Substitutions { get; }

    // Internal failure details. Not returned to callers directly.
    IReadOnlyList<string> Errors { get; }

    // Wall-clock milliseconds measured for the operation.
    long DurationMs { get; }

    // The receipt of what the operation changed, when it produced one.
    MutationReceipt? MutationReceipt { get; }

    // Solid bodies a successful operation left held for repair. Null for every
    // operator that does not name one.
    IReadOnlyList<string>? RetainedForRepair { get; }

    /// <summary>
    /// The serialized outcome returned to the caller.
    /// </summary>
    string ToJson();
}
