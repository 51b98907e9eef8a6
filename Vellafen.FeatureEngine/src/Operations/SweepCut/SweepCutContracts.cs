using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SweepCut;

/// <summary>
/// Single source of truth for the <c>create_swept_cut</c> tool: the composition hint the
/// planner injects into the system prompt and the JSON schema returned by
/// tools/list and the per-tool list — both derived from
/// <see cref="NativeToolContract"/> — so the advertised schema and the composed
/// guidance never drift apart and the agent always sees the exact canonical parameter
/// names.
///
/// A profile swept along a curve is the way to cut a groove around a shaft, a helical
/// thread or flute, or a channel that follows a surface — an extruded cut's lateral
/// surface is parallel to its extrusion axis and can never curve or wrap. This is the
/// subtractive counterpart of create_sweep.
/// </summary>
public static class SweepCutContracts
{
    /// <summary>The planner- and chain-state-facing contract for <c>create_swept_cut</c>.</summary>
    /// <remarks>
    /// The input schema's property names are the ones the executor reads
    /// (<c>profileSketchName</c>, <c>pathSketchName</c>, ...), so the advertised schema
    /// and the accepted one are the same thing.
    /// </remarks>
    public static readonly NativeToolContract CreateSweptCut = new()
    {
        UseWhen =
            "Remove material by sweeping a PROFILE sketch along a PATH — an O-ring or " +
            "retaining-ring groove around a shaft, a helical flute or thread relief, a " +
            "channel in a curved wall, a keyway that follows a curve, a routed slot. Use " +
            "this whenever the cut must FOLLOW a path: create_cut_extrude makes a straight " +
            "prism and cannot wrap a cylinder or follow a curve. This tool CREATES a new " +
            "swept cut; it does not edit an existing one.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "profileSketchName",
        EntityIdentityFields = ["profileSketchName"],
        EntityResolutionHint =
            "• REMOVES material. The boss counterpart is create_sweep.\n" +
            "• A swept cut needs TWO sketches: a profile (the groove's cross-section) and a path (trajectory).\n" +
            "• The PATH may instead be a helix from create_helix — pass its feature name (e.g. 'Helix/Spiral1'). That is how a helical groove or a cut thread is made.\n" +
            "• A groove AROUND a shaft: sketch the groove section on a plane through the axis, and use a circle (or the helix) coaxial with the shaft as the path.\n" +
            "• list_features() returns display names like '(-) Sketch1' — strip the status prefix before passing.\n" +
            "• NEVER use emit_solidworks_macro for a swept cut — this native tool is the correct path.",
        StaticPreconditions =
        [
            "Active document must be a Part (.sldprt) or Assembly (.sldasm). For Assembly: componentPath is required.",
            "A profile sketch and a path must exist and be exited (not in active edit mode).",
            "The path's start must touch the profile's sketch plane; the path must be a single connected chain.",
            "For a solid swept cut the profile must be a single closed loop. For an open profile use thinFeature=true + wallThicknessMm.",
            "The swept volume must intersect existing solid material — a cut that touches nothing removes nothing."
        ],
        Guarantees =
        [
            "New Cut-Sweep feature appears in the feature tree immediately.",
            "featureName returned for immediate chaining.",
            "The operation is measured as material-REMOVING; a call that adds or changes nothing is reported, not claimed."
        ],
        AfterSuccess = "If the plan has more steps, continue to the next native step.",
        // Naming the failure causes is what lets the model self-correct on the retry
        // rather than guess.
        AfterFailure =
            "Read userFacingMessage — it lists the four things that stop a sweep plus the " +
            "no-intersection case. Fix the profile/path and retry once.",
        // The fields userFacingMessage names — guaranteed on every returned shape.
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "Doc is not a Part/Assembly; a sketch is in active edit mode; Assembly without componentPath; profile or path already consumed by another feature; pathSketchName names the circle that DRIVES a helix instead of the helix itself.",
                "Read userFacingMessage — it gives the exact corrective action, then retry once."),
            new ErrorTypeSpec("VALIDATION_FAILED",
                "profileSketchName and pathSketchName name the same sketch; thinFeature=true without wallThicknessMm.",
                "Pass two distinct sketches, or supply wallThicknessMm."),
            new ErrorTypeSpec("SILENT_FAILURE",
                "InsertCutSwept4 returned no feature: the path misses the profile plane, the profile is not closed, the path is not one connected chain, or the swept volume never meets the solid.",
                "Verify the profile and path with list_features() / get_sketch_introspection, then retry."),
            new ErrorTypeSpec("ERROR",
                "InsertCutSwept4 threw a COM exception.",
                "Report to user.")
        ],
        UsageNotes =
        [
            "thinFeature=true + wallThicknessMm sweeps an OPEN profile as a thin cut.",
            "There is no merge option — a cut removes material and never merges bodies."
        ],
        RoutingHints =
        [
            "Adding material along the path instead of removing it → create_sweep.",
            "A prismatic pocket, slot or hole through a flat face → create_cut_extrude."
        ],
        Composition =
            "create_sketch (groove cross-section) + create_sketch or create_helix (path) → create_swept_cut → create_fillet.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                profileSketchName = new
                {
                    type = "string",
                    description = "Name of the sketch holding the cut's cross-section (e.g. 'Sketch2'). From list_features()."
                },
                pathSketchName = new
                {
                    type = "string",
                    description = "Name of the path — a sketch, or a reference curve such as a helix from create_helix (e.g. 'Helix/Spiral1'). Must be a single connected chain touching the profile's plane."
                },
                thinFeature = new
                {
                    type = "boolean",
                    description = "Optional. True to sweep an OPEN profile as a thin-walled cut. Default: false."
                },
                wallThicknessMm = new
                {
                    type = "number",
                    description = "Wall thickness in MILLIMETRES. Required when thinFeature=true."
                },
                componentPath = new
                {
                    type = "string",
                    description = "Assembly component instance name (e.g. 'Shaft-1'). Required when the active document is an Assembly."
                }
            },
            required = new[] { "profileSketchName", "pathSketchName" }
        }
    };
}
