/*
 * Declares, as static data only, the contract that describes the hole-creation tool to its caller:
 * when to use it, its preconditions and guarantees, how to read its result and errors, and a JSON
 * Schema for its arguments. The single static readonly field is built once by an object
 * initializer and holds no behaviour, so nothing here runs per call. The alias lists for the face
 * identity and input fields are taken from HoleWizardInputNormalizer rather than written out here,
 * so the contract and the normaliser share one copy of those names. The argument schema is
 * assembled from System.Text.Json.Nodes objects, which can be written out as JSON as they stand.
 */
using System.Text.Json.Nodes;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Declarative contract for the Hole Wizard tool (Native Tool Contract).
/// </summary>
public static class HoleWizardContracts
{
    /// <summary>
    /// Built once during type initialization and shared by every reader; readonly fixes only the
    /// reference, so the JsonObject schema and the arrays inside it stay mutable, and a change made
    /// by any consumer would be seen by all later ones. The schema's required list names only
    /// holeFamily, size and endCondition. The rule that one of faceSelector or facePid must be
    /// given, and that componentPath is needed in an assembly, appears only in description and
    /// precondition text, so a plain schema validator would accept a call with neither. Each
    /// positions item must carry both x and y.
    /// </summary>
    public static readonly NativeToolContract CreateHoleWizard = new()
    {
        UseWhen = "Create a new Hole Wizard hole (drill, tap, pipe tap, counterbore, countersink) on a face of a Part, or on a component face inside an Assembly.",
        HonoursUnitHint = true,
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "facePid",
        EntityIdentityFields = HoleWizardInputNormalizer.EntityIdentityAliases,
        EntityInputAliases = HoleWizardInputNormalizer.EntityInputAliases,
        SelectionRequirement = "A planar face — pass faceSelector (Part) or facePid",
        StaticPreconditions =
        [
            "A target face: faceSelector (Part, autonomous) OR facePid (from get_selection / get_face_geometry).",
            "The face must be a PLANAR face (surfaceType 4001). A cylindrical, conical, spherical or toroidal face is refused BEFORE anything is created.",
            "In Assembly context: facePid + componentPath are required (the component owning the face).",
        ],
        Guarantees = ["The new feature appears in the feature tree immediately."],
        AfterSuccess = "Always chain on the receipt featureName, never a guessed name. Surface receipt warnings verbatim — a Cut-Extrude in place of a Hole Wizard feature is a degradation, not a naming convention.",
        AfterFailure = "Agent mode: failure is NOT terminal. Read userFacingMessage and RETRY with corrected args. The executor has already swept the Toolbox triplets internally, but another native path may still work. Output [ANSWER] only when the [PLAN] step is truly blocked or every step succeeded.",
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new("PRECONDITION_FAILED", "Required input or state is missing",
                "Stale facePid, or a selector that resolved to the wrong face: call locate_face for a fresh facePid or try another selector token, then retry."),
            new("SILENT_FAILURE", "API accepted the call but no feature was created",
                "The hole landed off the material or on the wrong face: retry with positionRef=\"faceCenter\", positionX=0, positionY=0, or with a facePid from locate_face."),
            new("ERROR", "Unexpected COM exception", "Report to user."),
        ],
        UsageNotes =
        [
            "The Toolbox standard and fastener type are NEVER yours to pick — the executor sweeps them for every family. Send nothing else about the catalogue.",
            "Tap: a missing pitch is completed from the ISO coarse table, a fine pitch with no Toolbox row falls back to the coarse designation, and a size no row matches at all is cut as a tap-drill bore (major minus pitch).",
            "PipeTap requires endCondition=\"Blind\". Without an ANSI Inch Toolbox the executor falls back to ISO G as the nearest equivalent.",
            "Simple (= swWzdHole) with a bare Ø runs SimpleHole2 and needs no Toolbox; with a fastener designation it runs HoleWizard5 Drill/Clearance out of Toolbox and the feature type is HoleWzd. Legacy with a plain Ø is the same SimpleHole2 path.",
            "Face normal direction does NOT restrict hole placement. SolidWorks drills into the solid from whichever face is selected — top, bottom, side, or any face regardless of which way normalY/normalZ points. NEVER refuse to drill because a face normal points 'downward' or 'outward'.",
            "locate_face reports centroidXMm/centroidYMm/centroidZMm in MODEL space while positionX/positionY are an IN-PLANE offset from positionRef. A model-space key, or a third axis on the placement point, is REFUSED rather than dropped — name the face with facePid/faceSelector instead.",
            "depth=0/diameter=0 returned by get_feature_details on a successful HoleWzd feature is a KNOWN Toolbox reporting artifact — NOT a failure. The feature IS in the model.",
            "Assembly: the executor enters Edit Part mode, runs HoleWizard5 on the in-context component, exits, then rebuilds. The new feature lives in the component's part document.",
        ],
        Composition = """
                      N INDEPENDENT HOLES ON ONE FACE (not a ring — e.g. "3 M6 holes on this face", a line, corners):
                        ONE call carrying every point in positions, measured from positionRef (prefer faceCenter). Do NOT call
                        create_hole_wizard once per hole.
                        SQUARE / RECTANGULAR GRID when the points are unknown: create_sketch(faceSelector, one circle per hole) → create_cut_extrude(through_all). Do NOT use create_boss_extrude on circle sketches.
                      """,
        RoutingHints =
        [
            "A RING of holes → create_bolt_circle. Several holes on one face that are not a ring → ONE create_hole_wizard call with positions=[{x,y},…].",
            "An EXISTING Hole Wizard feature → edit_hole_wizard. An existing plain or patterned cut hole → set_hole_diameter.",
            "Nobody has picked anything: pass faceSelector and let it resolve. set_selection on a FEATURE does not select a FACE.",
            "Only when a human has already picked a specific face is get_selection's pid the right facePid.",
            "On failure mid-build: re-resolve the face, move positionXMm/positionYMm, or fall back to create_sketch + create_cut_extrude — and keep going.",
        ],
        InputSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["faceSelector"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Autonomous face pick, resolved fresh on every call (Part, no human selection needed). Tokens: front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper. Use this in a build to place the hole on a face without anyone clicking. Provide faceSelector OR facePid. Curved tokens (outer/od, bore/id, cylindrical, conical) are REFUSED here: the Hole Wizard positions every hole in a 2D placement sketch and only a PLANAR face (surfaceType 4001) can host one.",
                },
                ["facePid"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Persistent face reference ID from get_selection or get_face_geometry. Required in Assembly context and when a human selected a specific face; otherwise prefer faceSelector.",
                },
                ["holeFamily"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Hole type. Simple = drill or clearance hole. Tap = metric or unified machine threads. Counterbore = CBORE. Countersink = CSINK. PipeTap = NPT, BSPT or BSPP. Legacy = free-size non-Wizard bore.",
                },
                ["size"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Size string as shown in Hole Wizard, always a DIAMETER (a 10 mm radius is '20'). Metric tap: 'M6x1', 'M10x1.5', or bare 'M6'. Unified inch tap: '1/4-20', '1 1/4-12', '#10-32' (diameter-threads per inch; a UNC/UNF suffix is optional). Counterbore and Countersink: the bare metric designation of the FASTENER the hole is sized for, no pitch suffix ('M6', not 'M6x1'). Simple: a bare Ø ('6', '10mm') drills that diameter, a fastener designation ('M6') gives its clearance hole. PipeTap NPT: '1/4-18 NPT', '1/2-14 NPT', '3/8-18 NPT' (always include thread count; bare fractions like '1/4' are auto-expanded). ISO G (BSPP, parallel): 'G1/4', 'G1/2'. ISO Rc (BSPT, tapered): 'Rc1/4', 'Rc1/2'.",
                },
                ["endCondition"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Blind or ThroughAll.",
                },
                ["depth"] = new JsonObject
                {
                    ["type"] = "number",
                    ["description"] = "Hole depth in MILLIMETRES by default (a bare number is mm — e.g. 15). Pass metres via depthM/depthMeters. May be sent as a JSON string. Required whenever endCondition=Blind (all families, PipeTap included) — omitting it is refused, not defaulted.",
                },
                ["depthUnit"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional. When \"mm\", depth is in millimetres (e.g. depth=15, depthUnit=mm).",
                },
                ["positionX"] = new JsonObject
                {
                    ["type"] = "number",
                    ["description"] = "Optional. X offset on the face's local sketch plane, measured from positionRef, in MILLIMETRES (positionXMm is the same field; positionXm is metres). SEED for a manual create_circular_pattern: the PCD radius R > 0 (e.g. 30 for a 30 mm PCD radius) — at 0 the seed sits ON the rotation axis, FeatureCircularPattern5 silently returns null and the pattern fails with SILENT_FAILURE.",
                },
                ["positionRef"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Optional. What positionX/positionY are measured FROM. Default \"faceCenter\": the face's actual centre, which the tool measures and projects into the sketch basis for you, so positionX=0 is dead centre and positionX=20 is 20 mm out; it serves every hole family, in a Part and on an assembly component face (facePid + componentPath). \"sketchOrigin\" is SolidWorks' native face-sketch origin — the MODEL ORIGIN projected onto the face — which is NOT the middle unless the feature happens to be modelled centred on the origin, and on a face offset in-plane it lands off-centre, often on a corner or clean off the material. Send it only when the user explicitly named the model origin.",
                },
                ["positionY"] = new JsonObject
                {
                    ["type"] = "number",
                    ["description"] = "Optional. Y offset on the face's local sketch plane, measured from positionRef, in MILLIMETRES (positionYMm is the same field; positionYm is metres). For a manual create_circular_pattern seed: 0, putting the seed on the sketch X axis.",
                },
                ["positions"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "Optional. N placement points for ONE Hole Wizard feature (SolidWorks multiple-hole placement). Each entry is {x,y} or [x,y] in MILLIMETRES from positionRef, and overrides bare positionX/positionY. Use for \"3 holes on this face\", a line, or corners — e.g. positionRef=\"faceCenter\" with positions=[{x:0,y:-20},{x:0,y:0},{x:0,y:20}].",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["x"] = new JsonObject { ["type"] = "number", ["description"] = "X offset of this hole on the face's local sketch plane, in MILLIMETRES from positionRef. Same axis and origin as positionX." },
                            ["y"] = new JsonObject { ["type"] = "number", ["description"] = "Y offset of this hole on the face's local sketch plane, in MILLIMETRES from positionRef. Same axis and origin as positionY." },
                        },
                        ["required"] = new JsonArray("x", "y"),
                    },
                },
                ["componentPath"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Required when the active document is an Assembly: the full component instance path owning the face (e.g. 'SubAsm-1/Crank Shaft final-1'). Read from get_selection items[0].componentName. Ignored when the active document is a Part.",
                },
                ["targetRef"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "Optional durable face target from a prior probe. Carries the assembly-namespace PID and context fingerprint and is revalidated before creation.",
                },
            },
            ["required"] = new JsonArray("holeFamily", "size", "endCondition"),
            ["description"] = "Provide a target face via faceSelector (Part, autonomous) OR facePid (human selection / assembly).",
        },
    };
}
