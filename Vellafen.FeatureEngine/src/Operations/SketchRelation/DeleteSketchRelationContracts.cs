/*
 * Declares the published contract for the delete_sketch_relation tool as one static value with no
 * logic. It holds the guidance a caller reads to choose the tool, the two-step recipe for finding
 * relation indexes, the promises it makes, its error types, and the JSON shapes of its input and
 * reply. Nothing here reads or edits a sketch. The statements only describe the behaviour the tool
 * commits to. Several of them repeat the same limit or rule in different fields, so an edit to one
 * field usually needs matching edits in the others.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Holds only the contract instance; it has no state and no methods.
/// </summary>
public static class DeleteSketchRelationContracts
{
    /// <summary>
    /// Three fields state the limit of 32 indexes per call: the VALIDATION_FAILED text, the
    /// relationIndexes description and the first precondition. A change to the limit has to be made
    /// in all three. Deleting highest first keeps the remaining indexes valid within one call. With
    /// relationIndexes [1, 3], removing 3 first leaves index 1 on the same relation. Removing 1
    /// first would shift the old 3 to 2 and delete the wrong one. Across calls the list does
    /// renumber, which is why the hint and the schema both tell the caller to re-read. relationType
    /// is the guard that turns a stale index into TARGET_STALE instead of a wrong deletion.
    /// </summary>
    public static readonly NativeToolContract DeleteSketchRelation = new()
    {
        UseWhen =
            "Remove one or more geometric relations from a sketch — the way out of an OVER-DEFINED " +
            "sketch, and the repair for a broken or dangling relation check_references reports. " +
            "Use instead of deleting and redrawing the profile. Not for dimensions " +
            "(sketch_set_dimension) and not for adding (add_sketch_relation).",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "relationIndexes",
        EntityResolutionHint =
            "1. get_sketch_introspection(sketchName=...) → relations[].index / relationTypeName, "
            + "or check_references(name=...) → broken[].index / dangling[].index.\n"
            + "2. delete_sketch_relation(sketchName=..., relationIndexes=[3], relationType='Coincident').\n"
            + "Every removal renumbers relations[], so re-read before a second call.",
        Guarantees = new[]
        {
            "The index is a position in the SAME ISketchRelationManager.GetRelations(swAll) list "
            + "get_sketch_introspection publishes, so the two agree.",
            "relationType, when supplied, is compared against the relation actually at that index "
            + "BEFORE anything is deleted; a mismatch is TARGET_STALE and nothing is removed.",
            "Reports the sketch's solve status before and after, so the effect on over-definition "
            + "is visible.",
            "A relation SolidWorks owns and refuses to delete comes back as a warning naming it, "
            + "never as silent success.",
            "featureCountDelta = 0 (edits sketch constraints in place).",
        },
        AfterSuccess = "If the sketch is still over-defined, read relations[] again and remove the next one.",
        AfterFailure = "Read userFacingMessage.",
        OutputShape =
            "{ success, featureName, featureCountDelta: 0, userFacingMessage, warnings, "
            + "details: { removed, refused, relationCount, sketchStatus } }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("VALIDATION_FAILED",
                "Missing sketch target, missing or negative relationIndexes, or more than "
                + "32 indexes in one call.",
                "Pass sketchName plus the index values get_sketch_introspection publishes."),
            new ErrorTypeSpec("TARGET_STALE",
                "An index is past the end of the relation list, or the relation there is not the "
                + "relationType the call named — the list moved since it was read.",
                "Call get_sketch_introspection again and re-send the index it now reports."),
            new ErrorTypeSpec("SILENT_FAILURE",
                "The relation list could not be read, or SolidWorks refused every deletion.",
                "Report to user; the sketch is unchanged."),
            new ErrorTypeSpec("ERROR",
                "An unexpected COM exception occurred.",
                "Report to user."),
        },
        Composition =
            "fully_define_sketch / add_sketch_relation left the sketch over-defined → "
            + "get_sketch_introspection (read relations[]) → delete_sketch_relation → "
            + "fully defined profile.",
        InputSchema = new
        {
            type = "object",
            description =
                "A sketch target is required: sketchName or sketchPid. relationIndexes are positions "
                + "in the relations[] array get_sketch_introspection publishes for that sketch.",
            properties = new
            {
                sketchName = new
                {
                    type = "string",
                    description = "Sketch feature name (e.g. 'Sketch1').",
                },
                sketchPid = new
                {
                    type = "string",
                    description = "Optional sketch feature PID instead of sketchName.",
                },
                relationIndexes = new
                {
                    type = "array",
                    items = new { type = "integer" },
                    description =
                        "The relations[].index values to remove, from get_sketch_introspection or "
                        + "check_references. At most 32 per call; "
                        + "every removal renumbers the list, so re-read between calls.",
                },
                relationType = new
                {
                    type = "string",
                    description =
                        "Optional confirmation: the relationTypeName the read reported for that "
                        + "index (e.g. 'Coincident', 'Horizontal'). Supply it and the call is "
                        + "refused rather than removing a different relation if the list has moved.",
                },
            },
            required = new[] { "relationIndexes" },
        },
        StaticPreconditions = new[]
        {
            "sketchName/sketchPid and relationIndexes are required; indexes are non-negative, "
            + "at most 32, and need not be sorted or unique.",
            "relationType is optional; when given it must match the relation at each index at "
            + "execute time.",
            "Executes ISketchRelationMgr.DeleteRelation(swAll) for each index, highest first, and "
            + "re-reads the relation list to report what actually changed.",
        },
    };
}
