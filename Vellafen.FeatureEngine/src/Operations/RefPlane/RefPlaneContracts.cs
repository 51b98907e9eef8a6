using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.RefPlane;

/// <summary>Loader-visible reference plane contract entries.</summary>
public static class RefPlaneContracts
{
    /// <summary>create_reference_plane contract used for loader discovery.</summary>
    public static readonly NativeToolContract CreateReferencePlane = new()
    {
        UseWhen = "Create a new Reference Plane feature in the active Part or Assembly. " +
            "This tool CREATES a new plane — to edit an existing one use the appropriate edit tool.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "reference1",
        EntityIdentityFields = ["reference1"],
        EntityResolutionHint =
            "• Standard plane names: 'Top Plane', 'Front Plane', 'Right Plane' — pass verbatim.\n" +
            "• User-defined planes: call list_features(typeFilter='plane') for the exact name.\n" +
            "• Edges and vertices: get_selection() FIRST — it is the only source that knows which entities the user meant. " +
            "If the selection is empty or was cleared by a locate_* call, read get_body_topology() → vertices[i].pid " +
            "(Part and Assembly), or locate_vertex() → vertexPid (Part only, and it clears the selection).",
        StaticPreconditions =
        [
            "Active document must be a Part or Assembly.",
            "For 'angle': a plane is NOT a valid hinge — plane+plane returns null. For standard planes " +
                "(Front/Top/Right) the executor auto-selects the default axis by MATERIALIZING it from two " +
                "standard planes, and reports the axis it added. 'X Axis'/'Y Axis'/'Z Axis' are not features: " +
                "a stock part carries no default axis features and those names resolve to nothing.",
            "For 'threePoint': reference1, reference2, reference3 must all be non-collinear vertex PIDs.",
        ],
        Guarantees =
        [
            "New Reference Plane feature appears in the Part or Assembly feature tree immediately.",
            "featureName is returned for chaining.",
            "EditRebuild3 runs automatically after feature creation.",
        ],
        AfterSuccess = "featureName names the plane: pass it as create_sketch(plane=…, entities=[…]) or as the " +
            "sketchPlane of create_boss_extrude. No set_selection call is needed.",
        AfterFailure = "Read userFacingMessage and correct the reference it names. In multi-step builds, retry once before [ANSWER].",
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "A StaticPreconditions rule or a schema requirement was not met: doc type, an empty reference, " +
                    "or a missing / out-of-range magnitude",
                "Read userFacingMessage for the exact corrective action. Retry once with corrections."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "InsertRefPlane returned null — reference entity unresolvable, invalid plane definition " +
                    "(e.g. 3 collinear vertices, degenerate geometry, or unknown hinge entity). " +
                    "For 'angle' planes: may also occur when the auto-selected default hinge axis was not " +
                    "visible/accessible in the document.",
                "For 'angle': retry with reference2 as an edge PID, or create the hinge first via " +
                    "create_reference_axis (axisType='twoPlanes'). For 'threePoint': re-read fresh vertex " +
                    "PIDs from get_body_topology() and pick three that are not collinear — do NOT ask the " +
                    "user to re-select. Verify reference1 via list_features."),
            new ErrorTypeSpec("ERROR", "Reference entity not found by name; unexpected COM exception",
                "Call list_features() to confirm plane names. Report to user."),
        ],
        UsageNotes =
        [
            "Idempotency: every call creates a new Reference Plane — calling twice produces two planes.",
            "On failure, userFacingMessage names which reference did not resolve — fix reference1/reference2 and retry once.",
        ],
        InputSchema = new
        {
            type = "object",
            description = "Give the offset at most one way: offsetMm or offsetM, never both.",
            properties = new
            {
                planeType = new { type = "string", description = "How the plane is defined: 'offset' (parallel, offset by a distance — default), 'angle' (rotated about a hinge relative to a reference plane), 'threePoint' (through exactly 3 vertices), 'midplane' (halfway between reference1 and reference2 — two planes or two planar faces), or 'parallelThroughPoint' (parallel to reference1, passing through the vertex reference2)." },
                reference1 = new { type = "string", description = "Primary reference. For 'offset'/'angle'/'midplane'/'parallelThroughPoint': a plane name or planar face PID. For 'threePoint': the first vertex PID." },
                offsetMm = new { type = "number", description = "Offset distance in MILLIMETRES (e.g. 40 for 40 mm). Required for planeType='offset'. Aliases: 'offset', 'distance'; 'above'/'below' only on the Top Plane. Pass a signed coordinate directly — offsetMm=-210 is offsetMm=210 with flipOffset=true. Under 0.05 mm is refused as a metres-shaped value. DIRECTION (live-measured): with flipOffset unset the plane sits along reference1's OWN normal — front→+Z, top→+Y, right→+X — never global up; a NEGATIVE offsetMm is the other side. Nothing corrects this for you: there is no body to measure against." },
                offsetM = new { type = "number", description = "Offset distance in METRES, for a caller that already holds the value in metres (offsetM=0.04 is the same plane as offsetMm=40)." },
                angleDeg = new { type = "number", description = "Rotation angle in DEGREES (e.g. 45 for 45°). Required for planeType='angle'." },
                flipOffset = new { type = "boolean", description = "Optional. True to offset against reference1's own normal. Default: false." },
                reference2 = new { type = "string", description = "Secondary reference (mark 1). For 'angle': the hinge, i.e. the rotation axis — an edge PID, a sketch line, or the name of a reference axis that already exists in the tree (e.g. 'Axis1' from create_reference_axis); omit it for standard planes. For 'threePoint': the second vertex PID. For 'midplane': the second plane name or planar face PID. For 'parallelThroughPoint': the vertex/sketch-point PID the plane passes through." },
                reference3 = new { type = "string", description = "Third reference (mark 2). For 'threePoint' only: the third vertex PID." },
                componentName = new { type = "string", description = "Optional. Assembly component instance name from list_components() (e.g. 'Bracket-1'). Omit to create the plane at the assembly level; provide only to create inside a component part." },
            },
            required = new[] { "reference1" },
        },
    };
}
