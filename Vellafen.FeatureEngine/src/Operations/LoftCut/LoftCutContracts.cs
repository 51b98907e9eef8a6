using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.LoftCut;

/// <summary>
/// Catalog contract for create_lofted_cut. The InputSchema uses LoftBossSpec's
/// wire property names; loft builds material between sections, loft-cut
/// removes it.
/// </summary>
public static class LoftCutContracts
{
    /// <summary>Catalog contract for create_lofted_cut.</summary>
    public static readonly NativeToolContract CreateLoftedCut = new()
    {
        UseWhen = "Remove material by blending between two or more PROFILE sketches on different " +
                  "planes — a tapered or transitioning internal cavity, a mould draft pocket, a die " +
                  "relief, a funnel-shaped port, a socket whose cross-section changes along its depth. " +
                  "Use this whenever the cut's cross-section CHANGES between two stations: " +
                  "create_cut_extrude makes a constant prism and create_swept_cut keeps one section " +
                  "along a path.",
        RequiresSelection = false,
        PrimaryEntityField = "profileSketchNames",
        EntityIdentityFields = new[] { "profileSketchNames" },
        EntityResolutionHint =
            "• REMOVES material. The boss counterpart is create_loft.\n" +
            "• Needs at least TWO profile sketches, listed IN BLEND ORDER — the order is the cut direction.\n" +
            "• Sketch each section on its own plane (create_reference_plane) at the station it belongs to, sized for THAT station.\n" +
            "• list_features() returns display names like '(-) Sketch1' — strip the status prefix before passing.\n" +
            "• NEVER use emit_solidworks_macro for a lofted cut — this native tool is the correct path.",
        StaticPreconditions =
        [
            "Active document must be a Part (.sldprt) or Assembly (.sldasm). For Assembly: componentPath is required.",
            "At least two profile sketches must exist, be unconsumed, and be exited (not in active edit mode).",
            "Profiles must form a blendable set (all closed, or all open with thinFeature=true).",
            "The blended volume must intersect existing solid material — a cut that touches nothing removes nothing.",
        ],
        Guarantees =
        [
            "New Cut-Loft feature appears in the feature tree immediately.",
            "featureName returned for immediate chaining.",
            "The operation is measured as material-REMOVING; a call that changes nothing is reported, not claimed.",
        ],
        AfterSuccess = "If the plan has more steps, continue to the next native step.",
        AfterFailure = "Read userFacingMessage — it lists the blend failures plus the no-intersection case. Fix the profiles and retry once.",
        DocType = null,
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec("VALIDATION_FAILED",
                "Fewer than two profileSketchNames; thinFeature=true without wallThicknessMm.",
                "Pass at least two profile sketches in blend order."),
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "Doc is not a Part/Assembly; a sketch is in active edit mode; Assembly without componentPath; a profile, guide curve or centerline is already consumed by another feature.",
                "Read userFacingMessage — it names the consuming feature and the fix, then retry once."),
            new ErrorTypeSpec("SILENT_FAILURE",
                "InsertCutBlend returned no feature: incompatible profiles, a guide curve that does not pierce every profile, or a blended volume that never meets the solid.",
                "Verify the profiles with list_features() / get_sketch_introspection, then retry."),
            new ErrorTypeSpec("ERROR",
                "InsertCutBlend threw a COM exception.",
                "Report to user."),
        ],
        UsageNotes =
        [
            "closed=true joins the last profile back to the first; with fewer than three profiles the guide curves must themselves be closed.",
            "thinFeature=true + wallThicknessMm blends OPEN profiles as a thin cut.",
            "There is no merge option — a cut removes material and never merges bodies.",
        ],
        RoutingHints =
        [
            "Adding material between the sections instead of removing it → create_loft.",
            "A prismatic pocket → create_cut_extrude. A groove following a path → create_swept_cut.",
        ],
        Composition = "create_reference_plane (stations) → create_sketch per station → create_lofted_cut → create_fillet.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                profileSketchNames = new { type = "array", items = new { type = "string" }, description = "Ordered list of profile sketch names to blend (at least two). The ORDER is the cut direction. From list_features()." },
                guideCurveNames    = new { type = "array", items = new { type = "string" }, description = "Optional guide curve sketch names shaping the transition between profiles." },
                centerlineName     = new { type = "string", description = "Optional centerline sketch name the cut follows." },
                closed             = new { type = "boolean", description = "Optional. True to close the blend back to the first profile. Default: false." },
                thinFeature        = new { type = "boolean", description = "Optional. True to blend OPEN profiles as a thin-walled cut. Default: false." },
                wallThicknessMm      = new { type = "number", description = "Wall thickness in MILLIMETRES. Required when thinFeature=true." },
                componentPath        = new { type = "string", description = "Assembly component instance name. Required when the active document is an Assembly." },
            },
            required = new[] { "profileSketchNames" },
        },
    };
}
