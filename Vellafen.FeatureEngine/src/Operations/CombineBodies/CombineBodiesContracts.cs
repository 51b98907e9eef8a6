/*
 * Describes the combine_bodies tool as data rather than logic: one static contract instance holds
 * the usage guidance, the part-document requirement, the stated preconditions and guarantees,
 * three error categories with their remedies, routing hints to neighbouring tools, and an input
 * schema for the three parameters. Nothing in this file runs a boolean or checks an argument, so
 * editing these strings changes what callers are told, not what the engine does. The schema is
 * built from nested anonymous objects whose property names mirror schema keywords such as type,
 * properties and items.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.CombineBodies;

/// <summary>
/// The contract sits in a static readonly field, so it is created once when this type is
/// initialised and the field cannot be pointed at another instance afterwards.
/// </summary>
public static class CombineBodiesContracts
{
    public static readonly NativeToolContract CombineBodies = new()
    {
        UseWhen = "Boolean-combine the solid bodies of a multi-body part. Primary use: a part meant to be ONE component with solidBodyCount > 1 cannot be manufactured and its mass and centre of gravity describe separate solids — operation='add' fuses them.",
        DocType = swDocumentTypes_e.swDocPART,
        RequiresSelection = false,
        PrimaryEntityField = "mainBodyName",
        EntityIdentityFields = ["mainBodyName"],
        EntityResolutionHint = "• Body names come from list_bodies (bodies[].name) — never invent them.\n• add: omit both names to fuse EVERY solid body.",
        StaticPreconditions =
        [
            "Part document with at least 2 solid bodies.",
            "The bodies must OVERLAP IN VOLUME — for all three operations. Touching only at a face, edge or point is refused (it would make a non-manifold solid), and disjoint bodies are refused by name. get_body_topology reports each body box.",
        ],
        Guarantees =
        [
            "Creates ONE parametric feature named Combine<n> / Subtract<n> / Common<n> that consumes its own inputs. No separate delete-body feature is left behind.",
            "Consumed tool bodies leave the body list.",
            "The result regenerates with its sources, so later edits to the source features flow through it.",
            "The operation is atomic: if any body in the set cannot be combined, no feature is created and the part is left exactly as it was.",
        ],
        AfterSuccess = "solidBodyCount is MEASURED from the part after the combine, not asserted: after operation='add' on a part meant to be one component it must be 1. If it is still >1 the bodies did not touch and a fuse is not possible — say so rather than repeating the call.",
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, solidBodyCount: int, bodiesConsumed: int, createdFeatures: string[], warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "Fewer than 2 solid bodies, or a named body does not exist in the part.",
                "A single-body part needs no combine; otherwise re-read list_bodies for the current names."),
            new ErrorTypeSpec(
                "VALIDATION_FAILED",
                "subtract/common without mainBodyName, or mainBodyName also listed as a tool body.",
                "Supply mainBodyName and keep it out of toolBodyNames."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "SolidWorks refused the boolean. The message names the specific reason and the bodies involved.",
                "Move or extend the bodies until they intersect, or accept a multi-body part. Retrying with a different operation will NOT help."),
        ],
        RoutingHints =
        [
            "Removing a whole body the model should not have → delete_feature on the feature that made it, not a subtract.",
            "Cutting with a SKETCH profile → create_cut_extrude. combine_bodies cuts with a BODY.",
        ],
        Composition = "Repair chain: list_bodies or get_mass_properties reports solidBodyCount > 1 → combine_bodies(operation='add').\nCutter chain: build the cutting shape as its own body (create_boss_extrude with merge=false) → combine_bodies(operation='subtract', mainBodyName=<part>, toolBodyNames=[<cutter>]).",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                operation = new
                {
                    type = "string",
                    @enum = new[] { "add", "subtract", "common" },
                    description = "add = union all bodies (default). subtract = cut mainBody with toolBodies. common = keep only the shared volume.",
                },
                mainBodyName = new
                {
                    type = "string",
                    description = "Body KEPT and modified. Required for subtract and common; ignored for add.",
                },
                toolBodyNames = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Bodies consumed by the operation. Omit to use every other solid body in the part.",
                },
            },
        },
    };
}
