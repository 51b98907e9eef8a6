/*
 * Describes the sketch_extend tool to callers as one static contract: when to use it, how to find
 * the segment to extend, which input fields it takes and what it promises. SketchExtendFeatureTool
 * exposes this object as its Contract. The executor and SketchExtendHelper carry out what the
 * Guarantees list says, in that order: resolve the segment by PID, select it at the pick point,
 * then extend. Everything here is descriptive data and does no checking of its own.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchExtend;

/// <summary>
/// Holds only the one shared contract for sketch_extend, read through
/// SketchExtendFeatureTool.Contract.
/// </summary>
public static class SketchExtendContracts
{
    /// <summary>
    /// Built once, when the type is initialized, and shared by every call. DocType is left null;
    /// the executor does its own Part or Assembly check instead. The pick point in the schema is in
    /// millimetres and is used only to choose which end of the segment is selected. The helper
    /// calls SketchExtend with zeros, so the pick never reaches the extend itself. ErrorTypes is
    /// reused from the shared sketch-edit contract, so this tool reports the same error codes as
    /// the other sketch-edit tools.
    /// </summary>
    public static readonly NativeToolContract SketchExtend = new NativeToolContract
    {
        UseWhen =
            "Extend a single sketch segment (line or arc) to meet the nearest boundary entity. " +
            "Use when one endpoint of a line or arc must be lengthened to reach another sketch entity. " +
            "Works for collinear lines, non-intersecting lines, and arcs.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "segmentPid",
        EntityIdentityFields = ["segmentPid"],
        EntityResolutionHint =
            "get_sketch_introspection → the segment PID of the line/arc to extend, plus the endpoint coordinates to pick near the end that should move.",
        StaticPreconditions =
        [
            "segmentPid required — the segment to extend.",
            "pickXMm / pickYMm required — a point just past the endpoint to extend (direction hint for selection).",
            "Extends the segment at the pick to the next boundary.",
            "pickXMm/pickYMm are NOT passed to SketchExtend — only used for selection (SW 2020 API).",
        ],
        Guarantees =
        [
            "Resolves segment by PID via GetObjectByPersistReference3.",
            "Selects the resolved entity before calling SketchExtend.",
            "Extends the endpoint nearest to the pick point toward the nearest intersecting boundary.",
            "Collinear lines are supported — SketchExtend handles them; sketch_trim_corner does not.",
        ],
        RoutingHints =
            ["Two NON-collinear lines that must meet at a corner → sketch_trim_corner. For a collinear gap it fails — retry sketch_extend with the pick past segments[].endMm toward the boundary instead."],
        OutputShape =
            "{ success, featureName (the edited sketch), featureCountDelta: 0 (edits geometry in the sketch, adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = SketchEditContract.ErrorTypes,
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new { type = "string", description = "Name of the sketch holding the entities, from list_features or get_sketch_introspection. Either sketchName or sketchPid identifies it." },
                sketchPid = new { type = "string", description = "Base64 PID of the sketch, from get_sketch_introspection. Use when the name is ambiguous." },
                segmentPid = new { type = "string", description = "PID of the line or arc segment to extend." },
                pickXMm = new { type = "number", description = "X coordinate (mm) near the endpoint to extend." },
                pickYMm = new { type = "number", description = "Y coordinate (mm) near the endpoint to extend." },
                pickZMm = new { type = "number", description = "Z coordinate (mm), defaults to 0 for 2D sketches." }
            },
            required = new[] { "sketchName", "segmentPid", "pickXMm", "pickYMm" }
        }
    };
}
