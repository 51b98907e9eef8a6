/*
 * Declares the contract for the sketch-convert tool as data. It holds plain-text guidance on when
 * to use the tool and how to name its entities, along with its preconditions, guarantees and
 * output shape. It also holds an input schema built from nested anonymous objects. The class
 * contains no logic, and its error types are shared with SketchEditContract.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchConvert;

/// <summary>
/// Holds one read-only contract instance, which is built once when the class is first used.
/// </summary>
public static class SketchConvertContracts
{
    /// <summary>
    /// RequiresSelection is false and the schema marks no property as required. So the either/or
    /// rules between sketchName, sketchPid, openOnFacePid, edgePids and facePid exist only as text
    /// in StaticPreconditions. The true defaults for chain and innerLoops are likewise stated only
    /// in their descriptions, and nothing here supplies them. The schema's type and description
    /// keys are lowercase anonymous-member names, so they keep those names as written.
    /// </summary>
    public static readonly NativeToolContract SketchConvert = new()
    {
        UseWhen =
            "Convert/project model edges or a face boundary into a sketch (Convert Entities / Use Edge). "
            + "Use to reference existing 3D edges on a sketch plane, or project a planar face boundary.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "edgePids",
        EntityIdentityFields = new[] { "edgePids" },
        EntityResolutionHint =
            "• Existing sketch: sketchName + edgePids[] from get_body_topology / get_selection.\n"
            + "• Face boundary: sketchName + facePid (locate_face).\n"
            + "• New sketch on face: openOnFacePid — opens sketch on face and projects boundary.",
        StaticPreconditions = new[]
        {
            "Either sketchName/sketchPid OR openOnFacePid.",
            "At least one of: edgePids[], facePid, or openOnFacePid (face boundary auto-convert).",
            "Part document required for openOnFacePid.",
        },
        Guarantees = new[]
        {
            "A face boundary comes across whole — every loop, every edge — or the call fails; "
                + "a partial projection is never reported as success.",
            "Edge selection via edgePids (deterministic PID resolution).",
        },
        RoutingHints = new[]
        {
            "The edges belong to a face you are about to sketch on → create_sketch on that face, "
                + "then convert with facePid.",
        },
        OutputShape =
            "{ success, featureName (the edited sketch), featureCountDelta: 0 "
            + "(edits geometry in the sketch, adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = SketchEditContract.ErrorTypes,
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new { type = "string", description = "Existing sketch to edit." },
                sketchPid = new
                {
                    type = "string",
                    description = "Base64 PID of the sketch, from get_sketch_introspection. Use when the name is ambiguous.",
                },
                openOnFacePid = new { type = "string", description = "Open NEW sketch on this face and convert boundary (Part only)." },
                edgePids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "3D edge PIDs to project into sketch.",
                },
                facePid = new { type = "string", description = "Face PID — projects face boundary via SketchUseEdge3." },
                chain = new { type = "boolean", description = "Chain tangent edges for face projection. Default true." },
                innerLoops = new { type = "boolean", description = "Include inner loops. Default true." },
            },
        },
    };
}
