using System.Text.Json;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The one stage a call's outcome is read from - a structured payload's own
/// declaration (`errorType`, `success`), not a regex over its text.
/// </summary>
public readonly record struct ToolCallSettlement(ToolCallStage Stage, ToolFailure Failure);

/// <summary>
/// Which stage a call's result says it reached, read off the envelope the tool layer already
/// writes: `errorType` marks a block, `success` the outcome, and without `success` an `error`
/// member marks a failure. A result that is not an object files as `Failed`. A skip envelope
/// files as `Skipped`. A failure keeps the producer's `errorType` as its token.
/// </summary>
public static class ToolCallOutcome {
    /// <summary>
    /// The member whose exact value marks the skip envelope - the result the dispatcher writes
    /// when a call ran at no point and the round was cut short.
    /// </summary>
    private const string StatusField = "status";

    public static ToolCallSettlement Of(string resultJson) {
        using var parsed = ToolResultJson.TryParseRootObject(resultJson);

        if (parsed is null) {
            return new ToolCallSettlement(ToolCallStage.Failed, ToolFailureCodes.Failed());
        }

        var root = parsed.RootElement;
        var errorType = Text(root, "errorType");

        // Block codes are checked before `success`, so a blocked result reads as Blocked even if
        // it also carries a success member.
        if (errorType == "RUNNER_BLOCKED" ||
            errorType == "MUTATION_NOT_AUTHORIZED") {
            return new ToolCallSettlement(ToolCallStage.Blocked, ToolFailureCodes.Blocked(errorType));
        }

        // With `success` present only its literal true counts; a string or number fails. Without
        // it, the absence of a non-blank `error` string counts as success, so `{}` succeeds.
        if (root.TryGetProperty("success", out var success)
            ? success.ValueKind == JsonValueKind.True
            : Text(root, "error") is null) {
            return new ToolCallSettlement(ToolCallStage.Succeeded, null);
        }

        // A skip is its own structured marker, so it settles as one on every path rather than
        // leaking the raw `status` token out as a failure.
        return Text(root, StatusField) == "not_executed"
            ? new ToolCallSettlement(ToolCallStage.Skipped, new ToolFailure("NOT_EXECUTED"))
            : new ToolCallSettlement(ToolCallStage.Failed, ToolFailureCodes.Failed(errorType));
    }

    private static string Text(JsonElement root, string property) =>
        root.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
}

/// <summary>
/// The outcome half of a settled call: the outcome the structured payload declares and the
/// mutation id its receipt names. Either may be null.
/// </summary>
internal readonly record struct ExecutedReceipt(ToolOutcome Outcome, string MutationId);

/// <summary>
/// Reads the structured outcome a tool call's raw result already carries - never a model skim,
/// never a plan layer guessing at the model's intent. A result that declares nothing decodable
/// yields no outcome, and the caller stamps none.
///
/// The feature name is read from the flat `featureName` member only when the result declares
/// success.
/// </summary>
internal static class ToolCallReceipt {
    /// <summary>
    /// The member whose string value is a feature's name.
    /// </summary>
    private const string FeatureNameField = "featureName";

    /// <summary>
    /// The member whose `true` value declares the call succeeded.
    /// </summary>
    private const string SuccessField = "success";

    internal static ExecutedReceipt Of(string resultJson, ToolActivity activity) {
        using var parsed = ToolResultJson.TryParseRootObject(resultJson);

        if (parsed is null) {
            return default;
        }

        var root = parsed.RootElement;
        var batch = BatchOutcomeReader.TryReadAttempted(root);
        // A feature name on a failed or undeclared result is ignored, so a failed call never shows
        // a feature it did not create.
        var featureName = root.TryGetProperty(SuccessField, out var success) &&
                          success.ValueKind == JsonValueKind.True &&
                          ToolPayloadReader.ReadString(root, FeatureNameField) is { } name &&
                          !string.IsNullOrWhiteSpace(name)
            ? name
            : null;
        var sources = activity.Kind == ToolKind.Search ? KnowledgeResult.ReadSources(root) : null;
        var screenshotKey = AgentScreenshotStore.KeyOf(root);

        // An outcome is made only when at least one part was found; otherwise it stays null and
        // the record carries no outcome.
        var outcome = batch.HasValue || featureName is not null || sources is not null || screenshotKey is not null
            ? new ToolOutcome(batch?.TotalAttempted, batch?.Succeeded, featureName, Verification: null,
                Notes: ToolOutcomeNotes.None, Sources: sources, Screenshot: screenshotKey)
            : null;

        return new ExecutedReceipt(outcome, VerificationEvidenceFactory.TryReadMutationReceipt(root)?.MutationId);
    }

