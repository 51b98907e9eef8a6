using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.DraftCreate;

/// <summary>Tool contracts for the draft feature route.</summary>
public static class DraftCreateContracts
{
    /// <summary>Contract for create_draft.</summary>
    public static readonly NativeToolContract CreateDraft = new()
    {
        UseWhen = "Create a NEW draft feature in SolidWorks — tapered faces for mold/cast manufacturing.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "angleDeg",
        EntityResolutionHint =
            "NEUTRAL PLANE DRAFT (default):\n" +
            "  create_draft(angleDeg=3, neutralFaceSelector='top', propagationType=4) — nothing else to name.\n" +
            "\n" +
            "PARTING LINE DRAFT:\n" +
            "  create_draft(angleDeg=5, draftType='partingLine', partingLineEdgeSelector='all top',\n" +
            "               neutralFaceSelector='top').\n" +
            "  The parting line IS the edge chain plus the Mark=1 neutral face that sets the direction of pull —\n" +
            "  there is no separate Parting Line feature to create first.",
        StaticPreconditions = new[]
        {
            "A neutral FACE is required for BOTH draft types: neutralFaceSelector, neutralFacePid, or a live viewport selection — the tool resolves the named face itself and never needs a human click.",
            "draftType='partingLine' also requires the parting-line edge chain: partingLineEdgeSelector, partingLineEdgePids, or a live edge selection."
        },
        Guarantees = new[]
        {
            "Creates a new Draft feature in the part feature tree (featureCountDelta = 1).",
            "SolidWorks rebuilds the model automatically after creation."
        },
        OutputShape  = "{ success: bool, featureName: string, featureCountDelta: int, warnings: string[], durationMs: int }",
        ErrorTypes   = new[]
        {
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "No neutral face named or selected; neutralFacePid unusable; assembly doc without componentPath; parting-line draft with no edge chain.",
                "Retry with neutralFaceSelector, or locate_face then neutralFacePid; for parting-line draft add partingLineEdgeSelector or partingLineEdgePids from locate_edge. An unusable neutralFacePid is reported as STALE (a rebuild invalidated it → re-probe, or pass neutralFaceSelector) or MALFORMED (it never decoded → resend the value exactly as returned). Do not ask the user to click."),
            new ErrorTypeSpec("VALIDATION_FAILED",
                "angleDeg missing or ≤ 0.",
                "Relay userFacingMessage to user. Stop."),
            new ErrorTypeSpec("SILENT_FAILURE",
                "InsertMultiFaceDraft returned no feature — geometry invalid, angle too large, or wrong face selected.",
                "The message names the measured cause; act on it. Verify the neutral face is planar and the angle is within 1–45°, then retry."),
            new ErrorTypeSpec("ERROR",
                "COM exception or unexpected failure.",
                "Report to user.")
        },
        UsageNotes   = new[]
        {
            "The result carries draftReadback with the type and angle read back off the created feature. If it disagrees with what you asked for, the feature is still in the tree — delete it before retrying.",
            "SILENT_FAILURE names the measured cause in userFacingMessage — act on that measurement rather than retrying the same call."
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                angleDeg = new
                {
                    type = "number",
                    description = "Draft angle in DEGREES (e.g. 3 for 3°, 5 for 5°). Never send radians."
                },
                draftType = new
                {
                    type = "string",
                    @enum = new[] { "neutralPlane", "partingLine" },
                    description = "Default 'neutralPlane'."
                },
                neutralFacePid = new
                {
                    type = "string",
                    description = "PID of the neutral reference face (Mark=1), from locate_face or get_selection items[0].pid; no viewport selection required. Pass it together with neutralFaceSelector for exact targeting with a fallback — a PID that no longer resolves is then replaced by the selector and the substitution reported in the result. On its own, a PID that no longer resolves is REFUSED, never silently swapped for the first selected face."
                },
                neutralFaceSelector = new
                {
                    type = "string",
                    description = "Names the NEUTRAL reference face geometrically. Autonomous face pick, resolved fresh on every call (Part, no human selection needed). Tokens: front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper. An ambiguous selector is REFUSED with the tied faces and their facePids listed, never guessed. Assemblies must use neutralFacePid instead."
                },
                partingLineEdgePids = new
                {
                    type = "array",
                    description = "Parting-line draft only: the edges forming the parting line (Mark=4). Obtain each from locate_edge → edgePid; no viewport selection required.",
                    items = new { type = "string" }
                },
                partingLineEdgeSelector = new
                {
                    type = "string",
                    description = "Parting-line draft only: names the parting-line edge chain geometrically — e.g. 'all top', 'all sharp', 'all vertical'. Same vocabulary create_fillet/create_chamfer accept for edgeSelector; resolved at use time and refused when it ties."
                },
                propagationType = new
                {
                    type = "integer",
                    @enum = new[] { 0, 1, 2, 3, 4 },
                    description = "0=explicit faces selected (Mark=2) alongside the neutral face, 1=tangent, 2=all neighbours, 3=inner loop, 4=outer loop. Default 4, which drafts every outer side face from the neutral face automatically."
                },
                flipDirection = new
                {
                    type = "boolean",
                    description = "Reverse the draft direction (default: false)."
                },
                componentPath = new
                {
                    type = "string",
                    description = "Assembly only: component instance name from get_selection items[0].componentName."
                }
            },
            required = new[] { "angleDeg" }
        }
    };
}
