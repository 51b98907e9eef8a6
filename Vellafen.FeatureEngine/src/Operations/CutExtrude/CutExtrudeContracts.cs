/*
 * Holds the discovery and safety contract for the create_cut_extrude tool as one static object:
 * prompt text on when to use it, preconditions, guarantees, output shape, error codes with
 * guidance, usage notes and an input schema. Nothing here runs an operation; it is read-only data
 * that the dispatch layer consumes. The entity identity and input alias fields both reuse
 * SketchProfileReference.EntityInputAliases, so face and sketch references are recognised the same
 * way as in other profile-based tools.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.CutExtrude;

/// <summary>
/// Per-tool discoverability + safety contract for <c>create_cut_extrude</c>.
/// </summary>
public static class CutExtrudeContracts
{
    /// <summary>The wire name of the tool.</summary>
    public const string Name = "create_cut_extrude";

    /// <summary>
    /// Built once when the type initialises and shared by every reader. InputSchema is an anonymous
    /// object whose required list is empty, so the schema itself enforces no field. Cross-field
    /// rules are stated only in prose: profile precedence sketchName &gt; facePid &gt; faceSelector
    /// &gt; auto-detect, target faces only with upToSurface, and rectWidthMm only with facePid. The
    /// only numeric bounds the schema declares are draftAngleDeg from 0 to 89. DocType null and
    /// RequiresSelection false leave document type and selection checks to the listed
    /// preconditions.
    /// </summary>
    public static readonly NativeToolContract CreateCutExtrude = new()
    {
        HonoursUnitHint = true,
        UseWhen =
            "Create a new Cut-Extrude (material removal) from either an existing sketch or a planar face. To change an "
            + "existing cut, use edit_extrude; for standard drilled/tapped/counterbore holes, prefer create_hole_wizard.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField   = "sketchName",
        EntityIdentityFields = SketchProfileReference.EntityInputAliases,
        EntityInputAliases   = SketchProfileReference.EntityInputAliases,
        EntityResolutionHint =
            "facePid = the PROFILE face — the cut starts there.\n"
            + "targetFacePid = the TERMINATION face — the cut stops there.\n"
            + "These are DIFFERENT faces. Never pass a termination face as facePid, and never read a face selected\n"
            + "together with a depth ('cut 15 mm into this face') as a termination.\n"
            + "endCondition='upToSurface' still needs a profile from a DIFFERENT planar face — the flat face above the\n"
            + "boss (the pocket ceiling / flange underside), NOT a vertical cylindrical side — or from an existing sketch.",
        StaticPreconditions = [
            "Active document must be a Part (.sldprt) or Assembly (.sldasm).",
            "Sketch must not be in active edit mode. Exit the sketch first (green checkmark or Esc), then retry.",
            "The profile face — facePid, or the face resolved from faceSelector — must be PLANAR in every mode, "
            + "rectWidthMm included. Cylindrical, conical, and freeform faces cannot host a 2D sketch: the call fails "
            + "with PRECONDITION_FAILED ('SolidWorks requires a planar face'). To cut into a cylindrical boss, pass the "
            + "flat end face's own PID (locate_face / get_selection on that flat face), not the curved side."
        ],
        Guarantees = [
            "New Cut-Extrude feature appears in the Part feature tree immediately.",
            "featureName returned for immediate chaining (e.g. referencing in a follow-up operation).",
            "EditRebuild3 runs automatically after feature creation."
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, warnings: string[], durationMs: int }",
        AfterFailure =
            "A facePid that no longer resolves is STALE, not missing: any rebuild between capturing it and "
            + "using it invalidates it. Re-resolve the same face with locate_face (or pass a faceSelector token, "
            + "which re-resolves on every call) and re-issue — do NOT revert the build or re-author the part. "
            + "Read userFacingMessage. A cut needs its OWN sketch: once create_boss_extrude has consumed one it "
            + "cannot be cut again, and reusing the base profile is the most common cause of this failure. "
            + "Author a NEW sketch on the target face — create_sketch(faceSelector=…, entities=[…]) — and "
            + "re-issue with that sketchName and endCondition='through_all' for a through cut. A profile that "
            + "will not close is a coordinate problem, not an end-condition problem: read gaps[] from "
            + "get_sketch_introspection and close the chain exactly. For a grid of holes, create_hole_wizard "
            + "with positions=[{x,y},…] is one call and carries thread data a cut cannot. "
            + "Never answer that the step is impossible before the profile has actually closed.",
        ErrorTypes =
        [
            new ErrorTypeSpec(
                Code: "PRECONDITION_FAILED",
                Meaning: "Doc is not a Part; sketch is in active edit mode; depthMm missing or ≤0 for Blind/MidPlane; depth implausibly large (>10 m); no sketch found for auto-detection",
                AgentGuidance: "Read userFacingMessage — it gives the exact corrective action. For missing sketch: call list_features() and pass the correct sketchName. Retry once with corrections."),
            new ErrorTypeSpec(
                Code: "SILENT_FAILURE",
                Meaning: "FeatureCut4 returned null — most common causes: sketch is open (not closed), sketch geometry is invalid, no sketch found for auto-detection, OR Up-to-Surface could not measure plane-to-face distance (one of the face PIDs failed to resolve, or the profile face is non-planar)",
                AgentGuidance: "Ensure the sketch is fully closed (no open ends) and not in edit mode. Pass an explicit sketchName from list_features(). "
                    + "FOR UP-TO-SURFACE FAILURES: read userFacingMessage — it states which step failed (face resolution, planarity, etc.). "
                    + "NEVER substitute endCondition='blind' with a guessed depthMm — that creates a wrong-depth cut that silently violates the user's "
                    + "'cut to face X' intent. Instead: ask the user to re-select both the profile face (planar face hosting the sketch) and the "
                    + "termination face, run get_selection() to capture fresh PIDs, then retry create_cut_extrude with the same endCondition='upToSurface'. "
                    + "Report to user if it still fails."),
            new ErrorTypeSpec(
                Code: "ERROR",
                Meaning: "Sketch not found by name; unexpected COM exception",
                AgentGuidance: "If userFacingMessage contains 'not found', call list_features() and retry once with the correct sketchName. Otherwise report to user.")
        ],
        UsageNotes = [
            "The success result echoes a resolvedFace summary. An ambiguous faceSelector/targetFaceSelector refuses the cut — disambiguate with a facePid.",
            "facePid is the cut PROFILE. On its own it projects the face BOUNDARY — a circle on a shaft end — so a rectangular pocket needs rectWidthMm (and rectHeightMm) alongside it.",
            "Inside an assembly, pass componentPath so the cut lands in the part rather than as an assembly feature."
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new
                {
                    type = "string",
                    description = "Optional. Name of the sketch to cut from (e.g. 'Sketch2'). If omitted, the executor auto-detects the sketch ONLY when exactly one free top-level sketch exists; with 2+ candidates it returns PRECONDITION_FAILED (ambiguous — auto-detect order is not reliable) and you must pass sketchName explicitly. Strip the status prefix from list_features() display names: '(-) Sketch2' → 'Sketch2'."
                },
                depthMm = new
                {
                    type = "number",
                    description = "Cut depth in MILLIMETRES (e.g. 15 for a 15 mm blind pocket). Required for Blind and MidPlane; not required for ThroughAll (the default), UpToNext or UpToSurface. For MidPlane pass the TOTAL cut thickness — SolidWorks splits it evenly about the sketch plane."
                },
                endCondition = new
                {
                    type = "string",
                    description = "End condition: 'throughAll' (default, cuts through the entire body), 'blind' (fixed depth cut), 'upToSurface' (cut terminates at a face you name — requires targetFacePid), 'upToNext' (cut stops at the next face the geometry presents — no target face needed; the tool picks the direction that has material to remove), or 'midPlane' (symmetric about the sketch plane). Aliases: 'through_all', 'up_to_surface', 'upToFace', 'toFace', 'up_to_next', 'through_next', 'mid_plane', 'symmetric'. Inferred as 'blind' when depthMm is provided without an explicit endCondition. An unrecognized value is REFUSED, never silently replaced by the default."
                },
                flipDirection = new
                {
                    type = "boolean",
                    description = "Optional. True to reverse the default cut direction. Maps to the Dir parameter of FeatureCut4. Default: false. DIRECTION (live-measured, SW 2025): with flipDirection unset, a BOSS grows ALONG the sketch plane's normal (front→+Z, top→+Y, right→+X) and a CUT drives AGAINST it (front→−Z, top→−Y, right→−X). Boss and cut are OPPOSITE on every plane — do not assume a cut follows the boss you just made. A part whose footprint came from a 'top' sketch lives in −Z. Getting this wrong does not error: the material is built in empty space and SolidWorks silently leaves you a SECOND, disconnected solid body. create_cut_extrude RESOLVES this for you: when the direction it takes first removes no material, it retries the opposite one and reports which it used. So OMIT flipDirection unless you specifically mean the direction named above — do NOT probe the body first to decide it. Passing it is an explicit override the host honours."
                },
                flipMaterialSide = new
                {
                    type = "boolean",
                    description = "Optional. False (default) removes the material INSIDE the profile. True removes the material OUTSIDE it - the 'trim this plate down to my outline' cut. Maps to the Flip parameter of FeatureCut4; it is not flipDirection, which reverses which way the cut travels."
                },
                draftAngleDeg = new
                {
                    type = "number",
                    minimum = 0,
                    maximum = 89d,
                    description = "Optional. Draft angle in degrees for the cut walls (e.g. 5 for 5° taper). 0 = no draft (default)."
                },
                draftOutward = new
                {
                    type = "boolean",
                    description = "Optional. Draft direction. Default: true = inward — the cut narrows toward its far end, matching the SolidWorks 'Draft outward' checkbox left unchecked. Pass false for an outward flare. Only used when draftAngleDeg > 0."
                },
                componentPath = new
                {
                    type = "string",
                    description = "Assembly context only. Component instance name whose part receives the cut (e.g. 'Crank Shaft final-1'). REQUIRED when the active document is an Assembly — the cut routes into that component's part via Edit Part mode. Read from get_selection items[0].componentName or list_components()."
                },
                faceSelector = new
                {
                    type = "string",
                    description = "Autonomous face pick, resolved fresh on every call (Part, no human selection needed). Tokens: front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper."
                        + " This is the cut PROFILE: the outermost matching face is resolved and its boundary used as the profile."
                },
                targetFaceSelector = new
                {
                    type = "string",
                    description = "TERMINATION face for endCondition='upToSurface'. "
                        + "Autonomous face pick, resolved fresh on every call (Part, no human selection needed). Tokens: front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper."
                        + " Selectors resolve only against a Part document — in an assembly pass targetFacePid (or open_component_part first)."
                },
                facePid = new
                {
                    type = "string",
                    description = "Optional. Base64 persistent reference ID of the face to use as the cut PROFILE. When supplied (and sketchName is omitted), create_cut_extrude opens a sketch on the face and projects the face outer boundary via ConvertEntities/SketchUseEdge3. Read from get_selection().items[0].pid when the user has a face selected."
                },
                rectWidthMm = new
                {
                    type = "number",
                    description = "Optional. Width (mm) of the centered rectangle profile drawn on the face. Aliases accepted: rectWidth, widthMm, squareSizeMm, sizeMm."
                },
                rectHeightMm = new
                {
                    type = "number",
                    description = "Optional. Height (mm) of the centered rectangle profile. If omitted when rectWidthMm is set, defaults to rectWidthMm (square). Aliases accepted: rectHeight, heightMm."
                },
                targetFacePid = new
                {
                    type = "string",
                    description = "Required for endCondition='upToSurface'. Base64 persistent reference ID of the face or surface at which the cut TERMINATES; any face type is accepted — planar, cylindrical, etc. The executor selects this face with mark=1 (Direction-1 'Up To' reference) immediately after selecting the sketch profile, then calls FeatureCut4 with T1=swEndCondUpToSurface; when the profile face and this face are both planar and parallel it instead measures plane-to-plane distance and runs an equivalent blind cut (reliable in assembly context). How to obtain: select the termination face in SolidWorks → call get_selection() → use items[0].pid. Workflow: (1) establish the cut profile (existing sketchName or planar facePid for auto-sketch), (2) select the termination face → get_selection() → targetFacePid=items[0].pid, (3) call create_cut_extrude(endCondition='upToSurface', targetFacePid=..., sketchName|facePid=...)."
                },
            },
            required = Array.Empty<string>(),
            usageNotes = "Supply exactly one profile source: sketchName or facePid. When more than one is present the precedence is sketchName > facePid > faceSelector > auto-detect. targetFacePid/targetFaceSelector are ONLY used with endCondition='upToSurface'. Sending either with any other end condition is REFUSED (the cut would not stop at that face) — omit them, or pass endCondition='upToSurface'. targetFacePid wins over targetFaceSelector. rectWidthMm (+ optional rectHeightMm) requires facePid with sketchName omitted, and replaces the projected face boundary with a centered rectangle — use for square/rectangular hole requests."
        },
    };
}
