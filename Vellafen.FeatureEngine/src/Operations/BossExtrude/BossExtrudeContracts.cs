/*
 * Holds the static contract data that describes the boss-extrude tool to a language model. That
 * data covers when to use the tool, its preconditions and guarantees, the shape of its output,
 * three named error types with recovery steps, and a JSON-schema-like input description built from
 * nested anonymous objects. Nothing here runs any geometry. The single field is read-only data
 * assembled once and consumed elsewhere. The identity and alias fields reuse
 * SketchProfileReference.EntityInputAliases, so the sketch-name aliases stay in step with that
 * shared type rather than being listed again.
 */
namespace Vellafen.FeatureEngine.Operations.BossExtrude;

using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Registrar entries for the boss-extrude tool.
///
/// All of the long behavioural prose the LLM needs — input field descriptions, error completeness,
/// silent-failure handling, after-failure decision trees — lives here. The MCP tool description
/// shipped to the model is a 1–3 sentence summary; the model fetches the rest on demand via
/// dedicated meta-tools backed by this registrar (/host/contract, /host/inputs, /host/errors,
/// /host/silent-failures, /host/decide-next).
/// </summary>
public static class BossExtrudeContracts
{
    /// <summary>
    /// Built once by an object initializer when the class is first used. PrimaryEntityField names
    /// "sketchName", which must match the sketchName member of InputSchema. The anonymous-type
    /// member names in InputSchema (sketchName, depthMm, endCondition2 and so on) are the schema's
    /// property names, so renaming one changes the field the schema advertises. The schema has no
    /// required list, so every input is optional at schema level, and conditional rules such as
    /// depthMm being needed for blind or midPlane live only in the prose descriptions. Tool names
    /// quoted in the text, such as list_features or create_cut_extrude, must match the real tool
    /// names.
    /// </summary>
    public static readonly NativeToolContract CreateBossExtrude = new()
    {
        HonoursUnitHint = true,
        UseWhen =
            "Create a new Boss-Extrude feature from an existing sketch in a Part or Assembly " +
            "component. To change the depth of an extrude that already exists, use edit_extrude " +
            "instead.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "sketchName",
        EntityIdentityFields = SketchProfileReference.EntityInputAliases,
        EntityInputAliases = SketchProfileReference.EntityInputAliases,
        EntityResolutionHint =
            "• Sketch already selected in SolidWorks → call get_selection() first to confirm, " +
            "then pass its name.\n" +
            "• list_features() is the source of sketch names; use it when auto-detect picks the " +
            "wrong one.",
        StaticPreconditions =
        [
            "Active document must be a Part (.sldprt) or Assembly (.sldasm).",
            "Sketch must not be in active edit mode — exit it first.",
            "A solid extrude needs a CLOSED profile; thinFeature=true accepts an open one too.",
        ],
        Guarantees =
        [
            "New Boss-Extrude feature appears in the Part feature tree immediately.",
            "featureName returned for immediate chaining (e.g. to create_circular_pattern).",
            "The model rebuilds automatically after the feature is created.",
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, warnings: string[], durationMs: int }",
        AfterFailure =
            "Read userFacingMessage — it names which of these happened, and the right move is different for each. " +
            "AMBIGUOUS PROFILE (more than one free sketch): the sketch is fine and the tool refused to guess. Re-issue the SAME call with sketchName set to the one this feature needs; do NOT draw another sketch, which only adds a third candidate. " +
            "BUILT IN THE WRONG PLACE (a merge that produced a separate body, or material that does not touch the existing solid): the profile is fine and the DIRECTION or the plane is wrong. Read the per-body extents with get_body_topology, then re-issue the same call with flipDirection inverted or move the profile with sketch_move_entities; re-authoring the sketch leaves the original free in the tree. " +
            "THIN-WALL returned no feature: an open profile is LEGAL here, so do NOT close it — retry with an explicit depthMm, or a wallThicknessMm at or above the smallest radius the offset self-intersects. " +
            "OPEN OR INVALID SOLID PROFILE: get_sketch_introspection, fix only the coordinates it names, and re-issue ONE revised create_sketch — one closed chain, never two stacked rectangles. A circle-only sketch is a cut profile: use create_cut_extrude, not this tool.",
        ErrorTypes =
        [
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "Doc is not a Part; sketch is in active edit mode; depthMm missing or ≤0 for Blind/MidPlane; depth implausibly large (>10 m); thinFeature=true without a positive wallThicknessMm; endCondition='throughAll' or 'upToNext' on a part that has no solid body to terminate against",
                "Read userFacingMessage — it gives the exact corrective action. Retry once with corrections."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "FeatureExtrusion3 returned null (solid path) — sketch is in edit mode, the profile is not closed, or no sketch was found for auto-detection. FeatureExtrusionThin2 returned null (thinFeature=true) — an OPEN profile is LEGAL there, so the profile is rarely the cause; the usual cause is an end condition with nothing to bound it",
                "Thin-wall failure: retry once with an explicit depthMm — do NOT rewrite the sketch. Solid failure: confirm the profile has no open ends, then pass an explicit sketchName from list_features(). Report to user."),
            new ErrorTypeSpec(
                "ERROR",
                "Sketch not found by name; unexpected COM exception",
                "If userFacingMessage contains 'not found', call list_features() and retry once with the correct sketchName. Otherwise report to user."),
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new
                {
                    type = "string",
                    description =
                        "Optional. Name of the sketch to extrude (e.g. 'Sketch1'). If omitted, the executor uses the one free sketch in the feature tree and " +
                        "refuses with the candidate list when several exist. Strip the SolidWorks status prefix before passing: " +
                        "'(-) Sketch1' → 'Sketch1', '(f) MyProfile' → 'MyProfile'. The executor strips it too, but the plain " +
                        "name is cleaner.",
                },
                depthMm = new
                {
                    type = "number",
                    description =
                        "Extrusion depth in MILLIMETRES (e.g. 20 for 20 mm). For MidPlane this is the TOTAL thickness — SolidWorks splits it evenly about the sketch plane.",
                },
                endCondition = new
                {
                    type = "string",
                    description =
                        "End condition: 'blind' (default, fixed depth), 'throughAll' (through the entire body), 'midPlane' " +
                        "(symmetric about the sketch plane), 'upToNext' (grow until the next face of the body), or 'upToSurface' " +
                        "(grow until a referenced face — requires targetFacePid or targetFaceSelector; Part docs only). Aliases: " +
                        "'through_all', 'mid_plane', 'symmetric', 'up_to_next', 'up_to_surface', 'upToFace'.",
                },
                targetFacePid = new
                {
                    type = "string",
                    description =
                        "Required for endCondition='upToSurface': persistent reference id of the face/plane the extrusion stops " +
                        "at (from get_selection / locate_face). Must be a DIFFERENT face than the sketch's own plane.",
                },
                targetFaceSelector = new
                {
                    type = "string",
                    description =
                        "Alternative to targetFacePid for endCondition='upToSurface' (Part docs). Autonomous face pick, resolved fresh " +
                        "on every call (Part, no human selection needed). Tokens: front/back/top/bottom/left/right, +z/-z, +y/-y, " +
                        "+x/-x, largest/smallest, outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper.",
                },
                endCondition2 = new
                {
                    type = "string",
                    description =
                        "Optional direction-2 condition for a TWO-direction extrude: 'blind' (needs depth2Mm) or 'through_all'. " +
                        "Omit for a normal single-direction extrude. Not combinable with endCondition='midPlane'.",
                },
                depth2Mm = new
                {
                    type = "number",
                    description =
                        "Direction-2 depth in MILLIMETRES. Required when endCondition2='blind'; passing it alone implies " +
                        "endCondition2='blind'.",
                },
                flipDirection = new
                {
                    type = "boolean",
                    description =
                        "Optional. True to reverse the default extrusion direction. Default: false. " +
                        "DIRECTION (live-measured, SW 2025): with flipDirection unset, a BOSS grows ALONG the sketch plane's normal " +
                        "(front→+Z, top→+Y, right→+X) and a CUT drives AGAINST it (front→−Z, top→−Y, right→−X). Boss and cut are " +
                        "OPPOSITE on every plane — do not assume a cut follows the boss you just made. A part whose footprint came " +
                        "from a 'top' sketch lives in −Z. Getting this wrong does not error: the material is built in empty space " +
                        "and SolidWorks silently leaves you a SECOND, disconnected solid body. " +
                        "create_boss_extrude COMPUTES this for you on a standard-plane sketch: it measures where the body actually " +
                        "is and reverses the default when the swept volume would miss it entirely. So OMIT flipDirection unless you " +
                        "specifically mean the direction it names — passing it is an explicit override the host honours, and it " +
                        "DISABLES the correction.",
                },
                mergeToExisting = new
                {
                    type = "boolean",
                    description =
                        "Optional. True (default) = fuse the new material into the body it touches; the call then FAILS if it instead " +
                        "produces a new, disconnected solid, because that means the profile was built in empty space (almost always a " +
                        "flipDirection problem) and every later mass/CoG reading would describe a part in pieces. False = keep this " +
                        "boss as its OWN solid body. Only for a brief that asks for ONE part file holding several bodies; a product of " +
                        "separate parts is built as part files inserted into an assembly. " +
                        "Parts that carry load must TOUCH — land the new body's face ON the face it seats against. Never separate " +
                        "them with an air gap to keep the body count up, which leaves the assembly floating and unbuildable. " +
                        "And do not drive them THROUGH each other either: two solids occupying the same volume cannot both be " +
                        "manufactured, the shared material is counted twice in mass and centre of gravity, and the assembly " +
                        "reports an interference. If a spigot really must enter a socket, cut the socket with create_cut_extrude " +
                        "first so the two bodies meet at faces instead of sharing material.",
                },
                draftAngleDeg = new
                {
                    type = "number",
                    minimum = 0,
                    maximum = 89d,
                    description =
                        "Optional. Draft angle in degrees (e.g. 5 for 5° taper). 0 = no draft (default). Range: 0–89. On a two-direction extrude it applies to BOTH directions.",
                },
                draftOutward = new
                {
                    type = "boolean",
                    description =
                        "Optional. Draft direction. Default: true = inward — the section NARROWS as it travels away from the " +
                        "sketch plane, matching the SolidWorks 'Draft outward' checkbox left unchecked. Pass false for an " +
                        "outward flare. On a two-direction extrude the sense is measured from the SKETCH PLANE in each " +
                        "direction independently, so inward narrows BOTH ends and the widest section is at the sketch: a " +
                        "turret drawn on the deck and grown upward wants inward (true), which is also the mould-release " +
                        "direction for a part pulled off that face.",
                },
                thinFeature = new
                {
                    type = "boolean",
                    description =
                        "Optional. True = create a thin-wall extrusion instead of a solid one.",
                },
                wallThicknessMm = new
                {
                    type = "number",
                    description =
                        "Required when thinFeature=true. Wall thickness in MILLIMETRES (e.g. 2 for 2 mm) — the WALL, not how far " +
                        "the extrusion runs, which is depthMm. Ignored for solid extrusions.",
                },
                componentPath = new
                {
                    type = "string",
                    description =
                        "Assembly only. Instance name of the component whose part should receive the boss extrude (e.g. 'Crank Shaft final-1'). " +
                        "Required when the active document is an Assembly. Omit when the active document is already a Part. " +
                        "Use list_components() to find the correct instance name, and make sure a sketch exists inside that component first.",
                },
            },
            description = "depthMm is required when endCondition is Blind (the default) or MidPlane, and is otherwise unused: " +
                   "omit it for ThroughAll/UpToNext/UpToSurface, and with thinFeature=true when an EXISTING solid body " +
                   "bounds the wall — omitting it there means ThroughAll, which has nothing to pass through on a first " +
                   "feature and is refused. Send it only when you mean it — a 0 or null placeholder counts as unsent.",
        },
    };
}
