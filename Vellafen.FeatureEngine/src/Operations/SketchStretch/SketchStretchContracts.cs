/*
 * Declares the static tool contract for sketch_stretch_entities, which SketchStretchFeatureTool
 * returns as its Contract. Its text fields tell a caller when to pick the tool, how to place the
 * fixed base and the destination or delta, and what to try after a failure. Its identity fields
 * name segmentPids as the entity list, and InputSchema describes the JSON object that
 * SketchStretchInputNormalizer later reads. The contract only describes the tool: parsing,
 * validation and the stretch itself happen in the normalizer and the executor.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchStretch;

public static class SketchStretchContracts
{
    /// <summary>
    /// DocType is null here; the executor checks the document kind itself and accepts parts and
    /// assemblies. RequiresSelection is false because the executor does its own selecting, from
    /// segmentPids or from the move side found around the base. The guarantees follow that flow:
    /// with segmentPids empty, every addressable segment on the move side is selected, and a
    /// stretch that leaves formerly touching endpoints apart is reported as a failure.
    /// featureCountDelta is 0 because the executor reshapes an existing sketch and reports no new
    /// feature. ErrorTypes reuses the shared sketch-edit list.
    /// </summary>
    public static readonly NativeToolContract SketchStretch = new()
    {
        UseWhen =
            "Stretch part of a sketch profile — anchor the fixed side (base) and pull " +
            "selected geometry toward dest. Example: widen the right half of a rectangle " +
            "30mm → base on centerline or left edge, deltaXMm=30.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "segmentPids",
        EntityIdentityFields = ["segmentPids"],
        EntityResolutionHint =
            "get_sketch_introspection for coordinates; segmentPids optional (auto-selects entities on move side of base). " +
            "baseXMm/baseYMm = fixed anchor on the edge that stays put; destXMm/destYMm OR deltaXMm (+ optional deltaYMm). " +
            "keepRelations defaults true — required for connected profiles.",
        StaticPreconditions =
        [
            "baseXMm/baseYMm on the FIXED edge (centerline or opposite side from stretch) — NOT on the moving edge.",
            "destXMm/destYMm or deltaXMm — pull direction and distance from base.",
            "segmentPids optional: omit to auto-select all segments on the move side; never pass all four sides of a rectangle for a one-sided stretch.",
            "keepRelations=true (default) keeps corners connected to the fixed side.",
            "Do NOT delete or revert the sketch on stretch failure — fix base/dest/selection and retry in the same sketch.",
        ],
        Guarantees =
        [
            "Stretches entities on the move side of the anchor; rejects disconnected profiles.",
            "Auto-expands selection to every segment on the move side when segmentPids is omitted or incomplete.",
        ],
        RoutingHints =
        [
            "Uniform scale → sketch_scale_entities; rigid move → sketch_move_entities.",
        ],
        OutputShape =
            "{ success, featureName (the edited sketch), featureCountDelta: 0 (edits geometry in the sketch, " +
            "adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = SketchEditContract.ErrorTypes,
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new
                {
                    type = "string",
                    description =
                        "Name of the sketch holding the entities, from list_features or " +
                        "get_sketch_introspection. Either sketchName or sketchPid identifies it."
                },
                segmentPids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description =
                        "Optional — omit to auto-select segments on the move side of base."
                },
                baseXMm = new { type = "number", description = "Fixed anchor X (mm) on the edge that stays put." },
                baseYMm = new { type = "number", description = "Base/pivot Y in sketch-plane millimetres; default 0." },
                destXMm = new { type = "number", description = "Stretch destination X (mm), or use deltaXMm." },
                destYMm = new { type = "number", description = "Destination Y in sketch-plane millimetres." },
                deltaXMm = new { type = "number", description = "Alternative to destXMm: horizontal pull from base." },
                deltaYMm = new { type = "number", description = "Optional vertical pull when using deltaXMm." },
                keepRelations = new
                {
                    type = "boolean",
                    description = "Default true — keep sketch relations to fixed side."
                },
            },
            required = new[] { "sketchName", "baseXMm", "baseYMm" },
        }
    };
}
