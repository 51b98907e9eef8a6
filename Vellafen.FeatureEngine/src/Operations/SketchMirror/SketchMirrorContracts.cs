/*
 * Declares the tool contract for sketch_mirror_entities: when to use it, how entities are
 * identified, its preconditions, output shape and input JSON schema. RequiresSelection is false
 * and DocType is null because the executor selects segments by PID itself and checks the document
 * type in its own preconditions. Error types are shared with the other sketch-edit tools through
 * SketchEditContract.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchMirror;

public static class SketchMirrorContracts
{
    /// <summary>
    /// The centerline PID is the primary identity field. The static preconditions describe the mark
    /// values (2 for the axis, 1 for the entities), which SketchMirrorExecutor applies when it
    /// selects, so callers never pass marks.
    /// </summary>
    public static readonly NativeToolContract SketchMirror = new()
    {
        UseWhen =
            "Mirror sketch entities about a construction centerline in an existing sketch (Mirror Entities). " +
            "NOT the same as create_mirror_feature (3D feature mirror).",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "centerlineSegmentPid",
        EntityIdentityFields = new[] { "centerlineSegmentPid" },
        EntityResolutionHint = "get_sketch_introspection → centerline construction segment PID + entity segment PIDs to mirror.",
        StaticPreconditions = new[]
        {
            "centerlineSegmentPid: construction centerline segment (mirror axis).",
            "entitySegmentPids: one or more segments to mirror.",
            "SolidWorks requires centerline mark=2, entities mark=1 — handled internally.",
        },
        Guarantees = new[] { "Deterministic PID selection; IModelDoc2.SketchMirror." },
        OutputShape = "{ success, featureName (the edited sketch), featureCountDelta: 0 (edits geometry in the sketch, adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = SketchEditContract.ErrorTypes,
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new
                {
                    type = "string",
                    description = "Name of the sketch holding the entities, from list_features or get_sketch_introspection. Either sketchName or sketchPid identifies it.",
                },
                sketchPid = new
                {
                    type = "string",
                    description = "Base64 PID of the sketch, from get_sketch_introspection. Use when the name is ambiguous.",
                },
                centerlineSegmentPid = new
                {
                    type = "string",
                    description = "Construction centerline segment PID (mirror axis).",
                },
                entitySegmentPids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Segments to mirror.",
                },
            },
            required = new[] { "sketchName", "centerlineSegmentPid", "entitySegmentPids" },
        },
    };
}
