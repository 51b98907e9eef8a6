/*
 * Defines the caller-facing contract for the create-revolve-boss tool as one static
 * NativeToolContract. It holds prose telling a caller when to use the tool, what must hold
 * beforehand, what the tool guarantees, the result shape, each error code with its recovery
 * advice, and the axis-resolution order. It also holds an input schema written as an anonymous
 * object. No SolidWorks call happens here: the object is plain data built once. Property names in
 * the schema are what callers are told to send, so renaming one means the input parsing has to
 * accept the new name as well.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.RevolveBase;

/// <summary>
/// The class holds no logic. Its single contract is a static readonly field, so every reader shares
/// one instance, created when the class is first used. The cut tool keeps a parallel contract that
/// repeats much of this wording, including the axis-resolution order, the error codes and the angle
/// rules. A change to shared wording here usually belongs in both contracts so the two tools
/// describe themselves consistently.
/// </summary>
public static class RevolveBaseContracts
{
    /// <summary>
    /// sketchName is named as the primary entity, and both the identity fields and the alias fields
    /// point at the same shared sketch-profile alias set, so the two lists stay identical.
    /// RequiresSelection is false because the sketch and axis arrive as input fields. The schema's
    /// required list is empty, so every property is optional at schema level, and the rule tying
    /// wallThicknessMm to thinFeature lives only in the notes text. Angles use 0 as a "not
    /// supplied" sentinel, which is why minimum is 0 while the stated range is (0, 360]. For
    /// example, angleDeg=0 takes the 360 default, and a midPlane angleDeg=90 is described as 45
    /// degrees per side.
    /// </summary>
    public static readonly NativeToolContract CreateRevolveBoss = new()
    {
        UseWhen =
            "Create a new Revolved Boss/Base feature from an existing sketch in a Part or Assembly component. " +
            "This tool CREATES a new revolve; to edit an existing revolve feature use a separate edit tool.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "sketchName",
        EntityIdentityFields = SketchProfileReference.EntityInputAliases,
        EntityInputAliases = SketchProfileReference.EntityInputAliases,
        StaticPreconditions =
        [
            "Active document must be a Part (.sldprt) or Assembly (.sldasm). For an Assembly, componentPath is required and the profile sketch must already exist inside that component; omit componentPath in a Part.",
            "Sketch must be closed and not in active edit mode. Exit the sketch before calling.",
            "The profile must be entirely on one side of the revolve axis (no straddling).",
            "A thin-wall profile (thinFeature=true) may be open or closed.",
        ],
        Guarantees =
        [
            "New Revolve feature appears in the Part feature tree immediately.",
            "featureName returned for immediate chaining.",
            "EditRebuild3 runs automatically after feature creation.",
        ],
        OutputShape = """{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, warnings: string[], durationMs: int }""",
        ErrorTypes =
        [
            new("PRECONDITION_FAILED", "Doc is not a Part; sketch is in active edit mode; angleDeg missing or ≤0 or >360; thinFeature=true but wallThicknessMm missing; profile straddles the axis",
                "Read userFacingMessage — it gives the exact corrective action. Retry once with corrections."),
            new("SILENT_FAILURE", "FeatureRevolve2 returned no feature after auto-retry — most common causes: profile straddles the axis, profile is not a closed loop (for solid), or no usable axis found in the sketch",
                "If all retries failed: (1) call get_sketch_introspection and pass the centerline's segments[i].pid as axisPid; (2) or create_reference_axis first (e.g. twoPlanes Front+Right) and pass axisName='Axis1'."),
            new("ERROR", "Sketch not found by name; axis not found by name; unexpected COM exception",
                "If sketch not found, call list_features() and retry with the correct sketchName. If axis not found, call list_features() to find reference axis names."),
        ],
        UsageNotes =
        [
            "Axis resolution order: (1) axisPid if provided, after which no other axis is substituted; (2) explicit axisName; (3) Centerline-tool entity in sketch (auto-detected); (4) construction lines in sketch (auto-retried by executor). For most sketches no axis argument is needed."
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName   = new { type = "string", description = "Name of the profile sketch to revolve (e.g. 'Sketch1'). If omitted, resolves only when exactly one free sketch exists in the feature tree, and refuses with the candidate list when several do. Strip the SolidWorks status prefix that list_features() returns: '(-) Sketch1' → 'Sketch1'." },
                angleDeg     = new { type = "number", description = "Revolve angle in DEGREES (e.g. 360 for full revolve, 90 for quarter-turn). Default: 360. For midPlane: pass TOTAL angle — tool applies half per side. Range: (0, 360]. Send 0 to mean 'not supplied' and take the 360 default.", minimum = 0, maximum = 360 },
                revolveType  = new { type = "string", description = "Revolve type: 'single' (default, one direction), 'midPlane' (symmetric about sketch plane), 'twoDirection' (independent angles each side). Aliases: 'mid_plane', 'symmetric', 'symmetrical', 'both_directions', 'two_dir'." },
                angleDeg2    = new { type = "number", description = "For revolveType=twoDirection only: angle in DEGREES for Direction 2. Ignored for 'single' and 'midPlane' — send 0 there, which means 'not supplied'. Range when it applies: (0, 360].", minimum = 0, maximum = 360 },
                reverseDir   = new { type = "boolean", description = "True to reverse Direction 1. Default: false." },
                axisPid      = new { type = "string", description = "The reliable way to name a sketch line as the axis: the pid of the centerline from get_sketch_introspection(sketchName=...).segments[i].pid. It selects that segment directly, so there is no 'Line5@Sketch1' string to spell." },
                axisName     = new { type = "string", description = "Name of an EXISTING axis reference — a RefAxis feature ('Axis1', from list_features or create_reference_axis) or a sketch segment ('Line1@Sketch1' with axisEntityType='EXTSKETCHSEGMENT'). Prefer axisPid for a sketch segment. Standard planes have no axis entity, so 'Right Axis'/'Front Axis' do not resolve. Provide this only when the sketch has no centerline and a named reference axis exists." },
                axisEntityType = new { type = "string", description = "SelectByID2 entity type for axisName. Default 'AXIS' (a named reference axis). Pass 'EXTSKETCHSEGMENT' when axisName is a sketch construction line such as 'Line5@Sketch1'." },
                merge        = new { type = "boolean", description = "True (default) = fuse the revolve into the body it touches. False = keep it as its OWN solid body even where it overlaps existing material — a pin through a clevis, a shaft in a bore. Only for a brief that asks for ONE part file holding several bodies; a product of separate parts is built as part files inserted into an assembly." },
                thinFeature  = new { type = "boolean", description = "True = create a thin-wall revolution." },
                wallThicknessMm = new { type = "number", description = "Wall thickness in MILLIMETRES (e.g. 1 for 1 mm)." },
                componentPath = new { type = "string", description = "Instance name of the component whose part should receive the revolve (e.g. 'Crank Shaft final-1'). Use list_components() to find the correct instance name." },
            },
            required = Array.Empty<string>(),
            notes = "wallThicknessMm is required when thinFeature=true.",
        },
    };
}
