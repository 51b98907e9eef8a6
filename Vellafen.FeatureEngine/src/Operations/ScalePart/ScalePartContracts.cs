/*
 * Declares, as one static tool contract, the text and schema that describe scale_part to a calling
 * model. It covers when to use the tool, how to name the target component, preconditions,
 * guarantees, result shape, error codes, usage notes, routing hints and the JSON input schema.
 * ScalePartFeatureTool returns this same instance from its Contract property. The validation and
 * precondition codes in it match results the executor builds itself. ValidateSpec returns
 * ValidationFailed for a non-positive factor, CheckPreconditions fails on a missing document or
 * component path, and ExecuteCore returns SilentFailure for a null feature and Error for a thrown
 * exception.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using System.Text.Json;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.ScalePart;

/// <summary>
/// Pure-data contracts for the scale_part tool.
///
/// scale_part scales all dimensions of a part by one uniform factor, about the
/// body centroid (the default; the body does not translate) or the part origin
/// (the body may shift). In an assembly the target component is named by
/// componentPath.
///
/// Spec fields:
///   scaleFactor (required, number > 0): uniform scale factor.
///   componentPath (string): component instance name; required in an assembly.
///   centroidType (optional, "centroid" | "origin"): the scale origin.
/// </summary>
public static class ScalePartContracts
{
    public static readonly NativeToolContract ScalePart = new()
    {
        // -------------------------------------------------------------------
        // 1. UseWhen — semantic trigger phrases
        // -------------------------------------------------------------------
        UseWhen =
            "Use this tool when the user wants to scale all dimensions of a part by a " +
            "uniform factor — phrases like \"scale the part by 2x\", \"double the size\", " +
            "\"make everything twice as big\", \"scale by 0.5\", \"halve all dimensions\", " +
            "\"scale the selected component\". " +
            "Works on both Part documents and component parts selected in an Assembly. " +
            "In assembly context, pass 'componentPath' from get_selection.",

        DocType = null,

        // -------------------------------------------------------------------
        // 2. RequiresSelection — NO selection required in the old sense.
        //    Entity disambiguation is via PrimaryEntityField='componentPath'
        //    (assembly context) or nothing (part context).
        // -------------------------------------------------------------------
        RequiresSelection = false,

        PrimaryEntityField = "componentPath",
        EntityIdentityFields = ["componentPath"],
        EntityResolutionHint =
            "• In an assembly: call get_selection() first to get componentPath (e.g. 'Connecting Rod (1)-6').\n" +
            "• In a part document: componentPath is not needed.",

        // -------------------------------------------------------------------
        // 4. Preconditions
        // -------------------------------------------------------------------
        StaticPreconditions =
        [
            "scaleFactor is required and must be positive (e.g. 2.0 = 2x, 0.5 = halve).",
            "In assembly context, componentPath is required — use get_selection() to find it.",
            "The component or part must not be read-only.",
            "IMPORTANT: this adds a Scale feature to the part's feature tree. " +
            "The original sketch dimension values are NOT changed — the scale is applied " +
            "geometrically on top. The user can delete or suppress the Scale feature to revert.",
        ],

        // -------------------------------------------------------------------
        // 5. Guarantees
        // -------------------------------------------------------------------
        Guarantees =
        [
            "A Scale feature is added to the target part's feature tree.",
            "The scale is uniform (X = Y = Z = scaleFactor).",
            "Default centroid: body centroid (model does not translate if centred at origin).",
            "EditRebuild3 is called automatically — do NOT call rebuild separately.",
        ],

        // -------------------------------------------------------------------
        // 6. OutputShape
        // -------------------------------------------------------------------
        OutputShape =
            "{ success: bool, featureName: string (Scale feature name), " +
            "featureCountDelta: 1, userFacingMessage: string, " +
            "durationMs: int }",

        // -------------------------------------------------------------------
        // 7. ErrorTypes
        // -------------------------------------------------------------------
        ErrorTypes =
        [
            new ErrorTypeSpec(
                Code: "VALIDATION_FAILED",
                Meaning: "scaleFactor missing, zero, or out of range.",
                AgentGuidance: "Provide a positive scaleFactor (e.g. 2.0 for 2x). Retry."
            ),

            new ErrorTypeSpec(
                Code: "PRECONDITION_FAILED",
                Meaning: "No document open; assembly context without componentPath; component is read-only.",
                AgentGuidance: "In assembly context, call get_selection() to find componentPath, then retry."
            ),

            new ErrorTypeSpec(
                Code: "SILENT_FAILURE",
                Meaning: "InsertScale returned null — SolidWorks rejected the scale operation. " +
                      "This can happen if the part has no solid bodies.",
                AgentGuidance: "Open the part directly and check it has at least one solid body, then retry."
            ),

            new ErrorTypeSpec(
                Code: "EXECUTION_ERROR",
                Meaning: "Unexpected COM exception during InsertScale or EditPart2.",
                AgentGuidance: "Check the audit log. Try opening the part directly and retrying."
            ),
        ],

        // -------------------------------------------------------------------
        // 8. UsageNotes
        // -------------------------------------------------------------------
        UsageNotes =
        [
            "WORKFLOW in assembly: call get_selection() → read componentPath → call scale_part(scaleFactor=2, componentPath=...).",
            "WORKFLOW in part: just call scale_part(scaleFactor=2).",
            "scaleFactor=2.0 = 2x (double). scaleFactor=0.5 = halve. scaleFactor=1.5 = 50% larger.",
            "Also accepts 'by=2', 'multiplier=2', 'factor=2', 'x=2', 'times=2', 'scale=2'.",
            "The Scale feature is NON-DESTRUCTIVE — it adds a reversible feature to the tree. " +
            "Dimension annotations in the sketch still show original values. To lock dimensions " +
            "permanently, the user would need to rebuild the sketch at the new scale instead.",
            "centroidType defaults to 'centroid' (centre of body bounding box). " +
            "Use 'origin' if the geometry must stay anchored to the part origin for assembly mates."
        ],

        // -------------------------------------------------------------------
        // 9. RoutingHints
        // -------------------------------------------------------------------
        RoutingHints =
        [
            "Scaling a component inside an assembly → pass componentPath from get_selection.",
            "A non-uniform scale (different X/Y/Z factors) is not supported. Say so, or reach the intent parametrically with set_dimension on the driving dimensions.",
        ],

        // -------------------------------------------------------------------
        // 10. InputSchema
        // -------------------------------------------------------------------
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                scaleFactor = new
                {
                    type = "number",
                    description =
                        "Uniform scale factor. 2.0 = double all dimensions. "                         + "0.5 = halve. 1.5 = 50% larger. Must be > 0. Required."
                },
                componentPath = new
                {
                    type = "string",
                    description =
                        "Component instance name in an assembly (e.g. 'Connecting Rod (1)-6'). " +
                        "Required when the active document is an Assembly. Use get_selection() to retrieve this."
                },
                centroidType = new
                {
                    type = "string",
                    @enum = new[] { "centroid", "origin" },
                    description =
                        "'centroid' = scale about body centroid (default, no translation). " +
                        "'origin' = scale about part origin (body may shift)."
                }
            },
            required = new[] { "scaleFactor" }
        }
    };
}
