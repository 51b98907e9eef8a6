/*
 * Turns the tool's raw JSON into a SketchRotateSpec and returns either a spec or a ready error
 * result, never both. The sketch target and the segment PIDs are validated first, then the angle,
 * which has no default. Numeric and boolean fields are read under several accepted aliases, and
 * absent ones get the defaults the contract describes.
 */
using System;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchRotate;

public static class SketchRotateInputNormalizer
{
    public static (SketchRotateSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(
                inputJson, "sketch_rotate_entities", out var root, out var rootError))
            return (null, rootError);

        var (sketchName, sketchPid) = SketchModifyInputParser.ParseSketchTarget(root);
        // Target validation runs before the PIDs are read, so a request missing both reports the
        // sketch error first.
        if (SketchModifyInputParser.ValidateSketchTarget(sketchName, sketchPid) is { } sketchError)
            return (null, sketchError);

        var segmentPids = SketchModifyInputParser.ParseRequiredSegmentPids(root, "sketch_rotate_entities");
        if (SketchModifyInputParser.ValidateNonEmptySegmentPids(segmentPids, "sketch_rotate_entities") is { } pidsError)
            return (null, pidsError);

        // The angle is read through the same numeric reader as the coordinates. A missing angle is
        // an error here instead of defaulting to 0, which would rotate nothing.
        var angleDegrees = SketchModifyInputParser.ReadCoordMm(root, "angleDegrees", "angle_degrees", "angleDeg", "angle");
        if (angleDegrees is null)
            return (null, OperationResult.ValidationFailed(
                "angleDegrees is required (positive = CCW in sketch plane)."));

        // The centre defaults to the sketch origin. The pivot and base names are accepted as
        // aliases for the centre.
        var cx = SketchModifyInputParser.ReadCoordMm(root, "centerXMm", "center_x_mm", "pivotXMm", "baseXMm") ?? 0.0;
        var cy = SketchModifyInputParser.ReadCoordMm(root, "centerYMm", "center_y_mm", "pivotYMm", "baseYMm") ?? 0.0;
        var cz = SketchModifyInputParser.ReadCoordMm(root, "centerZMm", "center_z_mm", "pivotZMm", "baseZMm") ?? 0.0;
        var axX = SketchModifyInputParser.ReadCoordMm(root, "axisXMm", "axis_x_mm") ?? 0.0;
        var axY = SketchModifyInputParser.ReadCoordMm(root, "axisYMm", "axis_y_mm") ?? 0.0;
        // axisZ defaults to 1, so an absent axis becomes (0, 0, 1), the only axis the executor can
        // check by readback.
        var axZ = SketchModifyInputParser.ReadCoordMm(root, "axisZMm", "axis_z_mm") ?? 1.0;

        var copy = SketchModifyInputParser.ReadBool(root, "copy", "makeCopy", "make_copy") ?? false;
        var numCopies = 1;
        var numCopiesRaw = SketchModifyInputParser.ReadCoordMm(root, "numCopies", "num_copies");
        // A missing value, or one below 1, keeps the default of 1. Fractions are rounded with
        // Math.Round's to-even rule, so 2.5 becomes 2 and 3.5 becomes 4.
        if (numCopiesRaw is not null && numCopiesRaw.Value >= 1)
            numCopies = (int)Math.Round(numCopiesRaw.Value);

        // The default here is false, as the contract's keepRelations description states.
        var keepRelations = SketchModifyInputParser.ReadBool(root, "keepRelations", "keep_relations") ?? false;

        // Every value is already defaulted or validated at this point, so the spec needs no
        // further checks before execution.
        var spec = new SketchRotateSpec
        {
            SketchName = sketchName,
            SketchPid = sketchPid,
            SegmentPids = segmentPids,
            CenterXMm = cx,
            CenterYMm = cy,
            CenterZMm = cz,
            AxisXMm = axX,
            AxisYMm = axY,
            AxisZMm = axZ,
            AngleDegrees = angleDegrees.Value,
            Copy = copy,
            NumCopies = numCopies,
            KeepRelations = keepRelations,
        };
        return (spec, null);
    }
}
