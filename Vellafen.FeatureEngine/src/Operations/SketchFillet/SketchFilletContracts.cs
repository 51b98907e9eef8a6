/*
 * Declares the static contract that describes sketch_fillet to callers: when to use it, the three
 * steps for getting PIDs, the input fields and the error codes it can return.
 * SketchFilletFeatureTool exposes it as Contract. SketchFilletInputNormalizer enforces the input
 * rules listed here, namely a sketch target, exactly two segment PIDs and a radius.
 * SketchFilletExecutor then produces the PRECONDITION_FAILED and SILENT_FAILURE cases.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchFillet;

public static class SketchFilletContracts
{
    /// <summary>
    /// Built once and shared. PRECONDITION_FAILED matches the executor's failed segment selection,
    /// VALIDATION_FAILED matches the normalizer's checks, and SILENT_FAILURE matches the case where
    /// SketchFilletOutcome finds no new arc. Unlike sketch_extend, the error types are declared
    /// here rather than taken from the shared sketch-edit contract.
    /// </summary>
    public static readonly NativeToolContract SketchFillet = new NativeToolContract
    {
        UseWhen =
            "Apply an in-sketch fillet (rounded corner) between two sketch segments that meet at a corner. " +
            "Use AFTER the sketch profile exists — NOT during create_sketch. For multiple corners, call once per corner " +
            "with the two segmentPids for that corner.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "segmentPids",
        EntityIdentityFields = ["segmentPids"],
        EntityResolutionHint =
            "1. list_features() → sketchName.\n" +
            "2. get_sketch_introspection(sketchName=...) → segments[].pid for the two lines at each corner.\n" +
            "3. sketch_fillet(sketchName=..., segmentPids=[pidA, pidB], radiusMm=N).",
        StaticPreconditions =
        [
            "sketchName or sketchPid required.",
            "segmentPids must contain exactly 2 PIDs from get_sketch_introspection segments[].pid.",
            "radiusMm required in millimetres.",
            "Segments must intersect at a corner in the active sketch."
        ],
        Guarantees =
        [
            "Selects segments by PID (no guessing) and leaves sketch edit mode.",
            "featureCountDelta = 0 (modifies sketch geometry in place).",
        ],
        OutputShape = "{ success, featureName, featureCountDelta: 0, userFacingMessage }",
        ErrorTypes =
        [
            new("PRECONDITION_FAILED", "Sketch not found or segmentPids could not be resolved.", "Refresh PIDs via get_sketch_introspection."),
            new("VALIDATION_FAILED", "Missing radiusMm or wrong segmentPids count.", "Fix parameters and retry."),
            new("SILENT_FAILURE", "CreateFillet returned false.", "Check radius and segment intersection."),
        ],
        RoutingHints =
            ["Rounding a 3D EDGE of a solid → create_fillet. sketch_fillet rounds a sketch corner."],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new { type = "string", description = "Sketch feature name (e.g. 'Sketch1'). From list_features(). REQUIRED unless sketchPid is supplied." },
                sketchPid = new { type = "string", description = "Optional sketch feature PID instead of sketchName." },
                segmentPids = new { type = "array", items = new { type = "string" }, description = "Exactly two segment PIDs from get_sketch_introspection segments[].pid at the corner to fillet." },
                radiusMm = new { type = "number", description = "Fillet radius in millimetres. Required." }
            },
            required = new[] { "sketchName", "segmentPids", "radiusMm" }
        }
    };
}
