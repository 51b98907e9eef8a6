/*
 * Defines the caller-facing contract for create_revolve_cut, the material-removing counterpart of
 * the boss contract, as one static NativeToolContract built once as plain data. It carries the
 * same error codes and axis-resolution order as the boss contract. It adds a precondition that the
 * profile must intersect existing solid, and a guarantee that a cut removing no material is
 * reported as SILENT_FAILURE rather than success. A Composition line gives the assembly call
 * sequence: list_components, then componentPath, then a sketch inside that component, then this
 * tool. Unlike the boss schema, it offers no merge property.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.RevolveCut;

/// <summary>
/// Static holder for the single cut contract. The field is readonly, so every reader shares one
/// instance, and RevolveCutFeatureTool returns this same object as its Contract. Wording shared
/// with the boss contract, such as the angle sentinel and the axis-resolution order, is kept in
/// both files, so edits to one usually need mirroring in the other.
/// </summary>
public static class RevolveCutContracts
{
    /// <summary>
    /// sketchName stays the primary entity, and the sketch-profile alias set is shared for both
    /// identity and alias fields. Every schema property is optional at schema level because
    /// required is empty. The conditional rules appear only in notes: wallThicknessMm whenever
    /// thinFeature=true, and componentPath for an Assembly but not for a Part. Angles treat 0 as
    /// "not supplied", so angleDeg=0 takes the 360 default; for midPlane, the description's worked
    /// case is angleDeg=60 giving 30 degrees each side. angleDeg2 matters only for twoDirection and
    /// should be sent as 0 otherwise. An axisPid, when given, is not replaced by another axis if
    /// the cut fails.
    /// </summary>
    public static readonly NativeToolContract CreateRevolveCut = new()
    {
        UseWhen =
            "Create a new Revolved Cut feature from an existing sketch in a Part or Assembly component — " +
            "REMOVES material by revolving a profile about an axis (grooves, necks, turned recesses, O-ring channels). " +
            "This is the cut counterpart to create_revolve_boss; to edit an existing feature use a separate edit tool.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "sketchName",
        EntityIdentityFields = SketchProfileReference.EntityInputAliases,
        EntityInputAliases = SketchProfileReference.EntityInputAliases,
        StaticPreconditions =
        [
            "Active document must be a Part (.sldprt) or Assembly (.sldasm).",
            "There must be existing solid material for the cut to remove; the revolved profile must intersect a body.",
            "Sketch must not be in active edit mode. Exit the sketch before calling.",
            "Sketch must be a closed loop, except with thinFeature=true where it may be open or closed.",
            "The profile must be entirely on one side of the revolve axis (no straddling).",
        ],
        Guarantees =
        [
            "New Cut-Revolve feature appears in the Part feature tree immediately.",
            "featureName returned for immediate chaining.",
            "EditRebuild3 runs automatically after feature creation.",
            "A revolved cut that removes no material is reported as SILENT_FAILURE, not a false success.",
        ],
        OutputShape = """{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, warnings: string[], durationMs: int }""",
        ErrorTypes =
        [
            new("PRECONDITION_FAILED", "Doc is not a Part; sketch is in active edit mode; angleDeg missing or ≤0 or >360; thinFeature=true but wallThicknessMm missing; profile straddles the axis",
                "Read userFacingMessage — it gives the exact corrective action. Retry once with corrections."),
            new("SILENT_FAILURE", "FeatureRevolve2 (cut) returned no feature after auto-retry, OR the cut removed no material — most common causes: the revolved profile does not intersect any solid body, or no usable axis found in the sketch",
                "If all retries failed: (1) get_sketch_introspection, then pass the centerline's segments[i].pid as axisPid; (2) or create_reference_axis first (e.g. twoPlanes Front+Right) and pass axisName='Axis1'."),
            new("ERROR", "Sketch not found by name; axis not found by name; unexpected COM exception",
                "If sketch not found, call list_features() and retry with the correct sketchName. If axis not found, call list_features() to find reference axis names. "),
        ],
        UsageNotes =
        [
            "Axis resolution order: (1) axisPid if provided; (2) explicit axisName; (3) Centerline-tool entity in sketch (auto-detected); (4) construction lines in sketch (auto-retried by executor). For most sketches no axis argument is needed."
        ],
        Composition = "Assembly: list_components() → componentPath → ensure a sketch exists inside that component → create_revolve_cut.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName   = new { type = "string", description = "Optional. Name of the profile sketch to revolve-cut (e.g. 'Sketch2'). If omitted, the executor uses the one free sketch in the feature tree and refuses with the candidate list when several exist. Strip the list_features status prefix: '(-) Sketch2' → 'Sketch2'." },
                angleDeg     = new { type = "number", description = "Revolve-cut angle in DEGREES (e.g. 360 for a full revolved cut, 90 for quarter-turn). Default: 360. For midPlane: pass the TOTAL sweep angle — angleDeg=60 gives 30° each side. Range: (0, 360]. Send 0 to mean 'not supplied' and take the 360 default.", minimum = 0, maximum = 360 },
                revolveType  = new { type = "string", description = "Revolve-cut type: 'single' (default, one direction), 'midPlane' (symmetric about sketch plane), 'twoDirection' (independent angles each side). Aliases: 'mid_plane', 'symmetric', 'symmetrical', 'both_directions', 'two_dir'." },
                angleDeg2    = new { type = "number", description = "For revolveType=twoDirection only: angle in DEGREES for Direction 2. Ignored for 'single' and 'midPlane' — send 0 there, which means 'not supplied'. Range when it applies: (0, 360].", minimum = 0, maximum = 360 },
                reverseDir   = new { type = "boolean", description = "Optional. True to reverse Direction 1. Default: false." },
                axisPid      = new { type = "string", description = "Optional, and the reliable way to name a sketch line as the axis: the pid of the centerline from get_sketch_introspection(sketchName=...).segments[i].pid. It selects that segment directly, so there is no 'Line5@Sketch1' string to spell. If the cut then fails, no other axis is substituted." },
                axisName     = new { type = "string", description = "Optional. Name of an EXISTING axis reference — a RefAxis feature ('Axis1', from list_features or create_reference_axis) or a sketch segment ('Line1@Sketch1' with axisEntityType='EXTSKETCHSEGMENT'). Prefer axisPid for a sketch segment. Standard planes have no axis entity, so 'Right Axis'/'Front Axis' do not resolve. Provide this only when the sketch has no centerline and a named reference axis exists." },
                axisEntityType = new { type = "string", description = "Optional SelectByID2 entity type for axisName. Default 'AXIS' (a named reference axis). Pass 'EXTSKETCHSEGMENT' when axisName is a sketch construction line such as 'Line5@Sketch1'." },
                thinFeature  = new { type = "boolean", description = "Optional. True = create a thin-wall revolved cut." },
                wallThicknessMm = new { type = "number", description = "Wall thickness in MILLIMETRES (e.g. 1 for 1 mm)." },
                componentPath = new { type = "string", description = "Assembly only. Instance name of the component whose part should receive the cut (e.g. 'Crank Shaft final-1'), as returned by list_components()." },
            },
            required = Array.Empty<string>(),
            notes = "wallThicknessMm is required when thinFeature=true. componentPath is required when the active document is an Assembly, and omitted for a Part.",
        },
    };
}
