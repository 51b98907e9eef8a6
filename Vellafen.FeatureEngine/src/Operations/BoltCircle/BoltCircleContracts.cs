/*
 * Declares the create_bolt_circle tool contract as data, with no drilling logic of its own: one
 * static value holds the usage guidance, selection rules, preconditions, guarantees, error types,
 * output shape and a JSON-schema-shaped description of the accepted inputs. The holeFamily and
 * endCondition choices are read from the HoleFamily and HoleEndCondition enums, so those lists
 * always match the enum members. Only count is required by the schema. Whether a usable face was
 * supplied, through faceSelector, facePid or both, is left to the run-time check that the
 * PRECONDITION_FAILED entry describes.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.HoleWizard;
using SwConst = SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.BoltCircle;
/// <summary>
/// Contract for <c>create_bolt_circle</c> — an N-hole ring at a given pitch
/// radius on a face, produced by ONE atomic call.
/// </summary>
/// <remarks>
/// Two realisations, chosen by <c>holeFamily</c> / <c>holePath</c>:
/// <list type="bullet">
/// <item><description><b>Simple / cutExtrude</b> (default): one sketch of N
/// circles lying on the pitch circle, one <c>FeatureCut4</c>. Needs no Toolbox
/// part.</description></item>
/// <item><description><b>Hole Wizard</b> (Toolbox families, or Simple with
/// <c>holeWizard</c>): exactly ONE <c>HoleWizard5</c> feature carrying all N
/// placement points.</description></item>
/// </list>
/// </remarks>
public static class BoltCircleContracts
{
    public static readonly NativeToolContract CreateBoltCircle = new()
    {
        UseWhen =
            "Holes arranged in a CIRCLE or RING on a face — 'bolt circle', 'ring of " +
            "holes', 'N holes in a circle', 'circled around', 'equally spaced around', " +
            "'evenly spaced 360°' — as ONE cut feature in one call. It leaves no pattern " +
            "in the tree: build the seed hole and call create_circular_pattern instead " +
            "whenever the request asks to pattern or replicate a hole, or the ring's " +
            "count and spacing must stay editable afterwards. Holes in a LINE, a ROW, or " +
            "ALONG AN AXIS need create_hole_wizard + create_linear_pattern instead.",
        DocType = null, // face-onto-face placement — assemblies legal
        RequiresSelection = false,
        PrimaryEntityField = "facePid",
        EntityIdentityFields = ["facePid"],
        SelectionRequirement =
            "A face to drill — faceSelector (Part, autonomous) OR facePid " +
            "(human selection / assembly)",
        StaticPreconditions =
        [
            "The target face is planar.",
            "The pitch circle fits inside the face material.",
        ],
        Guarantees =
        [
            "All N holes come from one feature ⇒ identical geometry and one end condition " +
                "across every instance, with no per-instance recompute.",
            "A cutExtrude ring's placement sketch is fully defined by one hole diameter, the " +
                "pitch radius and the spacing angle.",
        ],
        AfterFailure =
            "Read userFacingMessage, apply the guidance for the returned errorType, and retry. " +
            "Output [ANSWER] only when the step is truly blocked or the full [PLAN] is complete.",
        OutputShape =
            "{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string }",
        ErrorTypes =
        [
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "No usable target face (absent, stale facePid, unresolvable faceSelector, or " +
                    "non-planar), a missing required input, or a pitch circle that does not fit " +
                    "the face.",
                "Stale or unresolvable face → pass faceSelector and facePid together; otherwise " +
                    "correct the named input."),
            new ErrorTypeSpec(
                "ERROR",
                "Sketch creation, circle drawing, or Cut-Extrude failed (Simple path), or the " +
                    "Hole Wizard failed (Toolbox path).",
                "Retry with a smaller pcdRadiusMm, an explicit holeDiameterMm, or a fresh facePid."),
        ],
        UsageNotes =
        [
            "STANDARD CALL (autonomous Part build): { faceSelector: 'top', count: 6 }. Nothing else.",
            "STANDARD CALL (human selected a face / assembly): " +
                "{ facePid, count: 6, componentPath }.",
            "No get_face_geometry probe is needed before this call.",
        ],
        Composition =
            "Single atomic call. Simple path: one sketch of N circles on the pitch circle → one " +
            "FeatureCut4 through-all, no Toolbox dependency. Toolbox families instead emit ONE " +
            "HoleWizard5 carrying all N placement points. Either way the tree gains ONE cut and " +
            "no pattern feature, and no axis is resolved: there is no seed, nothing downstream " +
            "can edit the count or spacing as pattern parameters, and " +
            "suppress_pattern_instance has no instance to skip. Chain create_hole_wizard + " +
            "create_circular_pattern by hand when any of that is needed, or for a partial arc " +
            "(spacingAngleDeg / totalAngleDeg live there; this tool does not do arcs).",
        InputSchema = new
        {
            type = "object",
            description =
                "A target face is required: faceSelector (Part) or facePid — or BOTH, which is " +
                "the most durable call: the exact verified face, with the selector re-resolving " +
                "it if that facePid has gone stale. Assembly requires facePid + componentPath. " +
                "Give the pitch circle at most one way: pcdRadiusMm, pcdDiameterMm, or pcdRadiusM.",
            properties = new
            {
                faceSelector = new
                {
                    type = "string",
                    description =
                        "Autonomous face pick, resolved fresh on every call (Part, no human " +
                        "selection needed). Tokens: " +
                        "front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, " +
                        "outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, " +
                        "conical/cone/taper. NOT a stable reference: it names whichever face fits " +
                        "the word today, and later features can move that answer to a different " +
                        "face (add pads under a plate and 'bottom' stops meaning the plate). Fails " +
                        "as ambiguous rather than guessing when the word no longer names one " +
                        "obvious face.",
                },
                facePid = new
                {
                    type = "string",
                    description =
                        "Persistent face reference from locate_face / get_selection — the exact " +
                        "face to drill into, and the ONLY stable way to name one; a stale one " +
                        "fails loudly instead of silently drilling elsewhere.",
                },
                componentPath = new
                {
                    type = "string",
                    description =
                        "Component instance name (e.g. 'Crank Shaft final-1') from " +
                        "get_selection items[0].componentName.",
                },
                count = new
                {
                    type = "integer",
                    description =
                        "Number of holes in the bolt circle. Must be ≥ 2.",
                },
                pcdRadiusMm = new
                {
                    type = "number",
                    description =
                        "Pitch-circle RADIUS in millimetres (e.g. 30 → holes 60 mm apart across " +
                        "the ring). Omit for vague prompts — auto-derived from the face at ≈30 % " +
                        "of its half-extent, capped at 25 mm.",
                },
                pcdDiameterMm = new
                {
                    type = "number",
                    description =
                        "Pitch-circle DIAMETER in millimetres. Bolt circles are conventionally " +
                        "quoted as a diameter ('a 40 mm bolt circle' → pcdDiameterMm=40), so send " +
                        "that here rather than halving it into pcdRadiusMm yourself.",
                },
                pcdRadiusM = new
                {
                    type = "number",
                    description =
                        "Pitch-circle radius in metres (alternative to pcdRadiusMm).",
                },
                holeDiameterMm = new
                {
                    type = "number",
                    description =
                        "Hole diameter in millimetres (Simple path only). Default 6 mm.",
                },
                holeDiameterM = new
                {
                    type = "number",
                    description =
                        "Hole diameter in metres (Simple path only, alternative to holeDiameterMm).",
                },
                startAngleDeg = new
                {
                    type = "number",
                    description =
                        "Start angle of the first hole on the face, in degrees. Default 0.",
                },
                holeFamily = new
                {
                    type = "string",
                    @enum = System.Enum.GetNames<HoleFamily>(),
                    description =
                        "Hole family: Simple (default — sketch+cut, no Toolbox), Tap, PipeTap, " +
                        "Counterbore, Countersink (Toolbox-backed). A value outside this list is " +
                        "REFUSED, never replaced by Simple.",
                },
                holePath = new
                {
                    type = "string",
                    description =
                        "How Simple holes are cut: 'cutExtrude' (default) sketches N circles and " +
                        "cuts them; 'holeWizard' makes ONE Hole Wizard feature carrying all N " +
                        "points, so the ring reads as native holes in the tree. Ignored by " +
                        "Toolbox families, which always use the Hole Wizard.",
                },
                holeSizeString = new
                {
                    type = "string",
                    description =
                        "Hole size string. Tap: 'M6x1'. PipeTap: '1/8-27 NPT'. For Simple, use " +
                        "holeDiameterMm instead.",
                },
                endCondition = new
                {
                    type = "string",
                    @enum = System.Enum.GetNames<HoleEndCondition>(),
                    description =
                        "Default ThroughAll. A value outside the enum is REFUSED, never silently " +
                        "replaced.",
                },
                holeDepthMm = new
                {
                    type = "number",
                    description =
                        "Hole depth in millimetres, used only with Blind. The bare alias 'depth' " +
                        "is also millimetres.",
                },
            },
            required = new[] { "count" },
        },
    };
}
