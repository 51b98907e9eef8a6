/*
 * Defines the create_mirror_feature tool contract as static data and performs no mirroring. The
 * contract carries the guidance a caller uses to choose this tool over mirror_component, the
 * preconditions, guarantees, output shape, error codes and usage notes, and a JSON input schema
 * written as an anonymous object. The schema requires mirrorPlaneName and featureNames and leaves
 * geometryPattern, mirrorBodies and componentPath optional. Setting mirrorBodies switches
 * featureNames from feature names to body names taken from list_bodies.
 */
using System.Diagnostics.CodeAnalysis;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.MirrorFeature;

/// <summary>
/// Holds a single static readonly contract that is built once during type initialization and then
/// shared by every reader. RequiresSelection is false because the plane and the seed features
/// arrive by name in the input rather than from a prior selection. mirrorPlaneName serves as both
/// the primary entity field and the only identity field. Each ErrorTypes entry pairs an error code
/// with the condition that raises it and the recovery step to relay. Composition is a $$ raw
/// string, so any single braces in it stay literal, and each of its lines loses the indentation
/// that the closing quotes sit at.
/// </summary>
public static class MirrorFeatureContracts
{
    /// <summary>
    /// The suppression covers this one field initializer, including the anonymous-typed InputSchema
    /// object. Adding another contract field needs its own attribute, because the suppression does
    /// not carry over to other members.
    /// </summary>
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification = "InputSchema values are static metadata; trim safety comes from the explicit DynamicallyAccessedMembers annotation on NativeToolContract.InputSchema.")]
    public static readonly NativeToolContract CreateMirrorFeature = new()
    {
        UseWhen =
            "Use when the user asks to mirror or reflect FEATURES (extrudes, holes, ribs) " +
            "about a plane, inside a part's own geometry — with componentPath, inside THAT " +
            "component's part in an assembly. For an opposite-hand COMPONENT INSTANCE placed " +
            "at a mirrored location in an assembly, use mirror_component instead.",
        DocType = null,  // Works in Part or Assembly
        RequiresSelection = false,
        PrimaryEntityField = "mirrorPlaneName",
        EntityIdentityFields = ["mirrorPlaneName"],
        SelectionRequirement = "Mirror plane name and at least one seed feature name",
        StaticPreconditions =
        [
            "Seed feature must lie ENTIRELY ON ONE SIDE of the mirror plane: its sketch plane " +
            "must be OFFSET from, not coincident with, the mirror plane. A coincident sketch " +
            "plane returns success:true and builds wrong geometry."
        ],
        Guarantees =
        [
            "New Mirror feature appears in the feature tree immediately.",
            "featureName is returned for chaining (e.g. 'Mirror1')."
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new("PRECONDITION_FAILED", "mirrorPlaneName empty, featureNames empty, or assembly without componentPath", "Relay userFacingMessage to user. Retry with corrected fields."),
            new("SILENT_FAILURE", "InsertMirrorFeature2 returned null — mirror plane may intersect the feature geometry, selection marks may be wrong (features=1, plane=2), or a feature name was not found in context.", "Verify plane and feature names with list_features. Confirm the plane does not intersect the feature body."),
            new("ERROR", "Plane or feature not found by name, or unexpected COM exception", "Report to user. If \"Feature(s) not found\" names bodies from list_bodies, retry with mirrorBodies=true.")
        ],
        UsageNotes =
        [
            "Calling this tool twice produces a second Mirror feature — it is NOT idempotent.",
            "Verify from a view PERPENDICULAR to the mirror axis. A view looking ALONG that axis hides the far copy behind the near one — a single visible face from that direction is correct for a symmetric part and is NOT a mirror failure. Do not revert on it; check the view that shows both features side-by-side."
        ],
        Composition =
            $$"""
            create_hole_wizard → create_mirror_feature to mirror the hole about a plane.
            Profile change on a mirrored part: prefer sketch_set_dimension/sketch_move_entities on the seed sketch so the
            mirror regenerates. To replace the seed instead, delete the Mirror feature first, recreate the seed, then
            create_mirror_feature again.

            MERGE RULE — bodies merge only when they VOLUMETRICALLY INTERSECT. Two bodies that share a face but have zero
            volume in common stay SEPARATE: the merge silently fails and mirror returns code 1. For a seed feature
            extruded from an END FACE of an existing body:
              • one-direction extrusion outward → new body sits OUTSIDE, touching at the face boundary only → separate → mirror fails;
              • endCondition='midPlane' centred on the end face → half the depth extends inward INTO the existing body → overlap → merge ✓;
              • or sketch on a plane set INSIDE the existing body (offsetMm < the body half-length) so the extrusion overlaps from the start.
            Applies to any shape — disc on shaft, flange on pipe, cap on cylinder, knob on plate. Reason from the actual body
            extents (get_feature_details) to ensure at least partial overlap.
            """,
        RoutingHints =
        [
            "The thing being mirrored is a component INSTANCE — an opposite-hand copy placed and " +
            "mated in the assembly → mirror_component. create_mirror_feature would edit the " +
            "source part instead of placing an instance. If mirror_component is absent from your " +
            "tool list it is gated off for this session: report that rather than substituting this tool."
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                mirrorPlaneName = new { type = "string", description = "Plane to mirror about. Standard: \"Right Plane\", \"Top Plane\", \"Front Plane\". Reference plane: exact name from list_features." },
                featureNames = new { type = "array", items = new { type = "string" }, description = "Features to mirror, at least one. Exact names from list_features or a prior create_* result. Accepts a single string or an array — pass [\"Boss-Extrude1\"], not the string \"[\\\"Boss-Extrude1\\\"]\"." },
                geometryPattern = new { type = "boolean", description = "False (default) = full feature recompute, preserves the parametric link. True = geometry-only pattern (faster, no parametric link)." },
                mirrorBodies = new { type = "boolean", description = "False (default) = mirror FEATURES into the existing body, which cannot place a copy that lands in empty space. True = mirror SEPARATE solid BODIES about the plane as new independent bodies. Only for a brief that asks for ONE part file holding several bodies; a product of separate parts is built as part files inserted into an assembly. With this set, featureNames carries BODY names from list_bodies, NOT feature names. Mirroring bodies raises the solid-body count and never merges, which is the correct outcome here." },
                componentPath = new { type = "string", description = "Optional. Component instance name in an assembly (e.g. \"Shaft-1\"). Required when the active document is an Assembly." }
            },
            required = new[] { "mirrorPlaneName", "featureNames" }
        }
    };
}
