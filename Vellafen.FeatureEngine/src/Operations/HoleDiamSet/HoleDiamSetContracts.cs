/*
 * Defines the contract published for the set_hole_diameter tool: the text that tells a caller when
 * to use it, how to find its target, what must hold first, what it promises, what it returns,
 * which error types it reports, and the JSON shape of its input. TargetSet is a single constant
 * phrase spliced into the featureName precondition, so the list of accepted targets is written
 * once and reused. SetHoleDiameter is a static readonly NativeToolContract built once, with its
 * string lists and input schema assembled by the Strings, Obj and Prop helpers imported from
 * InputSchemaBuilders.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;
using static Vellafen.FeatureEngine.Dispatch.InputSchemaBuilders;

namespace Vellafen.FeatureEngine.Operations.HoleDiamSet;

/// <summary>
/// Most sizing rules live only in prose. The schema gives each field just a type and a description,
/// while the one-absolute-or-one-relative rule and the neutral values (0, 1 for scaleBy, null or
/// absent) are stated in StaticPreconditions. On a measured Ø20 bore, increaseByPercent 10 asks for
/// Ø22, reduceByPercent 10, percentDelta -10 or scaleBy 0.9 each ask for Ø18, and deltaMm -2 also
/// gives Ø18 because it is a diameter offset, not a radius one. DocType is null and
/// RequiresSelection is false, so the Part/Assembly requirement is carried only by the precondition
/// text, not by those fields.
/// </summary>
public static class HoleDiamSetContracts
{
    /// <summary>
    /// Which holes this tool applies to, in one phrase. "Simple" is the plain-Ø
    /// SimpleHole2/SketchHole.
    /// </summary>
    public const string TargetSet =
        "a Cut-Extrude circle, a Boss-Extrude or Cut-Revolve circle that carries a " +
        "diameter or radial dimension, their profile sketch, or a SimpleHole2/SketchHole " +
        "(plain-Ø Simple/Legacy)";

    /// <summary>
    /// Shared contract for set_hole_diameter. This tool resizes a base
    /// Cut-Extrude / Boss-Extrude / Cut-Revolve circle OR its sketch
    /// profile.
    /// </summary>
    public static readonly NativeToolContract SetHoleDiameter = new()
    {
        HonoursUnitHint = true,
        UseWhen = "ONE hole / 'this hole' / selected bore. Casual phrases: 'make this hole bigger', 'increase the selected hole by 10%', 'resize that hole', 'change the bore'. A percentage is native (increaseByPercent / reduceByPercent) — measure nothing yourself. NOT for 'all holes' / 'the holes' (plural, document-wide) — that is edit_hole_batch. NOT for Hole Wizard (HoleWzd, including Simple+\"M6\") — that is edit_hole_wizard. Works past Mirror/Pattern/SurfaceCut ownership when you pass the selected face.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = Strings("featureName"),
        EntityResolutionHint =
            "• User picked a hole (or said 'this hole'): get_selection → pass facePid + " +
            "componentPath (assembly) + increaseByPercent/diameterMm. Do NOT ask the user for feature names or PIDs.\n" +
            "• Or pass featureName from find_holes (including Mirror1 — the tool walks to the seed).\n" +
            "• A circular profile that carries no driving dimension at all — get_feature_dimensions " +
            "reports sizingAxis 'none' on an undimensioned sketched circle or circular cut — is still resizable here: " +
            "this tool drives the circle itself and needs no dimension to exist first.\n" +
            "• Never tell the user a hole is 'not editable' without calling this tool first.",
        StaticPreconditions = Strings(
            "Active document must be a Part (.sldprt) or Assembly (.sldasm).",
            $"featureName OR facePid is required — featureName names {TargetSet} (or a Mirror/Pattern owner the tool walks past); facePid is a bore face from get_selection/find_holes.",
            "Provide EITHER an absolute 'diameterMm' (positive millimetres) OR one relative field " +
            "(reduceByPercent / increaseByPercent / percentDelta / scaleBy / deltaMm), never both. " +
            "A relative change is resolved against the bore this tool measures, and deltaMm is a " +
            "DIAMETER delta (-2 makes a Ø20 hole Ø18). Send exactly one; 0 (1 for scaleBy), null, " +
            "and absent all count as unused.",
            "In assembly context, componentPath is required (take it from get_selection — never ask the user).",
            "The target feature must not be suppressed.",
            "Does NOT support Hole Wizard features — use edit_hole_wizard for existing HoleWzd targets.",
            "Applies to circular sketch geometry only (arcs / circles)."
        ),
        Guarantees = Strings(
            "Absolute diameter on a mixed-size sketch is refused (sizes listed). A percentage / scaleBy scales EACH circle/dimension independently so mixed sizes stay distinct.",
            "P1 (preferred): a driving dimension confirmed by geometry to control a circle, set with read-back. A1 (fallback): sketch edit mode + ISketchArc.SetRadius.",
            "EditRebuild3 is called automatically — do NOT call rebuild separately.",
            "On success, userFacingMessage includes the before→after diameter."
        ),
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: 0, userFacingMessage: string, warnings?: string[], durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec(
                "VALIDATION_FAILED",
                "featureName missing; neither an absolute size nor a relative field supplied; both supplied at once; an implausible value.",
                "Read the userFacingMessage — it names the exact field that failed and both accepted routes. Retry with featureName plus EITHER diameterMm OR one relative field."),
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "Feature not found, is not an extrude/sketch, is suppressed, no circles exist in the sketch, or a relative change was asked for on a target whose bore could not be measured.",
                "Use get_selection() or list_features() to verify the feature name, then retry. If the bore could not be measured, send an absolute diameterMm instead. If the sketch has no circles, this tool does not apply."),
            new ErrorTypeSpec(
                "EXECUTION_ERROR",
                "SolidWorks COM error while entering sketch mode or setting radius.",
                "Check the audit log for the exception message. Try opening the part directly (not in-assembly) and retrying.")
        ],
        UsageNotes = Strings(
            "DO NOT use this tool for existing Hole Wizard holes (GetTypeName2 == 'HoleWzd') — use edit_hole_wizard instead.",
            "DO NOT use emit_solidworks_macro to change hole diameters on Cut-Extrude/Boss-Extrude features.",
            "Mixed-diameter sketch + absolute size → PRECONDITION_FAILED. Mixed + percentage → scales each hole.",
            "UNITS: always pass 'diameterMm' as millimetres. " +
            "Also accepts 'radiusMm', 'diameter', 'radius'.",
            "Never ask the user to type facePid, componentPath, or Cut-Extrude names — resolve them silently."
        ),
        RoutingHints = Strings(
            "Several holes at once → edit_hole_batch, not a loop of this tool.",
            "An existing Hole Wizard feature → edit_hole_wizard; a NEW hole → create_hole_wizard.",
            "A sketch line length → sketch_set_dimension. A known named dimension → set_dimension."
        ),
        InputSchema = Obj(
            new()
            {
                ["featureName"] = Prop("string", $"Name of the extrude feature (e.g. 'Cut-Extrude2', 'Boss-Extrude1'), profile sketch (e.g. 'Sketch4'), or a Mirror/Pattern owner — the tool resolves the seed. Required unless facePid is supplied."),
                ["facePid"] = Prop("string", "Optional bore-face persistent id from get_selection / find_holes. When set, the tool walks past Mirror/Pattern/SurfaceCut ownership to the seed. In an Assembly also pass componentPath."),
                ["featurePid"] = Prop("string", "Optional. Persistent id of the FEATURE, used only to break a name tie: send it with featureName when a previous call refused with TARGET_AMBIGUOUS, copying the featurePid of the candidate you meant from that result's `candidates`."),
                ["diameterMm"] = Prop("number", "Target hole diameter in MILLIMETRES (e.g. 22). Must be > 0. Required unless a relative field is sent instead. Also accepts 'radiusMm' (radius in mm), 'diameter', 'radius'."),
                ["reduceByPercent"] = Prop("number", "RELATIVE: shrink the measured bore by this percent (10 = 10% smaller). Use instead of diameterMm."),
                ["increaseByPercent"] = Prop("number", "RELATIVE: grow the measured bore by this percent (50 = 50% larger)."),
                ["percentDelta"] = Prop("number", "RELATIVE: signed percent change (-10 = 10% smaller, +20 = 20% larger)."),
                ["scaleBy"] = Prop("number", "RELATIVE: multiplier on the measured bore diameter (0.9 = 10% smaller, 0.5 = half)."),
                ["deltaMm"] = Prop("number", "RELATIVE: signed DIAMETER offset in millimetres (-2 takes a Ø20 hole to Ø18, not Ø16)."),
                ["componentPath"] = Prop("string", "Optional. Component instance name when active document is an Assembly (e.g. 'Connecting Rod Cap (1)-4'). Required in assembly context. Use get_selection() or list_components() to find this."),
                ["targetRef"] = Prop("object", "Optional durable target from a prior probe/dispatch. Includes document/config, full component path, assembly-namespace PID, owning feature/sketch/type, and geometry fingerprint; revalidated before mutation.")
            }),
    };
}
