/*
 * Turns sketch_chamfer JSON into a SketchChamferSpec with values in metres and radians, returning
 * a failure result at the first invalid part. The sketch target and segment pids are parsed and
 * validated first. The required distance comes next, and only then the optional second distance or
 * angle that chooses the chamfer mode.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchChamfer;

public static class SketchChamferInputNormalizer
{
    // The default chamfer angle when angleDeg is omitted.
    private const double DefaultChamferAngleDeg = 45.0;

    public static (SketchChamferSpec? Spec, IOperationResult? DispatchFailure) Parse(
        string? inputJson)
    {
        if (!ToolInputDocument.TryParseElement(
            inputJson,
            "sketch_chamfer",
            out var root,
            out var failure))
            return (null, failure);

        // A sketch chamfer MODIFIES an existing sketch, so the sketch must be named.
        var (sketchName, sketchPid) = SketchModifyInputParser.ParseSketchTarget(root);
        var targetFailure = SketchModifyInputParser.ValidateSketchTarget(sketchName, sketchPid);
        if (targetFailure is not null) return (null, targetFailure);

        var segmentPids = SketchModifyInputParser.ParseSegmentPids(root, required: true);
        var pidFailure = SketchModifyInputParser.ValidateSegmentPids(
            segmentPids, 2, "sketch_chamfer");
        if (pidFailure is not null) return (null, pidFailure);

        // Three request shapes:
        //   distanceMm only           → distance+angle at the default 45°
        //   distanceMm + distance2Mm  → distance+distance
        //   distanceMm + angleDeg     → distance+angle with a custom angle
        var distanceMm = SketchModifyInputParser.ReadMm(
            root,
            "distanceMm", "distance_mm", "distance", "chamferDistanceMm", "d1", "d");
        // Several aliases are tried for the first distance; if ReadMm yields no value under any of
        // them, the request is rejected.
        if (distanceMm is null)
            return (null, OperationResult.ValidationFailed(
                "distanceMm is required and must be > 0 (millimetres, e.g. distanceMm=3)."));

        var distance2Mm = SketchModifyInputParser.ReadMm(
            root, "distance2Mm", "distance2_mm", "d2", "d2mm");
        // The angle is read with the same ReadMm helper under its degree names and is converted
        // from degrees below.
        var angleDeg = SketchModifyInputParser.ReadMm(
            root, "angleDeg", "angle_deg", "angle", "chamferAngleDeg");

        var mode = SketchChamferMode.DistanceAngle;
        var angleRadians = UnitConvert.DegreesToRadians(DefaultChamferAngleDeg);
        // Distance2Meters defaults to the first distance, so a DistanceAngle spec still carries a
        // value there.
        var distance2Meters = UnitConvert.MmToMeters(distanceMm.Value);

        // A second distance wins over an angle: given distanceMm=3, distance2Mm=2 and angleDeg=30,
        // the mode is DistanceDistance with 0.003 m and 0.002 m, the 30° is ignored, and
        // AngleRadians keeps the 45° default of about 0.785.
        if (distance2Mm is not null)
        {
            mode = SketchChamferMode.DistanceDistance;
            distance2Meters = UnitConvert.MmToMeters(distance2Mm.Value);
        }
        else if (angleDeg is not null)
        {
            angleRadians = UnitConvert.DegreesToRadians(angleDeg.Value);
        }

        return (
            new SketchChamferSpec
            {
                SketchName = sketchName!,
                SketchPid = sketchPid!,
                SegmentPids = segmentPids,
                Mode = mode,
                DistanceMeters = UnitConvert.MmToMeters(distanceMm.Value),
                Distance2Meters = distance2Meters,
                AngleRadians = angleRadians
            },
            null);
    }
}
