/*
 * Holds the single contract that describes the create_circular_pattern tool to its callers. It
 * says when to choose the tool over create_bolt_circle, which inputs and selections it needs, what
 * it guarantees, the shape of its result, its error codes with recovery steps, and a JSON input
 * schema. CircularPatternFeatureTool returns this object from its Contract property, and
 * CircularPatternExecutor applies the matching rules at run time. The schema is a nested anonymous
 * object that lists only seedFeatureName and totalInstances as required. Whether axisName or
 * facePid is given is left to the executor's validation, which fails when both are blank.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;
namespace Vellafen.FeatureEngine.Operations.CircularPattern;

/// <summary>NativeToolContract for the create_circular_pattern tool.</summary>
public static class CircularPatternContracts
{
    /// <summary>
    /// The text mirrors checks in CircularPatternExecutor. A count below 2 fails validation, and
    /// equalSpacing=false needs a positive, finite spacingAngleDeg. A planar facePid is refused
    /// when its box centre lies more than 0.1 mm off the origin axis that runs along the face
    /// normal. For example, a planar face centred at (30, 0, 0) mm with its normal along Y sits 30
    /// mm off that axis, so the call returns a precondition failure instead of synthesising an
    /// axis. axisName='Y' is selected with no such distance check.
    /// </summary>
    public static readonly NativeToolContract CreateCircularPattern = new()
    {
        UseWhen =
            "Replicate an EXISTING feature around an axis as a pattern feature — the tree keeps " +
            "the seed plus a CirPattern whose count and spacing stay editable and whose " +
            "instances can be suppressed. Use it whenever the request asks to pattern or " +
            "replicate a feature, or the ring must stay parametric; create_bolt_circle drills " +
            "a ring of holes in one call but leaves no pattern feature behind. " +
            "In Assembly: pass componentPath — the tool enters Edit Part and patterns inside " +
            "the component (same as create_hole_wizard).",
        DocType             = null,
        RequiresSelection   = false,
        PrimaryEntityField  = "seedFeatureName",
        EntityIdentityFields = ["seedFeatureName"],
        SelectionRequirement =
            "The seed feature name and axisName or facePid",
        StaticPreconditions = [
            "seedFeatureName from create_hole_wizard or list_component_features (assembly) / list_features (part).",
            "Assembly: componentPath REQUIRED (e.g. 'Crank Shaft final-1' from get_selection).",
            "Axis: it must pass through the pattern's centre. axisName='X'/'Y'/'Z' resolves the " +
            "part's standard axis, which runs through the PART ORIGIN — correct only when the " +
            "centre sits on it. Otherwise pass a concentric cylindrical face's facePid, or " +
            "create_reference_axis through the centre and pass its name. Do NOT call " +
            "list_features(typeFilter='axis').",
            "totalInstances ≥ 2. equalSpacing=true for a full-revolution ring.",
            "Seed hole must be offset from axis center (positionX/R > 0 in create_hole_wizard) " +
            "or pattern silently fails.",
        ],
        Guarantees = [
            "New circular pattern feature appears in tree immediately.",
            "featureName is returned for chaining.",
            "patternedInstances and skippedInstances are read back from the pattern feature's " +
            "own definition after the rebuild. SolidWorks exposes no count of instances that " +
            "FAILED to solve — only the total and its skipped-item list — so solvedInstances is " +
            "total minus skipped, and a ring short of the requested count fails and is reverted. " +
            "When the definition cannot be read the result carries an UNVERIFIED warning " +
            "instead. This is a readback of the feature, not an independent measurement of the " +
            "geometry: confirm placement with get_body_topology when where the instances landed " +
            "matters.",
        ],
        OutputShape =
            "{ success: bool, featureName: string, featureCountDelta: int, requestedInstances: int, " +
            "patternedInstances: int, warnings: string[], durationMs: int }",
        ErrorTypes = [
            new("PRECONDITION_FAILED", "Required input missing/invalid, or the axis would mis-centre the pattern",
                "Take the recovery userFacingMessage names; otherwise relay it and stop."),
            new("SILENT_FAILURE", "Either FeatureCircularPattern5 returned null — most common " +
                "cause: the seed hole was at positionX=0 (on the rotation axis), which " +
                "SolidWorks cannot pattern — or it created the feature but only patternedInstances " +
                "of requestedInstances put the seed's geometry on the body at their instance transform.",
                "If this followed create_hole_wizard: re-run create_hole_wizard with " +
                "positionXMm set to the bolt-circle RADIUS in millimetres (positionXMm=30 for a " +
                "60 mm PCD), then retry create_circular_pattern with the new " +
                "seedFeatureName. On a short ring, compare patternedInstances with " +
                "requestedInstances and retry with a PCD, count, or axis that keeps every instance " +
                "on material."),
            new("ERROR",              "Unexpected COM exception",          "Report to user."),
        ],
        UsageNotes = [
            "PLAIN BOLT CIRCLE: do not build it here — create_bolt_circle(facePid or " +
            "faceSelector, count=N) makes the whole ring in one call, centred on the face, with " +
            "no axis to get wrong.",
            "OFF-ORIGIN SEED FACE: a planar facePid off the origin axis is REFUSED. " +
            "axisName='X'/'Y'/'Z' hits the same origin axis but is NOT refused — it ships a " +
            "mis-centred ring. Give an axis through the ring centre.",
            "ASSEMBLY: componentPath='<instance>' on BOTH create_hole_wizard and " +
            "create_circular_pattern. Use list_component_features for seedFeatureName.",
            "PARTIAL ARC: totalAngleDeg=180 with equalSpacing=false, " +
            "or spacingAngleDeg for per-step angle.",
        ],
        Composition =
            "Reserve the seed+pattern chain for a ring an instance will later be suppressed " +
            "from, or a partial arc: create_hole_wizard(facePid from get_selection, " +
            "componentPath?, positionRef='faceCenter', positionXMm=30) → " +
            "create_circular_pattern(seedFeatureName=holeName, componentPath=same, an axis " +
            "through the face centre, totalInstances=6, equalSpacing=true). " +
            "faceSelector is Part-only in create_hole_wizard: in an Assembly send " +
            "facePid + componentPath or step 1 is refused.",
        RoutingHints = [
            "Patterning an existing feature around an axis → create_circular_pattern. A plain ring of holes → create_bolt_circle.",
            "Do NOT call list_features(typeFilter='axis') — pass axisName or a cylindrical facePid directly.",
        ],
        InputSchema = new
        {
            type       = "object",
            properties = new
            {
                seedFeatureName = new
                {
                    type        = "string",
                    description = "Feature to pattern (e.g. 'HoleWzd1'). Use featureName from create_hole_wizard result or list_features.",
                },
                axisName = new
                {
                    type = "string",
                    description =
                        "Rotation axis. 'X'/'Y'/'Z' is the part's standard axis through the " +
                        "PART ORIGIN — right only when the pattern centre sits on it, and NOT " +
                        "checked, so an off-origin centre silently mis-centres. Otherwise a " +
                        "Reference Axis through the centre (create_reference_axis). Leave " +
                        "empty when using facePid.",
                },
                facePid = new
                {
                    type        = "string",
                    description = "Axis source, acquired immediately before this call (do NOT reuse " +
                                  "a facePid captured before an earlier feature — it may be stale). " +
                                  "A cylindrical or conical face contributes its OWN axis: that is " +
                                  "the reliable choice for an off-origin ring. A PLANAR face has " +
                                  "none, so the executor synthesises one through the model origin " +
                                  "and REFUSES when the face centre is off it rather than " +
                                  "mis-centring the pattern.",
                },
                totalInstances = new
                {
                    type        = "integer",
                    description = "Total instances including seed (≥ 2). Example: 4 → seed + 3 copies.",
                },
                equalSpacing = new
                {
                    type        = "boolean",
                    description = "Optional, default true = distribute instances evenly over 360°. " +
                                  "False = use spacingAngleDeg or totalAngleDeg for a partial arc. " +
                                  "A stated angle always wins: send an angle and the pattern spans " +
                                  "it, whatever equalSpacing says.",
                },
                spacingAngleDeg = new
                {
                    type        = "number",
                    description = "Angular increment between instances in degrees. Use when " +
                                  "equalSpacing=false and you know the per-step angle. " +
                                  "Alternative: use totalAngleDeg instead.",
                },
                totalAngleDeg = new
                {
                    type        = "number",
                    description = "Total arc in degrees. 360 with totalInstances=N → equalSpacing=true (bolt circle).",
                },
                reverseDir = new
                {
                    type        = "boolean",
                    description = "Run the pattern the other way round the axis. Default false. " +
                                  "Only changes a PARTIAL arc — a full ring is the same either way.",
                },
                geometryPattern = new
                {
                    type        = "boolean",
                    description = "Use geometry pattern (faster, no per-instance feature recompute). Default false.",
                },
                componentPath = new
                {
                    type        = "string",
                    description = "REQUIRED in Assembly. Component instance name (e.g. 'Crank Shaft final-1') from get_selection or list_components.",
                },
            },
            required = new[] { "seedFeatureName", "totalInstances" },
        },
    };
}
