using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Contracts;

public static class MutationIntentPolicy
{
    /// <summary>
    /// Maps a tool name to the kind of change it requests, by name alone.
    /// </summary>
    public static MutationIntent Infer(string toolName)
    {
        // Null, empty or whitespace names are never classified.
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return MutationIntent.Unknown;
        }

        // Order matters: create prefixes are checked before delete and edit, so a name matching
        // several groups takes the first. "revert_" is classed as a delete.
        if (toolName.StartsWith("create_", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("insert_", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toolName, "add_mate", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toolName, "mirror_component", StringComparison.OrdinalIgnoreCase))
        {
            return MutationIntent.Create;
        }

        if (toolName.StartsWith("delete_", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("revert_", StringComparison.OrdinalIgnoreCase))
        {
            return MutationIntent.Delete;
        }

        if (toolName.StartsWith("edit_", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("set_", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("sketch_", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("suppress_", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("unsuppress_", StringComparison.OrdinalIgnoreCase)
            || toolName is "add_sketch_relation"
                or "fully_define_sketch"
                or "scale_part"
                or "combine_bodies"
                or "move_component"
                or "save_or_export"
                or "configure_variants"
                or "rename_batch"
                or "rename"
                or "reorder_feature"
                or "float_component"
                or "replace_component"
                or "replace_feature_reference"
                or "fix_component"
                or "save_bodies_to_parts"
                or "manage_configuration")
        {
            return MutationIntent.Edit;
        }

        // Names outside every list, including other "add_" tools, stay Unknown and get no
        // feature-tree check.
        return MutationIntent.Unknown;
    }

    // Whether the feature tree can prove whether an operation succeeded. Deriving this
    // from `intent` rather than from tool-name prefixes keeps the two in lockstep.
    // Component and fastener insertion are excluded explicitly.
    public static bool FeatureTreeCanVerify(MutationIntent intent, string toolName)
        => (intent == MutationIntent.Create || intent == MutationIntent.Delete)
            && !string.Equals(toolName, "insert_component", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(toolName, "insert_fastener", StringComparison.OrdinalIgnoreCase);
}

// A batch operation reports how many items it was asked to create and how many it
// actually produced. Carried in `VerificationEvidence.Metadata`.
public readonly record struct BatchCount(int Requested, int Made)
{
    /// <summary>
    /// Clamped at zero so overproduction reports no missing items; for example, requested 3 and
    /// made 5 gives 0, while requested 5 and made 3 gives 2.
    /// </summary>
    public int Missing => Math.Max(0, Requested - Made);
}

/// <summary>
/// One observation of a mutation's effect, with flags saying how far it supports the expected
/// outcome.
/// </summary>
public sealed record VerificationEvidence
{
    /// <summary>
    /// These keys are the contract for Metadata; producers and the readers below must use the same
    /// strings.
    /// </summary>
    public const string CompatibilityOnlyKey = "compatibilityOnly";
    public const string BatchItemKey = "batchItem";
    public const string BatchRequestedKey = "batchRequested";
    public const string BatchMadeKey = "batchMade";

    public required VerificationEvidenceKind Kind { get; init; }
    public required string Source { get; init; }

    public required string MutationId { get; init; }
    public string? Target { get; init; }
    public bool Successful { get; init; }
    public bool Semantic { get; init; }
    public bool Changed { get; init; }
    public bool MatchesExpected { get; init; }
    public bool ContradictsExpected { get; init; }
    public string? Before { get; init; }
    public string? After { get; init; }
    public string? Expected { get; init; }
    public string? Summary { get; init; }
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Only the exact text "true", compared ignoring case, marks an observation compatibility-only;
    /// a missing key or any other value does not.
    /// </summary>
    public bool IsCompatibilityOnly
        => Metadata.TryGetValue(CompatibilityOnlyKey, out string? value)
           && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    // The per-item requested name a batch observation was checked against, if it
    // carried one. Null when the observation did not report per-item identity.
    public string? BatchItem
        => Metadata.TryGetValue(BatchItemKey, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;

    // The requested/made counts a batch observation reported, if it carried them.
    [JsonIgnore]
    public BatchCount? BatchCount
        => Metadata.TryGetValue(BatchRequestedKey, out string? requestedText)
           && Metadata.TryGetValue(BatchMadeKey, out string? madeText)
           && int.TryParse(requestedText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int requested)
           && int.TryParse(madeText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int made)
            ? new BatchCount(requested, made)
            : null;

    // `CollateralBreakage` is excluded because it is an alarm carried on the same
    // path, not independent corroboration that the operation succeeded; without that
    // exclusion every unexpected side effect would make the edit count as verified.
    //
    // Compatibility-only observations must not make an operation look independently
    // verified either. The explicit flag is the contract boundary; do not infer
    // compatibility from tool names.
    [JsonIgnore]
    public bool CorroboratesIndependently
        => Kind != VerificationEvidenceKind.CollateralBreakage
           && !IsCompatibilityOnly
           && Semantic && Successful && MatchesExpected;
}

/// <summary>
/// The verdict on one mutation together with the evidence it rests on.
/// </summary>
public sealed record VerificationReceipt
{
    public required VerificationState State { get; init; }
    public required string Summary { get; init; }
    public IReadOnlyList<VerificationEvidence> Evidence { get; init; } = [];
    [JsonIgnore]
    public bool IsVerifiedSuccess
        => State is VerificationState.VerifiedChanged or VerificationState.VerifiedIdempotent;

    // Whether every expectation the caller stated was met, judged per target rather
    // than per kind. `CollateralBreakage` alarms and compatibility-only observations
    // are not expectations and are skipped.
    [JsonIgnore]
    public bool EveryStatedExpectationWasMet
    {
        get
        {
            // Left null until qualifying evidence appears, so the no-expectation case is
            // detectable below.
            Dictionary<string, bool>? byTarget = null;

            foreach (VerificationEvidence supporting in Evidence)
            {
                // Only semantic, successful observations that carry an expected value count as
                // stated expectations; the rest cannot show a miss.
                if (supporting.Kind == VerificationEvidenceKind.CollateralBreakage
                    || supporting.IsCompatibilityOnly || !supporting.Semantic
                    || !supporting.Successful || string.IsNullOrEmpty(supporting.Expected))
                {
                    continue;
                }

                // Evidence without a target is grouped under its source, so two untargeted
                // observations from one source count as a single expectation.
                string key = string.IsNullOrEmpty(supporting.Target) ? supporting.Source : supporting.Target;
                byTarget ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                // A target counts as met once any observation of it matched what was expected.
                bool earlierAgreed = byTarget.TryGetValue(key, out bool agreed) && agreed;
                // Once a target has agreed it stays agreed, so a later mismatch for it cannot undo
                // an earlier match.
                byTarget[key] = earlierAgreed || supporting.MatchesExpected;
            }

            // No qualifying evidence means no expectation was stated, which counts as met, so an
            // empty evidence list returns true here.
            if (byTarget is null)
            {
                return true;
            }

            // Every target must have agreed at least once for the whole receipt to pass.
            foreach (bool agreed in byTarget.Values)
            {
                if (!agreed)
                {
                    return false;
                }
            }

            return true;
        }
    }

    // Whether at least one piece of evidence independently corroborates the outcome.
    [JsonIgnore]
    public bool RestsOnIndependentEvidence
    {
        get
        {
            foreach (VerificationEvidence evidence in Evidence)
            {
                if (evidence.CorroboratesIndependently)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

/// <summary>
/// Outcome of an undo attempt: Restored lists what came back and Remaining what was left behind.
/// </summary>
public sealed record RollbackReceipt
{
    public required VerificationState State { get; init; }
    public required bool Attempted { get; init; }
    public required string Summary { get; init; }
    public IReadOnlyList<string> Restored { get; init; } = [];
    public IReadOnlyList<string> Remaining { get; init; } = [];
    [JsonIgnore]
    public bool Failed => State == VerificationState.RollbackFailed;
}