    /// <summary>
    /// Carries a whole-call engine verdict onto one call's own outcome, keyed by the mutation the
    /// call's receipt names, so a call without a mutation id, or one whose id has no verified
    /// receipt, is returned unchanged. The outcome is created when the structured result declared
    /// nothing of its own.
    /// </summary>
    /// <param name="call">One call as the session recorded it.</param>
    /// <param name="receipts">Verified receipts keyed by mutation id.</param>
    internal static ToolCallRecord WithVerdict(
        ToolCallRecord call,
        IReadOnlyDictionary<string, MutationReceipt> receipts
    ) {
        if (call.MutationId is not { } mutationId || !receipts.TryGetValue(mutationId, out var receipt)) {
            return call;
        }

        // A call with a verified receipt but no outcome of its own gains an empty one so the
        // verdict has somewhere to live.
        var outcome = (call.Outcome ?? new ToolOutcome(null, null, null, null, ToolOutcomeNotes.None, null, null)) with {
            Verification = VerificationOf(receipt),
            Notes = NotesOf(receipt.Verification.State)
        };

        return call with { Outcome = outcome };
    }

    /// <summary>
    /// The receipt a result names when that receipt is contradicted, or null otherwise.
    /// </summary>
    /// <param name="resultJson">One call's structured result.</param>
    /// <param name="settled">
    /// Verified receipts keyed by mutation id - when given, the answer is read from the receipt
    /// the call has now rather than the receipt its result first wrote.
    /// </param>
    internal static MutationReceipt ContradictedReceiptOf(
        string resultJson,
        IReadOnlyDictionary<string, MutationReceipt> settled = null
    ) {
        using var parsed = ToolResultJson.TryParseRootObject(resultJson);

        if (parsed is null ||
            VerificationEvidenceFactory.TryReadMutationReceipt(parsed.RootElement) is not { } written) {
            return null;
        }

        // A receipt the call has since been settled against takes the place of the one the
        // result serialised.
        var receipt = settled is not null && settled.TryGetValue(written.MutationId, out var current)
            ? current
            : written;

        return receipt.Contradicted ? receipt : null;
    }

    /// <summary>
    /// Whether a result declares success and names no contradicted receipt.
    /// </summary>
    internal static bool Landed(string resultJson) =>
        ToolResultJson.TryReadSuccess(resultJson, out var succeeded, out _) &&
        succeeded &&
        ContradictedReceiptOf(resultJson) is null;

    /// <summary>
    /// The outcome's tri-state only for a call whose own result claimed success - a declined or
    /// failed call never carries one, so it is never displayed as a bare pass.
    /// </summary>
    private static ToolVerification? VerificationOf(MutationReceipt receipt) {
        if (!receipt.ClaimedSuccess) {
            return null;
        }

        if (receipt.Contradicted) {
            return ToolVerification.Contradicted;
        }

        // Unchanged and collateral-change states read as Skipped rather than Confirmed; every
        // other uncontradicted state, including RolledBack, reads as Confirmed here, with its note
        // added separately.
        return receipt.Verification.State is
            VerificationState.Skipped or VerificationState.VerifiedChangedWithCollateral or VerificationState.VerifiedIdempotent
            ? ToolVerification.Skipped
            : ToolVerification.Confirmed;
    }

    private static ToolOutcomeNotes NotesOf(VerificationState state) => state switch {
        VerificationState.VerifiedIdempotent => ToolOutcomeNotes.AlreadyInPlace,
        VerificationState.VerifiedChangedWithCollateral => ToolOutcomeNotes.CollateralBreakage,
        VerificationState.RolledBack => ToolOutcomeNotes.RolledBack,
        _ => ToolOutcomeNotes.None
    };
}
