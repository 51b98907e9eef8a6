using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// Descriptor for <c>replace_feature_reference</c> — the repair for a feature that has
/// lost the geometry it was built on.
/// </summary>
/// <remarks>
/// A dangling reference is the one failure <c>reorder_feature</c> deliberately refuses.
/// Instead of suppressing the feature, deleting it, or dropping to
/// <c>emit_solidworks_macro</c>, this tool keeps the feature and points it at a
/// surviving reference.
/// </remarks>
public static class ReplaceReferenceContracts
{
    /// <summary>replace_feature_reference — re-point a sketch, an extrude end face, or a fillet.</summary>
    public static readonly NativeToolContract ReplaceFeatureReference = new()
    {
        UseWhen =
            "REPAIR a feature that lost the geometry it was built on — the repair for a dangling reference, " +
            "in place of suppressing or deleting the feature. Re-points a sketch onto a new plane or face, an " +
            "Up To Surface / Offset From Surface extrude onto a new end face, or a constant-radius fillet onto " +
            "new edges. Not for changing a value (edit_extrude, edit_fillet, set_dimension) and not for a " +
            "feature that is merely in the wrong place (reorder_feature).",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = ReplaceReferenceInputNormalizer.EntityIdentityAliases,
        EntityInputAliases = ReplaceReferenceInputNormalizer.EntityInputAliases,
        EntityResolutionHint =
            "• Diagnose first: get_whats_wrong names the failing feature, get_sketch_introspection or " +
            "get_feature_details names what it lost.\n" +
            "• The reference kind comes from the feature itself — omit `reference` unless you want the call " +
            "refused when the feature is not what you think it is.\n" +
            "• One call replaces one reference.",
        Guarantees =
        [
            "The new reference is read back off the feature and compared by identity; a change SolidWorks " +
            "accepted but did not apply is reported as SILENT_FAILURE, never as success.",
            "A refused or unverified change leaves the feature on the reference it already held.",
        ],
        OutputShape =
            "{ success: bool, featureName: string, userFacingMessage: string, " +
            "mutationReceipt: { verification: { evidence: [{ before, after, expected }] } }, durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "The feature is not in the tree, is not one of the three families this tool re-points, " +
                "already sits on the requested reference, or the extrude's end condition holds no face.",
                "Relay userFacingMessage. It names the family and the tool that owns it; do not retry the same " +
                "call."),
            new ErrorTypeSpec(
                "VALIDATION_FAILED",
                "featureName missing, no replacement reference supplied, or edge and face/plane replacements " +
                "sent in one call.",
                "Send featureName plus exactly one replacement: planeName, facePid/faceSelector, or " +
                "edgePids/edgeSelector."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "SolidWorks accepted the change and the feature still reads back on its old reference.",
                "Report what it reads back. Do NOT retry with emit_solidworks_macro."),
            new ErrorTypeSpec(
                "ERROR",
                "SolidWorks refused the change (ChangeSketchPlane or ModifyDefinition returned false), or a COM exception.",
                "Report it. The new reference is probably not usable for this feature — pick another."),
        ],
        InputSchema = new
        {
            type = "object",
            description =
                "featureName plus exactly one replacement reference: planeName or facePid/faceSelector for a " +
                "sketch, facePid/faceSelector for an extrude end face, edgePids/edgeSelector for a fillet.",
            properties = new
            {
                featureName = new
                {
                    type = "string",
                    description =
                        "Exact name of the feature to re-point, as get_whats_wrong or list_features returns it " +
                        "(e.g. 'Sketch2', 'Cut-Extrude1', 'Fillet1').",
                },
                reference = new
                {
                    type = "string",
                    @enum = new[] { "sketch_plane", "extrude_end_face", "fillet_edges" },
                    description =
                        "Optional assertion about what is being replaced. The feature decides on its own when " +
                        "this is omitted; supplying it turns a wrong guess into a refusal instead of a repair of " +
                        "something else.",
                },
                planeName = new
                {
                    type = "string",
                    description =
                        "Sketch plane only: 'front'/'top'/'right', or the exact name of a reference plane from " +
                        "list_features(typeFilter='plane').",
                },
                facePid = new
                {
                    type = "string",
                    description =
                        "A face reference from locate_face / get_features_bulk: the sketch's new plane, or the " +
                        "extrude's new end face. Copy it exactly as returned.",
                },
                faceSelector = new
                {
                    type = "string",
                    description =
                        "Names the new face without a probe call, resolved at use time so it cannot go stale. " +
                        "One of front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, " +
                        "outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper.",
                },
                edgePids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description =
                        "Fillet edges only: the complete new edge list from locate_edge / get_body_topology. " +
                        "This REPLACES the fillet's edges rather than adding to them.",
                },
                edgeSelector = new
                {
                    type = "string",
                    description =
                        "Fillet edges only: names the new edge list without a probe call, same grammar as " +
                        "create_fillet's edgeSelector (e.g. 'all sharp', 'all top'). Replaces the whole list.",
                },
                forward = new
                {
                    type = "boolean",
                    description =
                        "Extrude end face only: true (default) for direction 1, false for direction 2.",
                },
                componentPath = new
                {
                    type = "string",
                    description =
                        "Assembly only: the component instance name (e.g. 'Housing-1'), from list_components. " +
                        "Omit for a Part.",
                },
            },
            required = new[] { "featureName" },
        },
    };
}
