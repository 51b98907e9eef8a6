/*
 * Declares the static contract that describes the sketch_scale_entities tool to the dispatch
 * layer: its input schema, output shape, preconditions, guarantees and routing hints. The schema
 * is built from anonymous objects, so their property names are the JSON keys that callers send.
 * SketchScaleInputNormalizer reads those same keys, plus a few aliases, when it parses input.
 * SketchScaleFeatureTool exposes this instance as its Contract.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SketchScale;

public static class SketchScaleContracts
{
    /// <summary>
    /// One shared, read-only instance. ErrorTypes is reused from the shared SketchEditContract, so
    /// this tool reports the same error kinds as the other sketch-edit contracts that reference it.
    /// The schema requires only segmentPids. The sketch target and the size change are checked
    /// later by SketchScaleInputNormalizer, which returns a validation failure when no scale factor
    /// can be resolved. PrimaryEntityField and EntityIdentityFields both point at segmentPids,
    /// because the selected segments are the entities being changed.
    /// </summary>
    public static readonly NativeToolContract SketchScale = new()
    {
        UseWhen = "Scale selected sketch entities uniformly about a center point. Use when resizing sketch geometry in-place or as a copy.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "segmentPids",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new { type = "string", description = "Name of the sketch holding the entities, from list_features or get_sketch_introspection. Send this OR sketchPid." },
                sketchPid = new { type = "string", description = "Persistent reference to the sketch, from get_sketch_introspection. Send this OR sketchName." },
                segmentPids = new { type = "array", items = new { type = "string" } },
                scaleFactor = new { type = "number", description = "Uniform scale factor (e.g. 2.5 makes the entities 2.5× the size). One of the four size changes, and the one applied when more than one is sent." },
                reduceByPercent = new { type = "number", description = "Shrink the selected entities by N percent (10 = 10% smaller). Resolves to scaleFactor 0.9." },
                increaseByPercent = new { type = "number", description = "Grow the selected entities by N percent (50 = 50% larger)." },
                percentDelta = new { type = "number", description = "Signed percent change (-10 = 10% smaller, +20 = 20% larger)." },
                centerXMm = new { type = "number", description = "X of the transform centre in sketch-plane millimetres; default the sketch origin." },
                centerYMm = new { type = "number", description = "Y of the transform centre in sketch-plane millimetres; default the sketch origin." },
                copy = new { type = "boolean", description = "True leaves the originals in place and transforms copies; false moves the originals." },
                numCopies = new { type = "integer", description = "How many copies to make when copy is true; default 1." },
            },
            required = new[] { "segmentPids" },
        },
        OutputShape = "{ success, featureName (the edited sketch), featureCountDelta: 0 (edits geometry in the sketch, adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = Shared.SketchEditContract.ErrorTypes,
        StaticPreconditions = new[]
        {
            "segmentPids[] and one size change are required.",
            "A percentage is native: reduceByPercent / increaseByPercent / percentDelta / scaleBy resolve to the "
                + "factor SolidWorks applies to the current geometry. Send ONE of those or scaleFactor; 0 (1 "
                + "for scaleFactor), null, and absent all count as unused. scaleFactor is NOT required, and it "
                + "is not independent of the percentages — it is the same channel under another name and "
                + "outranks them, so filling it alongside a percentage applies the factor and the percentage is "
                + "reported back as ignored.",
            "IModelDocExtension.ScaleOrCopy after PID selection.",
            "Whole-sketch scale in UI uses SketchModifyScale — this tool scales selected entities only.",
        },
        Guarantees = new[] { "Scales selected entities by scaleFactor about center." },
        EntityIdentityFields = new[] { "segmentPids" },
        EntityResolutionHint = "get_sketch_introspection → segmentPids; centerXMm/centerYMm = scale center (default origin).",
        RoutingHints = new[]
        {
            "Scaling the whole part → scale_part, not sketch_scale_entities.",
        },
    };
}
