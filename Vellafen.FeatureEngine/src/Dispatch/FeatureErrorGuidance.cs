/*
 * Maps each failure-envelope error code to one fixed piece of operator guidance that says what the
 * code means and what the caller should do next. The table is built once in a static readonly
 * dictionary. For looks a code up, and CoveredCodes exposes the dictionary's keys so a caller can
 * check which codes have text. Lookup is exact and case-sensitive. A null, empty or unlisted code
 * yields null rather than the generic ERROR text.
 */
namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>Operator text for the failure-envelope codes.</summary>
/// <remarks>
/// What a code *means* — and what a caller should do about it — is stated once, here.
/// </remarks>
public static class FeatureErrorGuidance
{
    /// <summary>
    /// Ordinal comparison matches keys only when they are character-for-character equal:
    /// "TARGET_STALE" finds its text, while "target_stale" or "Target_Stale" finds nothing and For
    /// returns null. The entries use index-initializer syntax, which assigns through the indexer,
    /// so a repeated key would silently replace the earlier text instead of throwing at type
    /// initialization. The "ERROR" entry is an ordinary key, reached only when the code is
    /// literally "ERROR"; it is not a fallback for unknown codes. CoveredCodes is a live view of
    /// this dictionary, which nothing here changes after construction.
    /// </summary>
    private static readonly Dictionary<string, string> ByCode = new(StringComparer.Ordinal)
    {
        ["PRECONDITION_FAILED"] = "The call never reached the model. userFacingMessage names what was missing or ambiguous — supply it and re-issue. Nothing was changed, so there is nothing to undo.",
        ["VALIDATION_FAILED"] = "An argument was rejected before anything ran. Fix the one field userFacingMessage names and re-issue; sending the same value again returns the same refusal.",
        ["UNSUPPORTED"] = "This tool cannot express what was asked. Decompose it into operations that exist, or say plainly that VELLAFEN does not do it yet — do not retry the same call.",
        ["SILENT_FAILURE"] = "SolidWorks accepted the call and produced no feature, so the inputs were legal but the geometry was not. Re-read the target (get_body_topology, locate_face, get_sketch_introspection) and change what the geometry says is wrong, not the end condition.",
        ["TARGET_STALE"] = "The reference you passed no longer resolves — a rebuild between the read and this call replaced it. Re-resolve the target NOW and re-issue: locate_face / locate_edge / locate_vertex give a fresh reference, and a selector token is re-resolved at call time and cannot go stale at all. Do NOT revert the build or re-author what already landed — nothing about it is wrong.",
        ["TARGET_AMBIGUOUS"] = "More than one entity matched. The result lists the candidates — pick the one you mean by its pid and re-issue. Do not create another entity; that adds a third candidate.",
        ["TARGET_CONTEXT_CHANGED"] = "The document or component this reference belongs to is no longer the one in front of you. Activate the right document, or pass componentPath, and re-read the reference there.",
        ["FEATURE_REBUILD_ERROR"] = "The feature was created and the model will not rebuild with it. Fix it in THIS turn — read the error off rebuild_and_collect_diagnostics, then edit the offending parameter or revert this step. Never build the next feature on a tree that is in error.",
        ["REORDER_FAILED"] = "SolidWorks refused the new position because a parent must come first. Move the feature to a position after everything it depends on, or reorder the dependency instead.",
        ["ROLLBACK_FAILED"] = "The operation failed AND its cleanup failed, so partial geometry is still in the tree. Read list_features to see what survived and remove it before continuing — the next feature would otherwise build on a fragment.",
        ["VERIFICATION_INDETERMINATE"] = "The change may or may not have applied — the read-back could not settle it. Read the model directly before doing anything else; repeating the call blind risks doing it twice.",
        ["EXECUTION_ERROR"] = "The COM call itself threw. Read userFacingMessage: if SolidWorks is in a bad state say so, otherwise correct the arguments and re-issue once.",
        ["COM_CONNECTION_LOST"] = "SolidWorks is gone — this call never reached it and no later call will either. Abandon the run and tell the user to reopen the model; retrying, re-reading, or reverting all fail the same way.",
        ["CANCELLED"] = "The run was stopped before this step started, so nothing was sent to SolidWorks. Do not re-issue it — report what had already landed and stop.",
        ["ERROR"] = "Read userFacingMessage — it names the cause. Correct the arguments and re-issue once; if it repeats identically, take a different path rather than a third attempt.",
    };

    /// <summary>The operator text for <paramref name="errorType"/>, or null when it has none.</summary>
    public static string? For(string? errorType)
        => errorType is { Length: > 0 } code && ByCode.TryGetValue(code, out var guidance) ? guidance : null;

    /// <summary>Every code this file gives text for.</summary>
    public static IReadOnlyCollection<string> CoveredCodes => ByCode.Keys;
}
