/*
 * Declares the reorder_feature tool description that callers read before invoking it: when to use
 * it and when not, which input field names the entity, tips for getting exact feature names, the
 * JSON input schema, the result shape and the error categories. Each error category pairs a cause
 * with the next step the caller should take, so a failed call comes back with guidance rather than
 * only a code. The contract sets no document type and needs no prior selection; the feature to act
 * on is named by featureName.
 */
namespace Vellafen.FeatureEngine.Operations.FeatureReorder;

using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;

/// <summary>Contract for the reorder_feature capability.
///
/// Feature-tree maintenance op that runs on a Part or Assembly; when a componentPath is given,
/// the feature is looked up inside that component's document.</summary>
public static class FeatureReorderContracts
{
    /// <summary>
    /// The schema's required list holds only featureName; the rule that targetFeatureName must be
    /// given for 'before' or 'after' appears only in the field descriptions, so schema validation
    /// alone will not reject a missing anchor. For example, featureName 'Fillet1',
    /// targetFeatureName 'Shell1' and position 'before' asks for Fillet1 above Shell1, while 'top'
    /// or 'end' takes no anchor. fromPosition and toPosition in the output are 1-based tree
    /// ordinals and read -1 when unreadable. Of the five error types, only REORDER_FAILED tells the
    /// caller not to retry.
    /// </summary>
    public static readonly NativeToolContract ReorderFeature = new()
    {
        UseWhen = "REORDER a feature in the FeatureManager design tree — move it before, after, " +
            "to the top, or to the end of another feature. Not for editing feature parameters " +
            "(edit_fillet, edit_extrude, ...).",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = new[] { "featureName" },
        EntityResolutionHint =
            "• Get exact feature names via list_features() before calling.\n" +
            "• Feature names are case-sensitive in SolidWorks (Fillet1 ≠ fillet1).",
        Guarantees = new[] { "Feature moves to the requested position in the tree; model rebuilds automatically." },
        OutputShape = "{ success: bool, featureName: string, fromPosition: int, toPosition: int (1-based tree ordinals, -1 when unreadable), userFacingMessage: string, durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("SILENT_FAILURE",
                "SolidWorks returned success but the two features still read back in the wrong order — the requested 'before'/'after' move did not take.",
                "Call list_features() to read the current order and report it to the user."),
            new ErrorTypeSpec("REORDER_FAILED",
                "SolidWorks rejected the move — most likely a circular dependency (FeatureToMove depends on TargetFeature, or vice versa).",
                "Tell the user: 'SolidWorks could not reorder the feature — it may depend on the target feature and cannot be moved above/below it. Check the feature tree for parent-child relationships.' Do not retry."),
            new ErrorTypeSpec("VALIDATION_FAILED",
                "featureName or targetFeatureName not supplied, or position value is not one of the allowed values.",
                "Relay userFacingMessage to user. Call list_features() to get valid feature names and retry."),
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "One or both feature names not found in the tree.",
                "Relay userFacingMessage. Call list_features() to verify exact names, then retry. For component features in an assembly, pass componentPath."),
            new ErrorTypeSpec("ERROR",
                "COM exception or unexpected failure.",
                "Report to user."),
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                featureName       = new { type = "string", description = "Exact name of the feature to move, as shown in the SolidWorks FeatureManager tree (e.g. 'Fillet1')." },
                targetFeatureName = new { type = "string", description = "Name of the anchor feature (e.g. 'Shell1'). Required when position is 'before' or 'after'. Omit for position='top' or 'end'." },
                position          = new { type = "string", @enum = new[] { "before", "after", "top", "end" }, description = "Where to place featureName: 'before' = above targetFeatureName (default), 'after' = below, 'top' = first in tree, 'end' = last in tree." },
                componentPath     = new { type = "string", description = "Component instance name when reordering inside a component (e.g. 'Housing-1'); use list_components() if unknown. Omit for Part docs and for assembly-level features." },
            },
            required = new[] { "featureName" },
        },
    };
}
