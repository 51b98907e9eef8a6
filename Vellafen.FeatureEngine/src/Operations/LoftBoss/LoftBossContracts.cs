/*
 * Declares the static contract that describes create_loft to the dispatch layer. It covers when to
 * use the tool, its preconditions and guarantees, the result shape, error categories with recovery
 * hints, and the JSON input schema. The prose is guidance for the caller, while the executor runs
 * its own checks on document type, active sketch, profile count and thin-wall thickness. The
 * accepted strings for tangency and guide-curve influence come from LoftEndTangencyNames and
 * LoftGuideCurveInfluenceNames, so the schema follows those lists rather than repeating them.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.LoftBoss;

/// <summary>
/// Contract for <c>create_loft</c>.
/// </summary>
public static class LoftBossContracts
{
    /// <summary>
    /// RequiresSelection is false because the executor clears the selection and then selects the
    /// sections itself, by name. PrimaryEntityField and EntityIdentityFields both point at
    /// profileSketchNames, which is also the only required property. A JSON schema cannot say that
    /// wallThicknessMm depends on thinFeature, so that rule is stated in notes and is checked by
    /// the executor's spec validation. Thickness is given in millimetres here, but the executor
    /// reads a metre value from the spec. Both tangent lengths are bounded to 0.1–10.0, with 1.0 as
    /// the stated default.
    /// </summary>
    public static readonly NativeToolContract CreateLoft = new()
    {
        UseWhen =
            "Create a new Lofted Boss/Base feature by blending two or more existing profile sketches, " +
            "optionally guided by guide curves and/or a centerline. ADDS material. To REMOVE a blended " +
            "shape whose cross-section changes between stations, use create_lofted_cut — create_cut_extrude " +
            "can only cut a constant prism.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "profileSketchNames",
        EntityIdentityFields = new[] { "profileSketchNames" },
        StaticPreconditions = new[]
        {
            "Active document must be a Part (.sldprt) or Assembly (.sldasm).",
            "At least two profile sketches must already exist in the document.",
            "No sketch may be in active edit mode. Exit all sketches before calling.",
            "Profiles should be blend-compatible (all closed for a solid loft, or all open for an open/thin loft).",
            "For closed=true with fewer than three profiles: any guide curves must be closed curves.",
        },
        Guarantees = new[]
        {
            "New Loft feature appears in the Part feature tree immediately.",
            "featureName returned for immediate chaining.",
            "EditRebuild3 runs automatically after feature creation.",
        },
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, warnings: string[], durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "Doc is not a Part/Assembly; a sketch is in active edit mode; fewer than two profiles supplied; thinFeature=true but wallThicknessMm missing",
                "Read userFacingMessage — it gives the exact corrective action. Retry once with corrections."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "InsertProtrusionBlend2 returned no feature — most common causes: profiles are not " +
                "blend-compatible (mixed open/closed, self-intersecting, or empty), a guide curve does not " +
                "span all profiles, or closed=true with open guide curves and <3 profiles",
                "Call get_sketch_introspection on each profile to confirm the contours are valid and " +
                "consistent. Ensure guide curves pierce every profile, then retry."),
            new ErrorTypeSpec(
                "ERROR",
                "A profile / guide curve / centerline was not found by name; unexpected COM exception",
                "If a sketch was not found, call list_features() and retry with the correct names in blend order."),
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                profileSketchNames = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Ordered list of at least two profile sketch names to blend (e.g. ['Sketch1','Sketch2']). The order is the loft direction (start → end). Strip SolidWorks status prefixes: '(-) Sketch1' → 'Sketch1'."
                },
                guideCurveNames = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Guide-curve sketch names that shape the transition between profiles. Omit for a plain profile-to-profile loft."
                },
                centerlineName = new
                {
                    type = "string",
                    description = "Name of a single centerline sketch the loft follows. Omit for a standard loft."
                },
                startTangency = new
                {
                    type = "string",
                    @enum = LoftEndTangencyNames.Accepted,
                    description = "How the loft leaves its FIRST profile. \"normalToProfile\" is what makes a nose, " +
                        "a tip or a cap look faired instead of cut off — use it whenever the end is meant to be a " +
                        "smooth extremity. \"allFaces\" blends into the faces the profile sits on. Default \"none\" " +
                        "leaves the end flat.",
                },
                endTangency = new
                {
                    type = "string",
                    @enum = LoftEndTangencyNames.Accepted,
                    description = "How the loft leaves its LAST profile. Same options as startTangency.",
                },
                startTangentLength = new
                {
                    type = "number",
                    minimum = 0.1,
                    maximum = 10.0,
                    description = "How far the start constraint carries into the loft (default 1.0). Only has an " +
                        "effect when startTangency is set. Raise it to push the fairing further along the body — " +
                        "a long nose taper wants more than 1.0; lower it to tighten the blend near the profile.",
                },
                endTangentLength = new
                {
                    type = "number",
                    minimum = 0.1,
                    maximum = 10.0,
                    description = "The same control on the LAST profile (default 1.0).",
                },
                guideCurveInfluence = new
                {
                    type = "string",
                    @enum = LoftGuideCurveInfluenceNames.Accepted,
                    description = "How far a guide curve's shape carries along the loft (default \"toNextGuide\"). " +
                        "\"global\" makes every guide shape the whole run, which is what a single silhouette curve " +
                        "down the length of a hull or fuselage needs; the default stops each guide at the next one. " +
                        "Ignored when there are no guide curves.",
                },
                closed = new { type = "boolean", description = "True = closed-loop loft (last profile blends back to the first). Default: false." },
                merge = new { type = "boolean", description = "True = merge the loft with an existing touching body (default). False = create a separate body." },
                thinFeature = new { type = "boolean", description = "True = create a thin-wall (hollow) loft." },
                wallThicknessMm = new { type = "number", description = "Wall thickness in MILLIMETRES (e.g. 2 for 2 mm)." },
                componentPath = new
                {
                    type = "string",
                    description = "Instance name of the component whose part should receive the loft " +
                                  "(e.g. 'Duct final-1'). Required when the active document is an Assembly; " +
                                  "omit when it is already a Part. Use list_components() to find the correct instance name."
                },
            },
            required = new[] { "profileSketchNames" },
            notes = "wallThicknessMm is required when thinFeature=true."
        },
    };
}
