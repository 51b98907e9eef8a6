/*
 * Describes the create_sweep tool to its callers as one NativeToolContract: when to choose it over
 * create_swept_cut or create_loft, what must hold before the call, what a result looks like, which
 * error codes come back with what advice, and the JSON input it takes. SweepBossFeatureTool
 * publishes this object as its Contract, while SweepBossExecutor and SweepBossInputNormalizer
 * carry out the checks the text describes.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SweepBoss;

/// <summary>
/// Holds a single read-only contract and no other state.
/// </summary>
public static class SweepBossContracts
{
    /// <summary>
    /// RequiresSelection is false because the executor clears the selection and selects the profile
    /// and path itself. The required array is empty because SweepSketchRoles.Assign fills an
    /// omitted sketch name from the free top-level sketches. wallThicknessMm is read in millimetres
    /// and converted to metres before it reaches SweepBossSpec.WallThicknessMeters. The merge
    /// default of true and the thinFeature default of false match what the normalizer and
    /// SweepBossSpec apply when the key is absent. Each ErrorTypeSpec takes a code, its causes and
    /// the advice to act on. The codes correspond to the PreconditionFailed, SilentFailure and
    /// Error results the executor returns.
    /// </summary>
    public static readonly NativeToolContract CreateSweep = new()
    {
        UseWhen = "Create a new Swept Boss/Base feature by sweeping a PROFILE sketch along a PATH: tubing, pipes, handles, seals/gaskets, trim, wires, cable channels, springs, threads, augers. It ADDS material and creates a new sweep rather than editing an existing one; to REMOVE material along a path (an O-ring groove round a shaft, a helical flute, a channel in a curved wall) use create_swept_cut, which takes the same profile+path pair.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "profileSketchName",
        EntityIdentityFields = ["profileSketchName"],
        StaticPreconditions =
        [
            "Active document must be a Part (.sldprt) or Assembly (.sldasm).",
            "A profile sketch and a path must exist and be exited (not in active edit mode).",
            "The path's start must touch the profile's sketch plane; the path must be a single connected chain.",
            "For a solid sweep the profile must be a single closed loop. For an open profile use thinFeature=true + wallThicknessMm.",
        ],
        Guarantees =
        [
            "New Sweep feature appears in the feature tree immediately.",
            "EditRebuild3 runs automatically after feature creation.",
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "Doc is not a Part/Assembly; a sketch is in active edit mode; Assembly without componentPath; thinFeature=true but wallThicknessMm missing; profile and path name to the same sketch; pathSketchName names the circle that DRIVES a helix instead of the helix itself",
                "Read userFacingMessage — it gives the exact corrective action. If a sketch is in edit mode, exit it first. Retry once with corrections."),
            new ErrorTypeSpec("SILENT_FAILURE",
                "InsertProtrusionSwept4 returned no feature — most common causes: the path does not start on the profile plane, the profile is not closed (for a solid), the path is not a single connected chain, or the sweep self-intersects",
                "Verify the two sketches with list_features / get_sketch_introspection: confirm the path start touches the profile plane and the profile is a closed loop (or set thinFeature=true for an open profile), then retry."),
            new ErrorTypeSpec("ERROR",
                "Profile or path not found by name; no free sketch is left to fill a role that was omitted; unexpected COM exception",
                "Call list_features() to confirm the names and that a profile sketch and a path (sketch or reference curve) both exist, then retry with profileSketchName and pathSketchName."),
        ],
        RoutingHints =
        [
            "The path is a helix → create_helix first, then pass the helix feature name as pathSketchName.",
            "Removing material along the path instead of adding it → create_swept_cut.",
            "Blending BETWEEN profiles with no path → create_loft.",
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                profileSketchName = new
                {
                    type = "string",
                    description = "Name of the PROFILE sketch (cross-section to sweep), e.g. 'Sketch1'. Optional — if omitted, the executor auto-detects the second-to-last free top-level sketch. Strip the status prefix list_features() returns: '(-) Sketch1' → 'Sketch1'.",
                },
                pathSketchName = new
                {
                    type = "string",
                    description = "Name of the PATH the profile follows (its trajectory), e.g. 'Sketch2'. Accepts a sketch OR a reference curve — pass a helix from create_helix by its feature name (e.g. 'Helix/Spiral1'), not the circle that drives it. Optional — if omitted, the executor auto-detects the last free top-level sketch.",
                },
                thinFeature = new { type = "boolean", description = "Optional. True = hollow/thin-wall sweep (e.g. a tube or pipe). Default: false (solid sweep)." },
                wallThicknessMm = new { type = "number", description = "Wall thickness in MILLIMETRES (e.g. 1 for 1 mm)." },
                merge = new { type = "boolean", description = "Optional. True (default) = merge the sweep with existing bodies. False = keep it as a separate body in a multibody part." },
                componentPath = new { type = "string", description = "Instance name of the component whose part should receive the sweep (e.g. 'Handle Bar-1'), from list_components(). Required when the active document is an Assembly; omit when it is already a Part." },
            },
            required = (string[])[],
            notes = "Pass profileSketchName and pathSketchName for a deterministic result; auto-detection fills only the ones omitted. wallThicknessMm is required only when thinFeature=true.",
        },
    };
}
