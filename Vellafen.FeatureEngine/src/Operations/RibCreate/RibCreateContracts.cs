/*
 * Declares the contract for the create_rib tool as one static NativeToolContract value. It covers
 * when to use the tool, its preconditions and guarantees, the output shape, the error types with
 * the action to take for each, and a JSON input schema whose only required field is thicknessMm.
 * Everything here is descriptive text and anonymous objects; the rib itself is built by the
 * executor that this contract documents.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.RibCreate;

/// <summary>
/// Contracts for the native <c>create_rib</c> tool — creates a rib feature
/// in a part, used for structural stiffeners / gussets.
/// </summary>
public static class RibCreateContracts
{
    /// <summary>
    /// DocType is null and RequiresSelection is false, so the contract names no document type and
    /// asks for no prior selection; the assembly case is handled only through the optional
    /// componentPath property and the PRECONDITION_FAILED entry. thicknessMm is the total wall
    /// thickness in millimetres, so isTwoSided=true with thicknessMm=4 puts 2 mm on each side of
    /// the sketch plane. The SILENT_FAILURE text tells the caller that both material and both
    /// thickness directions were already tried, so flipping reverseDirection cannot turn that
    /// failure into a success.
    /// </summary>
    public static readonly NativeToolContract CreateRib = new()
    {
        UseWhen =
            "Create a NEW rib feature — a structural stiffener or gusset — in a part.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "thicknessMm",
        EntityResolutionHint =
            "InsertRib adds material between the sketch profile and existing solid walls." +
            " Call create_rib directly; do not pre-judge the geometry from list_features.",
        StaticPreconditions = new[]
        {
            "A rib sketch (open-profile line/arc or closed contour on a plane" +
            " touching the body) must already exist as a top-level sketch feature.",
            "The part must be a solid body — ribs cannot be created on surface bodies.",
            "No sketch should be in active edit mode when calling create_rib.",
        },
        Guarantees = new[]
        {
            "Creates a new Rib feature in the part feature tree (featureCountDelta = 1).",
            "SolidWorks rebuilds the model automatically after creation.",
        },
        OutputShape =
            "{ success: bool, featureName: string, featureCountDelta: int, " +
            "warnings: string[], durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "Assembly doc without componentPath; sketch in edit mode.",
                "Relay userFacingMessage to user verbatim."),
            new ErrorTypeSpec("VALIDATION_FAILED",
                "thicknessMm missing, zero, or negative.",
                "Relay userFacingMessage. Provide thicknessMm > 0."),
            new ErrorTypeSpec("SILENT_FAILURE",
                "InsertRib (which returns void) built no rib. The tool MEASURES the profile" +
                " against the body and the message reports profileReach.reachesBody plus each" +
                " endpoint's distance (mm) to the nearest face: either the named endpoints that" +
                " miss a wall, or that the profile does reach and the geometry is cleared.",
                "Act on the measurement in userFacingMessage — never retry the same call." +
                " The executor already sweeps BOTH material directions and BOTH thickness" +
                " directions before it reports, so reverseDirection can never turn this failure" +
                " into a success. Endpoints reported off the face: fix the sketch so they land on" +
                " a wall. Profile reported as reaching: the body has no gap for a rib there —" +
                " report the measurement and build the stiffener with create_boss_extrude" +
                " instead, or STOP. Do not add walls or cuts the user did not ask for."),
            new ErrorTypeSpec("ERROR",
                "COM exception or unexpected failure.",
                "Report to user."),
        },
        UsageNotes = new[]
        {
            "SILENT_FAILURE names the measured cause in userFacingMessage." +
            " Never retry the same create_rib call: every direction was already tried inside it.",
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                thicknessMm = new
                {
                    type = "number",
                    description =
                        "TOTAL rib wall thickness in MILLIMETRES (e.g. 4 for 4 mm), never metres." +
                        " With isTwoSided=true it is still the total — half falls on each side" +
                        " of the sketch plane.",
                },
                isTwoSided = new
                {
                    type = "boolean",
                    description =
                        "True centers the wall on the sketch plane instead of biasing it to one" +
                        " side. It changes WHERE the material goes, not how much." +
                        " Default: false (one side only).",
                },
                reverseDirection = new
                {
                    type = "boolean",
                    description =
                        "Preferred side for the material relative to the sketch, when the rib" +
                        " builds but grows the wrong way. Default: false.",
                },
                isNormalToSketch = new
                {
                    type = "boolean",
                    description =
                        "True = extrude normal to sketch plane; False (default) = parallel to" +
                        " sketch plane (standard rib behaviour).",
                },
                sketchName = new
                {
                    type = "string",
                    description =
                        "Name of the rib sketch feature (e.g. 'Sketch2'). Optional — when omitted" +
                        " the executor uses the one free sketch in the tree, and refuses and lists" +
                        " them when several exist.",
                },
                componentPath = new
                {
                    type = "string",
                    description =
                        "Assembly only: component instance name from get_selection items[0].componentName.",
                },
            },
            required = new[] { "thicknessMm" },
        },
    };
}
