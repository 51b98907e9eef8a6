/*
 * Declares two tool contracts, delete by name and revert the last step, as static
 * NativeToolContract values. Their text fields tell the tool caller when to pick each tool, what
 * input it takes, what the result looks like and how to recover from each error type. The two
 * contracts point at each other through routing hints and usage notes. They state opposite
 * handling of the absorbed sketch: DeleteFeature says it is removed, and RevertLastStep says it
 * survives. InputSchema is an anonymous object shaped like a JSON schema. DeleteFeature requires
 * featureName, while RevertLastStep accepts only an empty object.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.FeatureDelete;

/// <summary>
/// Holds data only. Each contract is built once when the type initialises, and no deletion logic
/// runs here.
/// </summary>
public static class FeatureDeleteContracts
{
    /// <summary>
    /// The target is named through a single field: PrimaryEntityField and EntityIdentityFields both
    /// point at featureName. componentPath appears in the schema but not in required, so a payload
    /// with only featureName is complete. DocType is null, so no document kind is fixed here. The
    /// three error types split failures by cause: VALIDATION_FAILED means the name is missing,
    /// PRECONDITION_FAILED means no document is open or the target is a protected default, and
    /// ERROR means the name did not resolve or the delete call failed. The guarantees say
    /// featureCountDelta counts the named feature plus every removed child, so callers should
    /// report it in full.
    /// </summary>
    public static readonly NativeToolContract DeleteFeature = new()
    {
        UseWhen =
            "Use to permanently remove a feature you created that is WRONG — e.g. a sketch/extrude/cut/hole that came out incorrectly — so you can re-create it correctly. This is the undo for a build mistake. Also deletes assembly MATES by name (e.g. 'Concentric37', 'Coincident12') — mates under the Mates group resolve directly; no componentPath needed. NEVER draw a new sketch on top of a failed one — delete the bad feature first, then re-create.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = ["featureName"],
        EntityResolutionHint =
            "• User/you name the feature ('Boss-Extrude1', 'Sketch3') → pass as featureName.\n" +
            "• Mates ('Concentric37') are assembly-level: pass as featureName WITHOUT componentPath — use list_mates()/list_features() to discover mate names.\n" +
            "• Unsure of the name → call list_features() first.\n" +
            "• To undo just the most recent step → use revert_last_step instead (no name needed).",
        StaticPreconditions =
        [
            "featureName is required. Default features (planes, Origin) cannot be deleted.",
            "Deletion removes the absorbed sketch AND every DEPENDENT CHILD FEATURE built on the target — a fillet, pattern, shell or cut that references it goes with it. swDelete_Children is passed on every delete, so this is not optional. Call get_feature_details or list_features first when anything was built on the target."
        ],
        Guarantees =
        [
            "The named feature, its absorbed sketch, and its DEPENDENT CHILD FEATURES are removed. The tree does NOT simply return to the prior state: anything built on the target is removed with it, and featureCountDelta counts all of them.",
            "EditRebuild3 runs automatically; featureCountDelta is negative."
        ],
        AfterSuccess =
            "For a corrective rebuild, continue with the corrected native step using the prior failure details or contour gaps after the deletion receipt is verified.",
        AfterFailure =
            "Read userFacingMessage. If the name was not found, call list_features() and retry with the exact name.",
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int (negative), userFacingMessage: string, durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec("VALIDATION_FAILED",    "featureName missing or empty.",                                 "Provide featureName; call list_features() to discover names."),
            new ErrorTypeSpec("PRECONDITION_FAILED",  "No document open, or the target is a protected default feature.", "Target a user-created feature instead."),
            new ErrorTypeSpec("ERROR",                "Feature name not found, or DeleteSelection2 failed (PM page open).", "If 'Did you mean' is shown, retry with that name; otherwise call list_features(). Close any open PM page.")
        ],
        UsageNotes =
        [
            "featureName is case-insensitive.",
            "Deleting an extrude also deletes its absorbed sketch — re-author the sketch when re-creating — and every feature built on it. Report the whole count to the user, never just the named feature.",
            "Mates and absorbed sketches are sub-features and resolve by name like any other feature; prefer deleting a wrong mate over suppressing it when the intent is removal.",
            "To undo only the most recent feature, prefer revert_last_step."
        ],
        RoutingHints = ["Undoing the last thing built, whatever it was → revert_last_step."],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                featureName = new { type = "string", description = "Name of the feature to delete (e.g. 'Boss-Extrude1', 'Sketch3'). Case-insensitive. Required." },
                componentPath = new { type = "string", description = "Assembly only. Instance name of the component that owns the feature to delete (e.g. 'Crank Shaft final-1'). When provided, the executor looks for the feature inside that component's part document. Omit when the active document is a Part, or when deleting an assembly-level feature. Use list_components() or list_component_features() to discover the correct names." }
            },
            required = new[] { "featureName" }
        }
    };

    /// <summary>
    /// No entity field is given because the target is not passed in; the contract text says it is
    /// the most recent non-default feature. Because the schema has no properties and an empty
    /// required array, {} is the only meaningful input, and there is no VALIDATION_FAILED entry.
    /// The text states the consumed sketch is kept. For example, undoing an extrude and its sketch
    /// takes two calls: the first removes the extrude and the second removes the sketch. Assemblies
    /// are rejected with PRECONDITION_FAILED, and the caller is sent to delete_feature instead.
    /// </summary>
    public static readonly NativeToolContract RevertLastStep = new()
    {
        UseWhen =
            "Use to UNDO the most recent feature you created when a build step came out wrong and you want to retry it. Takes no input — it deletes the most recently created (non-default) feature, returning the tree to the state before that step. After reverting, re-create the step with corrected geometry. NEVER stack another sketch/feature on a bad one.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = null,
        StaticPreconditions =
        [
            "There must be at least one user-created feature to revert (otherwise returns PRECONDITION_FAILED).",
            "Part context only — the active document (or the targeted component) must be a Part. In an assembly the last tree node may be a mate/component, so use delete_feature by name instead.",
            "Leaves the profile the step consumed (the sketch under an extrude) in place, because that sketch is its own earlier step; call again to peel that sketch."
        ],
        Guarantees =
        [
            "The most recent non-default feature is removed along with any dependent child features. Its absorbed sketch SURVIVES: revert_last_step passes swDelete_Children without swDelete_Absorbed, because the profile the step consumed is its own tree node from an earlier step.",
            "EditRebuild3 runs automatically; featureCountDelta is negative."
        ],
        AfterSuccess =
            "For a corrective rebuild, continue with the corrected native step using the prior failure details or contour gaps after the deletion receipt is verified.",
        AfterFailure =
            "If nothing could be reverted, there is no prior step to undo — proceed with the next build step.",
        OutputShape = "{ success: bool, featureName: string (the reverted feature), featureCountDelta: int (negative), userFacingMessage: string, durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec("PRECONDITION_FAILED", "No document open, the document is an assembly, or no user-created feature exists to revert.", "In an assembly, use delete_feature with the exact name; otherwise proceed with the next build step."),
            new ErrorTypeSpec("ERROR",               "DeleteSelection2 failed (PM page open).", "Close any open PropertyManager page and retry, or use delete_feature with an explicit name.")
        ],
        UsageNotes =
        [
            "No input fields — call with an empty object {}.",
            "Reverts exactly ONE step (the last feature). Call again to peel back further.",
            "Use delete_feature when you know the specific feature name to remove."
        ],
        RoutingHints = ["A specific named feature rather than the last step → delete_feature."],
        InputSchema = new
        {
            type = "object",
            properties = new { },
            required = new string[0]
        }
    };
}
