/*
 * Describes the sketch_trim_corner tool as one static, read-only contract. The free-text fields
 * tell a caller when to use the tool and when to route to sketch_extend for collinear lines. Other
 * fields list its preconditions and guarantees and describe its output. An input description
 * shaped like a JSON Schema object sits beside them. Error types are shared with
 * SketchEditContract, and the trim mode constant 1 quoted in the text matches the executor's
 * TrimCorner value.
 */
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchTrimCorner;

/// <summary>
/// Public contracts for sketch_trim_corner, which trims or extends two
/// non-collinear line segments of an existing sketch to meet at a corner.
/// </summary>
public static class SketchTrimCornerContracts
{
    /// <summary>
    /// These strings are guidance and perform no checks. RequiresSelection is false because the
    /// executor clears the selection and then selects both lines itself, each on its keep portion.
    /// featureCountDelta is 0 because the trim only moves geometry inside the edited sketch and
    /// adds no feature. The input schema is an anonymous object. Its required list names sketchName
    /// and both segment PIDs, while sketchPid and segmentPids are described as alternatives.
    /// </summary>
    public static readonly Dispatch.NativeToolContract SketchTrimCorner = new()
    {
        UseWhen = "Extend or trim two NON-COLLINEAR sketch segments to meet at a corner " +
                  "(Corner trim option). Use ONLY when two lines are angled and their " +
                  "extensions will converge to a single corner point. Do NOT use for " +
                  "collinear lines or any line that needs extending toward a parallel/collinear " +
                  "boundary — use sketch_extend instead.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "segmentPid1",
        EntityIdentityFields = new[] { "segmentPid1" },
        EntityResolutionHint =
            "get_sketch_introspection → two line segment PIDs that should meet at a corner.",
        StaticPreconditions = new[]
        {
            "segmentPid1 and segmentPid2 required — exactly two line segments.",
            "Uses SketchTrim(swSketchTrimCorner=1, 0, 0, 0) after selecting each line on the portion it keeps.",
        },
        Guarantees = new[]
        {
            "Deterministic two-segment corner trim/extend.",
            "Each line keeps the longer portion of itself; only the stub past the corner is trimmed away.",
        },
        RoutingHints = new[]
        {
            "Collinear lines, or one line reaching toward a boundary → sketch_extend. " +
            "This tool needs the two extensions to converge on a point and FAILS when they are collinear.",
        },
        OutputShape =
            "{ success, featureName (the edited sketch), featureCountDelta: 0 " +
            "(edits geometry in the sketch, adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = SketchEditContract.ErrorTypes,
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new { type = "string", description = "Name of the sketch holding the entities, from list_features or get_sketch_introspection. Either sketchName or sketchPid identifies it." },
                sketchPid  = new { type = "string", description = "Base64 PID of the sketch, from get_sketch_introspection. Use when the name is ambiguous." },
                segmentPid1 = new { type = "string", description = "First line segment PID." },
                segmentPid2 = new { type = "string", description = "Second line segment PID." },
                segmentPids = new { type = "array", items = new { type = "string" }, description = "Alternative: [pid1, pid2]." },
            },
            required = new[] { "sketchName", "segmentPid1", "segmentPid2" },
        },
    };
}
