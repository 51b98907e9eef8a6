/*
 * Describes the add_sketch_relation tool to its callers as one static contract. It covers when to
 * use the tool, how to obtain the entity PIDs, what the tool guarantees, each error code with its
 * remedy, and the input schema built as an anonymous object. The relationType enum and its arity
 * text come from SketchRelationCatalog, so the schema lists whatever relation names that catalog
 * defines.
 */
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Native-tool contracts and input schema for the <c>add_sketch_relation</c>
/// operator. The operator applies a geometric relation (constraint) between
/// one or more sketch entities through <c>IModelDoc2.SketchAddConstraints</c>.
/// </summary>
public static class SketchRelationContracts
{
    /// <summary>
    /// RequiresSelection is false and the required list is empty because omitting entityPids falls
    /// back to entities already selected in an open sketch. Both the sketch-target rule and the
    /// choice between relationType with entityPids and relations are stated only in descriptions.
    /// The schema itself enforces neither. Inside relations, each item does require relationType
    /// and entityPids. The @ prefix lets the property be named enum, a C# keyword. entityPids
    /// serves as both the primary and the identity field.
    /// </summary>
    public static readonly NativeToolContract AddSketchRelation = new()
    {
        UseWhen = "Add a geometric relation (constraint) between sketch entities to remove " +
                  "degrees of freedom so the profile does not deform when a vertex is dragged. " +
                  "Use AFTER a sketch exists (NOT during create_sketch); to fully define a whole " +
                  "sketch in one call, prefer fully_define_sketch.",
        RequiresSelection = false,
        PrimaryEntityField = "entityPids",
        EntityIdentityFields = new[] { "entityPids" },
        EntityResolutionHint =
            "1. list_features() → sketchName.\n" +
            "2. get_sketch_introspection(sketchName=...) → segments[].pid / points[].pid " +
            "for the entities to relate.\n" +
            "3. add_sketch_relation(sketchName=..., relationType='parallel', entityPids=[pidA, pidB]).",
        Guarantees = new[]
        {
            "Selects the entities by PID (no guessing), applies IModelDoc2.SketchAddConstraints, " +
            "then verifies the solver did not reject the relation before exiting sketch edit mode.",
            "A batched relations[] call verifies the relation-count delta per entry and names the failing entry.",
            "featureCountDelta = 0 (modifies sketch constraints in place).",
            "A redundant relation that over-defines the sketch succeeds with a warning.",
        },
        AfterSuccess = "If the plan has more steps, continue to the next native step.",
        AfterFailure = "Read userFacingMessage.",
        OutputShape = "{ success, featureName, featureCountDelta: 0, userFacingMessage, warnings }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("VALIDATION_FAILED", "Missing/unknown relationType, or missing sketch target.",
                "Use a valid relationType (see the allowlist in the message) and pass sketchName."),
            new ErrorTypeSpec("PRECONDITION_FAILED", "Sketch not found; entityPids could not be resolved; nothing selected; the relation made the sketch unsolvable.",
                "Refresh PIDs via get_sketch_introspection, choose different entities, or revert_last_step, then retry once."),
            new ErrorTypeSpec("ERROR", "SketchAddConstraints threw, or an unexpected COM exception occurred.",
                "Report to user."),
        },
        DocType = null,
        Composition =
            "create_sketch → add_sketch_relation (lock specific relationships) and/or " +
            "sketch_set_dimension (add driving dimensions) → fully defined, hand-editable " +
            "profile → create_boss_extrude / create_cut_extrude.",
        InputSchema = new
        {
            type = "object",
            description = "A sketch target is required: sketchName or sketchPid. " +
                          "Pass either relationType with entityPids, or relations — never both.",
            properties = new
            {
                sketchName = new { type = "string", description = "Sketch feature name (e.g. 'Sketch1')." },
                sketchPid = new { type = "string", description = "Optional sketch feature PID instead of sketchName." },
                relationType = new
                {
                    type = "string",
                    @enum = SketchRelationCatalog.WireNames,
                    description = $"The geometric relation to apply, and how many entityPids it takes. {SketchRelationCatalog.ArityGuidance}"
                },
                entityPids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "PIDs of the sketch segments/points the relation applies to. " +
                                  "Omit to use the entities already selected in the open sketch."
                },
                relations = new
                {
                    type = "array",
                    items = new
                    {
                        type = "object",
                        properties = new
                        {
                            relationType = new { type = "string", description = "One relation from the allowlist above." },
                            entityPids = new
                            {
                                type = "array",
                                items = new { type = "string" },
                                description = "PIDs this relation applies to."
                            },
                        },
                        required = new[] { "relationType", "entityPids" }
                    },
                    description = "Batch form: several relations on one sketch in a SINGLE sketch-edit session, " +
                                  "atomically — if any relation fails or breaks the solve, none is kept."
                }
            },
            required = new string[0]
        }
    };
}
