/*
 * Turns the raw JSON input into a SketchStretchSpec, or into the first validation error met.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using System.Text.Json;

namespace Vellafen.FeatureEngine.Operations.SketchStretch;

public static class SketchStretchInputNormalizer
{
    public static (SketchStretchSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(
                inputJson, "sketch_stretch_entities", out var root, out var err))
            return (null, err);

        // The sketch may be given by name or by pid; ValidateSketchTarget decides whether the pair
        // is usable.
        var (sketchName, sketchPid) = SketchModifyInputParser.ParseSketchTarget(root);

        var sketchErr = SketchModifyInputParser.ValidateSketchTarget(sketchName, sketchPid);
        if (sketchErr != null)
            return (null, sketchErr);

        // An empty list here later means auto-select in the executor.
        var segmentPids = SketchModifyInputParser.ParseRequiredSegmentPids(root, "sketch_stretch_entities");
        // Only the base and destination X and Y values are kept, and two further outputs are
        // discarded; a false return yields the dest-or-delta message.
        if (!SketchModifyInputParser.TryParseBaseDestMm(
                root, out var baseX, out var baseY, out _, out var destX, out var destY,
                out _))
            return (null, OperationResult.ValidationFailed(
                "destXMm/destYMm or deltaXMm (and optional deltaYMm) required — stretch destination " +
                "in sketch mm. Base point stays fixed; dest = base + delta."));

        // Either key spelling is accepted, and a missing value leaves relations kept.
        var keepRelations = SketchModifyInputParser.ReadBool(root, "keepRelations", "keep_relations") ?? true;

        return (new SketchStretchSpec
        {
            SketchName = sketchName,
            SketchPid = sketchPid,
            SegmentPids = segmentPids,
            BaseXMm = baseX,
            BaseYMm = baseY,
            DestXMm = destX,
            DestYMm = destY,
            KeepRelations = keepRelations,
        }, null);
    }
}
