using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchCopy;

/// <summary>
/// Authoritative wire contract for <c>sketch_copy_entities</c> — the copy/paste-in-place
/// counterpart to the sketch move/rotate tools.
/// </summary>
public static class SketchCopyContracts
{
    /// <summary>Authoritative <c>sketch_copy_entities</c> discovery and validation metadata.</summary>
    public static readonly NativeToolContract SketchCopy = new()
    {
        UseWhen = "Copy sketch entities to a new location while keeping the originals. Use when " +
                  "duplicating sketch geometry within the same sketch.",
        RequiresSelection = false,
        PrimaryEntityField = "segmentPids",
        EntityIdentityFields = ["segmentPids"],
        EntityResolutionHint = "get_sketch_introspection → segments[].pid; base/dest from startMm/endMm/centerMm.",
        StaticPreconditions =
        [
            "segmentPids[] required.",
            "destXMm/destYMm or deltaXMm/deltaYMm required for copy placement.",
            "IModelDocExtension.MoveOrCopy(copy=true, numCopies, ...) after selection.",
        ],
        Guarantees = ["Creates copy/copies at destination; originals remain."],
        AfterSuccess = "Copied segments have new PIDs; refresh sketch introspection only before " +
                       "a dependent step.",
        RoutingHints = ["Relocating rather than duplicating → sketch_move_entities.",
                        "A rotated duplicate → sketch_rotate_entities with copy=true."],
        OutputShape = "{ success, featureName (the edited sketch), featureCountDelta: 0 (edits geometry in the " +
                      "sketch, adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = SketchEditContract.ErrorTypes,
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new
                {
                    type = "string",
                    description = "Name of the sketch holding the entities, from list_features or " +
                                  "get_sketch_introspection. Either sketchName or sketchPid identifies it.",
                },
                segmentPids = new
                {
                    type = "array",
                    items = new { type = "string" },
                },
                numCopies =new { type = "integer", description = "Number of copies; default 1." },
                baseXMm = new { type = "number", description = "Base/pivot X in sketch-plane millimetres; default 0." },
                baseYMm = new { type = "number", description = "Base/pivot Y in sketch-plane millimetres; default 0." },
                destXMm = new { type = "number", description = "Destination X in sketch-plane millimetres." },
                destYMm = new { type = "number", description = "Destination Y in sketch-plane millimetres." },
                deltaXMm = new { type = "number", description = "Alternative to destXMm: X offset from the base point, in millimetres." },
                deltaYMm = new { type = "number", description = "Alternative to destYMm: Y offset from the base point, in millimetres." },
                keepRelations = new
                {
                    type = "boolean",
                    description = "Default true. Keep the sketch relations on the entities that are not " +
                                  "moving; false detaches them first.",
                },
            },
            required = new[] { "sketchName", "segmentPids" },
        },
    };
}
