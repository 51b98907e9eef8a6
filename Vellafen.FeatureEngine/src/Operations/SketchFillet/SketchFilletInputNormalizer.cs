/*
 * Turns sketch_fillet input JSON into a SketchFilletSpec or the first error found. It checks in
 * order for parseable input, a sketch name or PID, exactly two segment PIDs, then a radius. The
 * first failing check returns at once with a null spec. The radius may arrive under any of several
 * key aliases and is stored in meters.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchFillet;

public static class SketchFilletInputNormalizer
{
    public static (SketchFilletSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "sketch_fillet", out var doc, out var inputError))
            return (null, inputError);

        var (sketchName, sketchPid) = SketchModifyInputParser.ParseSketchTarget(doc);
        if (SketchModifyInputParser.ValidateSketchTarget(sketchName, sketchPid) is IOperationResult sketchErr)
            return (null, sketchErr);

        IReadOnlyList<string> segmentPids = SketchModifyInputParser.ParseSegmentPids(doc, required: true);
        if (SketchModifyInputParser.ValidateSegmentPids(segmentPids, 2, "sketch_fillet") is IOperationResult segErr)
            return (null, segErr);

        double? radiusMm = SketchModifyInputParser.ReadMm(doc,
            "radiusMm", "radius_mm", "radius", "filletRadiusMm", "fillet_radius_mm", "r");
        // Only a missing radius is rejected at this point; the value that ReadMm returns is
        // converted as it is.
        if (!radiusMm.HasValue)
            return (null, OperationResult.ValidationFailed(
                "radiusMm is required and must be > 0 (millimetres, e.g. radiusMm=5)."));

        return (new SketchFilletSpec
        {
            SketchName = sketchName,
            SketchPid = sketchPid,
            SegmentPids = segmentPids,
            RadiusMeters = UnitConvert.MmToMeters(radiusMm.Value)
        }, null);
    }
}
