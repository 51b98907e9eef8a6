/*
 * Turns the tool's raw JSON input into a SketchOffsetSpec or a validation error. It checks, in
 * order, for well-formed JSON, a sketch target, at least one segment PID and a positive offset.
 * The first failure is returned, and the fields after it are not read.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using static Vellafen.FeatureEngine.Operations.Shared.SketchModifyInputParser;

namespace Vellafen.FeatureEngine.Operations.SketchOffset;

public static class SketchOffsetInputNormalizer
{
    public static (SketchOffsetSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "sketch_offset_entities",
            out var root, out var error))
            return (null, error);

        var (sketchName, sketchPid) = ParseSketchTarget(root);
        if (ValidateSketchTarget(sketchName, sketchPid) is { } targetError)
            return (null, targetError);

        var segmentPids = ParseSegmentPids(root, true);
        if (segmentPids.Count == 0)
            return (null, OperationResult.ValidationFailed(
                "segmentPids must contain at least one segment PID from get_sketch_introspection segments[].pid."));

        // Several spellings of the distance are accepted. A missing, zero or negative value is
        // rejected, so the direction can be flipped only with reverse.
        var offsetMm = ReadMm(root, "offsetMm", "offset_mm", "offset", "distanceMm", "distance");
        if (offsetMm is null or <= 0)
            return (null, OperationResult.ValidationFailed(
                "offsetMm is required and must be > 0 (millimetres, e.g. offsetMm=5). " +
                "Use 'reverse' to flip direction."));

        // Millimetres become metres here, so offsetMm 2.5 gives 0.0025. Absent flags take the
        // defaults the contract documents, with chain on and the rest off.
        return (new SketchOffsetSpec
        {
            SketchName = sketchName,
            SketchPid = sketchPid,
            SegmentPids = segmentPids,
            OffsetMeters = UnitConvert.MmToMeters(offsetMm.Value),
            Reverse = ReadBool(root, "reverse", "flip") ?? false,
            BothDirections = ReadBool(root, "bothDirections", "both_directions", "both") ?? false,
            Chain = ReadBool(root, "chain") ?? true,
            CapEnds = ReadBool(root, "capEnds", "cap_ends") ?? false,
        }, null);
    }
}
