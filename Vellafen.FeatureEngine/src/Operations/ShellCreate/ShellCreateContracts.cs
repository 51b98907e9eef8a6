/*
 * Describes the shell-creation tool to the dispatch layer as data alone, with no logic. One static
 * contract object collects the tool's usage text, preconditions, guarantees, error kinds with
 * their recovery advice, output shape and input schema. The strings name the same fields in
 * several places: openFaceSelector, openFacePid, thicknessMm, maxInwardWallMm and resolvedFace
 * each appear in the hint, the preconditions, the error specs and the schema. Renaming or retyping
 * a field therefore means editing every string that names it. Nothing here checks that these texts
 * agree with each other or with what the host actually does.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ShellCreate;

/// <summary>
/// Holds only the one contract, so callers reach it as ShellCreateContracts.CreateShell without
/// creating an instance. Because the class is static, the field initializer runs once, when the
/// type is first used, and every later reader sees that same contract reference.
/// </summary>
public static class ShellCreateContracts
{
    /// <summary>
    /// RequiresSelection is false even though a human face selection is still one accepted way to
    /// name the opening. The selector and pid fields let a call pick its faces without a click, so
    /// a prior selection cannot be demanded up front. PrimaryEntityField points at thicknessMm,
    /// which is also the only name in the schema's top-level required list; every opening field is
    /// optional in the schema, and the preconditions and PRECONDITION_FAILED text enforce the need
    /// for an opening in prose. Units are millimetres throughout. By the VALIDATION_FAILED text,
    /// thicknessMm=3 is a 3 mm wall, 0 or -1 is refused, and 1500 (over 1 m) is refused as a
    /// probable unit error.
    /// </summary>
    public static readonly NativeToolContract CreateShell = new()
    {
        UseWhen = "Create a NEW Shell feature: hollow a solid body to a wall thickness, leaving the chosen face(s) open.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "thicknessMm",
        EntityResolutionHint =
            "• AUTONOMOUS: openFaceSelector='front' (or back/top/bottom/left/right, +z/-z/+y/-y/+x/-x, " +
            "'largest') opens the outermost planar face facing that way — no human click. " +
            "openFaceSelectors=['front','back'] opens several.\n" +
            "• EXACT: openFacePid/openFacePids name the openings outright and are preferred when you have them.\n" +
            "• MANUAL: user selects the face(s) in SolidWorks — confirm with get_selection — then call create_shell(thicknessMm=3).\n" +
            "• A front-plane-sketched plate's 'front face' is openFaceSelector='front' (normal +Z).\n" +
            "• Every result, success or refusal, echoes resolvedFace — read it instead of re-probing.",
        StaticPreconditions = [
            "Provide the open face(s): openFaceSelector/openFaceSelectors, openFacePid/openFacePids, or a human face selection made before the call.",
            "thicknessMm is in MILLIMETRES (thicknessMm=3 is a 3 mm wall). Never send metres.",
            "An inward wall must be strictly under the wall the opening admits. That maximum is measured from the opening's own boundary and the body depth behind it before the model is touched, and a thicker request is refused with maxInwardWallMm.",
            "Assembly context: human face selection + componentPath required (openFaceSelector is Part-only).",
        ],
        Guarantees = [
            "Creates a new Shell feature in the part feature tree (featureCountDelta = 1).",
            "Selected face(s) become open faces. Remaining surfaces become walls of the specified thickness.",
        ],
        ErrorTypes = [
            new ErrorTypeSpec("PRECONDITION_FAILED",
            "No open face (nothing selected AND no openFaceSelector/openFacePid, an assembly without componentPath, or a selector naming a curved face), OR thicknessMm at or above the wall the opening admits — that refusal carries maxInwardWallMm and costs no feature.",
            "Pass openFaceSelector, openFaceSelectors, or openFacePid(s), or have the user select a face. When maxInwardWallMm is present, retry once at the thicknessMm the resolution names — it was measured on this body, so bisecting is wasted turns."),
            new ErrorTypeSpec("VALIDATION_FAILED",
            "thicknessMm missing, ≤ 0, or implausibly large (> 1 m — probable unit error)",
            "Re-send thicknessMm as a positive value in MILLIMETRES. Relay userFacingMessage only when no wall thickness can be derived from the request."),
            new ErrorTypeSpec("SILENT_FAILURE",
            "InsertFeatureShell created no feature, or created one that opened no face " +
            "(a sealed hollow): the wall is too thick for the thinnest region it keeps, " +
            "or the body is not a solid. When the opening could not be measured up " +
            "front, the host then builds and removes trial shells, so the message names " +
            "the largest wall this body actually accepts as largestAcceptedWallMm.",
            "Retry ONCE at the thicknessMm the resolution names — do not binary-search " +
            "it yourself. If the message says even thin walls were rejected, the blocker " +
            "is the body or the opened face, not the thickness: check get_body_topology " +
            "and open an OUTER face."),
            new ErrorTypeSpec("ERROR", "COM exception or unexpected failure", "Report to user."),
        ],
        UsageNotes =
        [
            "openFaceSelectors names the faces to remove, so no human click is needed to shell autonomously.",
            "NON-UNIFORM WALLS ARE SUPPORTED: thicknessMm plus multiThicknessFaces is one call. Never approximate one with a manual cut; that leaves no editable Shell feature."
        ],
        RoutingHints =
        [
            "Hollowing a solid to a uniform wall is create_shell, never emit_solidworks_macro: the native path measures the wall the opening admits and refuses a thickness that would not build."
        ],
        OutputShape =
            "{ success: bool, featureName: string, featureCountDelta: int, warnings: string[], " +
            "durationMs: int, resolvedFace: { selector, normal, centroidMm, areaMm2, facePid }, " +
            "maxInwardWallMm: number }",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                thicknessMm = new { type = "number",
                    description = "Shell wall thickness in MILLIMETRES (e.g. 3 for 3 mm), never metres." },
                outward = new { type = "boolean",
                    description = "False (default) = hollow inward (remove inner material); True = add shell thickness outward from current surfaces." },
                openFaceSelector = new { type = "string",
                    description = "Autonomous PLANAR face pick, resolved fresh on every call (Part, no human selection needed). Tokens: front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper. The outermost matching planar face becomes the OPENING. The curved tokens (outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper) are REFUSED here: a shell opening is a planar face. Use openFaceSelectors to open more than one." },
                openFacePid = new { type = "string",
                    description = "Exact open-face pick: a persistent face reference from locate_face/get_selection/get_features_bulk. Preferred over openFaceSelector when available." },
                openFaceSelectors = new { type = "array",
                    description = "Several openings at once: ['front','back'] opens both faces. Same planar tokens as openFaceSelector, one entry per face.",
                    items = new { type = "string" } },
                openFacePids = new { type = "array",
                    description = "Several openings named exactly: persistent face references from locate_face/get_selection. Each is opened as given and is NOT expanded to co-planar neighbours.",
                    items = new { type = "string" } },
                componentPath = new { type = "string",
                    description = "Assembly context only: the component instance name whose face is selected (e.g. 'Housing-1'). Read from get_selection items[0].componentName. Omit for Part documents." },
                multiThicknessFaces = new { type = "array",
                    description = "PER-FACE wall thickness — for 'shell to 5 mm but leave the bearing seat full thickness'. Each entry keeps ONE face at its own wall while every other face uses thicknessMm. Omit for a uniform shell.",
                    items = new {
                        type = "object",
                        properties = new {
                            facePid = new { type = "string",
                                description = "Persistent face reference from locate_face/get_selection." },
                            thicknessMm = new { type = "number",
                                description = "Wall thickness this face keeps, in millimetres. Must be > 0." }
                        },
                        required = new[] { "facePid", "thicknessMm" }
                    } }
            },
            required = new[] { "thicknessMm" }
        }
    };
}
