/*
 * Describes the sketch_trim_power tool to its callers: when to use it, the fields each mode needs,
 * what it guarantees, when to route to sketch_trim_corner, the result shape, and an input schema
 * in JSON-Schema style built from nested dictionaries. Nothing here runs. The input normalizer
 * reads the same field names, accepts more aliases such as pid and xMm, and converts the
 * millimetre picks to metres. ErrorTypes comes from the shared SketchEditContract through the
 * static import.
 */
using Vellafen.FeatureEngine.Dispatch;
using static Vellafen.FeatureEngine.Operations.Shared.SketchEditContract;

namespace Vellafen.FeatureEngine.Operations.SketchTrimPower;

/// <summary>
/// Contracts for <c>sketch_trim_power</c> — the Trim PropertyManager power-trim modes
/// (closest, entity, two-entity, inside/outside boundary) beyond sketch_trim_corner.
/// </summary>
public static class SketchTrimPowerContracts
{
    /// <summary>
    /// The schema requires only trims at the top level and only mode in each entry. sketchName and
    /// sketchPid are both optional here, and the normalizer checks the pair through
    /// ValidateSketchTarget. The fields each mode needs appear only in the precondition text, not
    /// as schema rules. Adding a mode therefore touches the mode enum, the mode description, the
    /// preconditions and the normalizer's ParseMode together. RequiresSelection is false, so the
    /// sketch is named by name or PID rather than taken from the current selection.
    /// </summary>
    public static readonly NativeToolContract SketchTrimPower = new()
    {
        UseWhen =
            "Trim sketch entities using any Trim PropertyManager power-trim mode: closest, entity " +
            "point, two-entity, batch entities, trim inside boundary, trim outside boundary.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "trims",
        EntityResolutionHint =
            "get_sketch_introspection → segment PIDs plus geometry (startMm, endMm, centerMm, " +
            "radiusMm, intersectionPointsMm). Agent must choose mode and pickXMm/pickYMm on the portion " +
            "to REMOVE — same as clicking in SW Trim. Never place picks on intersectionPointsMm (ambiguous; trims wrong side).",
        StaticPreconditions = new[]
        {
            "Each trim: explicit mode matching swSketchTrimChoice_e.",
            "closest/entityPoint: segmentPid + pickXMm/pickYMm on portion to remove.",
            "Each trims[] entry is applied IN ORDER as its own SketchTrim call; closest picks keep " +
                "their pick coordinates and are never merged into an entities batch (merging would send 0,0,0 and cut the wrong side).",
            "twoEntities: segmentPid + boundarySegmentPid + pickXMm/pickYMm + boundaryPickXMm/boundaryPickYMm.",
            "entities: segments[] with { segmentPid, pickXMm, pickYMm } per segment; one SketchTrim(entities) call.",
            "inside/outside: boundarySegmentPids[2] + segmentPids[] (segments crossing the boundary).",
            "Re-run get_sketch_introspection after trims that split or delete segments.",
        },
        Guarantees = new[]
        {
            "Full swSketchTrimChoice_e power-trim coverage (except corner → sketch_trim_corner).",
            "Pick-based modes: SelectByID2('', SKETCHSEGMENT, pick) then SketchTrim(mode) — same as SW UI.",
            "entities mode: multi-select at picks, single SketchTrim(swSketchTrimEntities, 0,0,0).",
            "Pick points resolved via ICurve.GetClosestPointOn from agent-supplied coordinates.",
            "Picks that resolve to segment intersections are rejected before SketchTrim runs.",
            "Success requires verified geometry change on watched segments or segment count.",
        },
        RoutingHints = new[]
        {
            "Trimming two lines back to a shared corner → sketch_trim_corner.",
        },
        OutputShape = "{ success, featureName (the edited sketch), featureCountDelta: 0 (edits geometry in the sketch, adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = ErrorTypes,
        InputSchema = new Dictionary<string, object?>
        {
            ["type"] = "object",
            ["properties"] = new Dictionary<string, object?>
            {
                ["sketchName"] = new Dictionary<string, object?> { ["type"] = "string",
                    ["description"] = "Name of the sketch to trim in, from get_sketch_introspection or the sketch this turn created. Either sketchName or sketchPid identifies the sketch." },
                ["sketchPid"] = new Dictionary<string, object?> { ["type"] = "string",
                    ["description"] = "Base64 PID of the sketch to trim in, from get_sketch_introspection. Use instead of sketchName when the name is ambiguous." },
                ["trims"] = new Dictionary<string, object?>
                {
                    ["type"] = "array",
                    ["items"] = new Dictionary<string, object?>
                    {
                        ["type"] = "object",
                        ["properties"] = new Dictionary<string, object?>
                        {
                            ["mode"] = new Dictionary<string, object?>
                            {
                                ["type"] = "string",
                                ["enum"] = new[]
                                {
                                    "closest", "entityPoint", "twoEntities", "entities", "inside", "outside",
                                },
                                ["description"] =
                                    "closest: one segment, one pick on the portion to REMOVE — the default " +
                                    "for trimming an overhang back to the nearest intersection. " +
                                    "entityPoint: trim up to a named point. twoEntities: two segments " +
                                    "trimmed against each other. entities: several segments in ONE call, " +
                                    "one segments[] entry each — preferred for N overlapping circles. " +
                                    "inside/outside: remove what falls between (or beyond) a two-segment boundary.",
                            },
                            ["segmentPid"] = new Dictionary<string, object?> { ["type"] = "string",
                                ["description"] = "Base64 PID of the segment to trim, from get_sketch_introspection segments[]." },
                            ["boundarySegmentPid"] = new Dictionary<string, object?> { ["type"] = "string",
                                ["description"] = "Base64 PID of the segment that bounds the trim (twoEntities mode) — the segment the cut stops at, not the one removed." },
                            ["boundarySegmentPids"] = new Dictionary<string, object?>
                            {
                                ["type"] = "array",
                                ["items"] = new Dictionary<string, object?> { ["type"] = "string" },
                                ["description"] = "Exactly two boundary segments for inside/outside.",
                            },
                            ["segmentPids"] = new Dictionary<string, object?>
                            {
                                ["type"] = "array",
                                ["items"] = new Dictionary<string, object?> { ["type"] = "string" },
                                ["description"] = "Segments to trim for inside/outside.",
                            },
                            ["segments"] = new Dictionary<string, object?>
                            {
                                ["type"] = "array",
                                ["description"] = "For mode entities: one entry per segment with pick.",
                                ["items"] = new Dictionary<string, object?>
                                {
                                    ["type"] = "object",
                                    ["properties"] = new Dictionary<string, object?>
                                    {
                                        ["segmentPid"] = new Dictionary<string, object?> { ["type"] = "string",
                                            ["description"] = "Base64 PID of the segment to trim, from get_sketch_introspection segments[]." },
                                        ["pickXMm"] = new Dictionary<string, object?> { ["type"] = "number",
                                            ["description"] = "X of a point ON THE PORTION TO REMOVE, in sketch-plane millimetres — the same point you would click in SolidWorks Trim. Picking the surviving side removes the wrong piece." },
                                        ["pickYMm"] = new Dictionary<string, object?> { ["type"] = "number",
                                            ["description"] = "Y of the point on the portion to remove — see pickXMm." },
                                        ["pickZMm"] = new Dictionary<string, object?> { ["type"] = "number",
                                            ["description"] = "Z of the point on the portion to remove; 0 for a 2D sketch." },
                                    },
                                    ["required"] = new[] { "sketchName", "segmentPid", "pickXMm", "pickYMm" },
                                },
                            },
                            ["pickXMm"] = new Dictionary<string, object?> { ["type"] = "number",
                                ["description"] = "X of a point ON THE PORTION TO REMOVE, in sketch-plane millimetres — the same point you would click in SolidWorks Trim. Picking the surviving side removes the wrong piece." },
                            ["pickYMm"] = new Dictionary<string, object?> { ["type"] = "number",
                                ["description"] = "Y of the point on the portion to remove — see pickXMm." },
                            ["pickZMm"] = new Dictionary<string, object?> { ["type"] = "number",
                                ["description"] = "Z of the point on the portion to remove; 0 for a 2D sketch." },
                            ["boundaryPickXMm"] = new Dictionary<string, object?> { ["type"] = "number",
                                ["description"] = "X of a point on the BOUNDARY segment (twoEntities mode), in sketch-plane millimetres." },
                            ["boundaryPickYMm"] = new Dictionary<string, object?> { ["type"] = "number",
                                ["description"] = "Y of the point on the boundary segment — see boundaryPickXMm." },
                            ["boundaryPickZMm"] = new Dictionary<string, object?> { ["type"] = "number",
                                ["description"] = "Z of the point on the boundary segment; 0 for a 2D sketch." },
                        },
                        ["required"] = new[] { "mode" },
                    },
                },
            },
            ["required"] = new[] { "trims" },
        },
    };
}
