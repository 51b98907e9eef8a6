/*
 * Describes the sketch_chamfer tool as data: one static contract holding its usage guidance, how
 * to find the two segment identifiers, its preconditions, guarantees and result shape, and an
 * input schema built as an anonymous object in JSON Schema form. SketchChamferFeatureTool returns
 * this object as its Contract, so what is written here is what that tool publishes. Nothing in
 * this file runs beyond building the object once.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchChamfer;

/// <summary>
/// This is a contract for a separate in-sketch chamfer tool, and it shares its error types with the
/// sketch-edit contract.
/// </summary>
public static class SketchChamferContracts
{
    /// <summary>
    /// The minItems and maxItems of 2 on segmentPids repeat the exactly-two precondition, so both
    /// must change together. distance2Mm and angleDeg are both optional in the schema, and only the
    /// preconditions state the 45° angle used when angleDeg is left out. RequiresSelection is
    /// false; segments are named by PID instead, and the Guarantees describe that selection as
    /// deterministic.
    /// </summary>
    public static readonly NativeToolContract SketchChamfer = new()
    {
        UseWhen =
            "Apply an in-sketch chamfer (bevel) at the corner between two sketch segments. "
            + "Use on an EXISTING sketch — not during create_sketch. Do NOT use create_chamfer "
            + "(that is a 3D edge chamfer feature).",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "segmentPids",
        EntityIdentityFields = new[] { "segmentPids" },
        EntityResolutionHint =
            "get_sketch_introspection(sketchName=...) → segments[].pid for the two segments at the target corner.",
        StaticPreconditions = new[]
        {
            "segmentPids: exactly 2 segment PIDs.",
            "distanceMm required. Optional angleDeg (distance-angle) or distance2Mm (distance-distance).",
            "Default angle when angleDeg omitted: 45°.",
        },
        Guarantees = new[]
        {
            "Deterministic PID-based segment selection; exits sketch after apply.",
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
                sketchName = new
                {
                    type = "string",
                    description = "Sketch name from list_features(). REQUIRED unless sketchPid is supplied.",
                },
                sketchPid = new { type = "string", description = "Optional sketch PID." },
                segmentPids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    minItems = 2,
                    maxItems = 2,
                    description = "Two segment PIDs at the chamfer corner.",
                },
                distanceMm = new { type = "number", description = "First chamfer distance in mm. Required." },
                distance2Mm = new
                {
                    type = "number",
                    description = "Second distance for distance-distance chamfer.",
                },
                angleDeg = new
                {
                    type = "number",
                    description = "Angle in degrees for distance-angle chamfer (default 45).",
                },
            },
            required = new[] { "sketchName", "segmentPids", "distanceMm" },
        },
    };
}
