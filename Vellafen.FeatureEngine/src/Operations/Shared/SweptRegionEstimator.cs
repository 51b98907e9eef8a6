using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The region a sketch-based feature sweeps: the box of its profile sketch in model space,
/// carried along the sketch normal by the depth in the sense the feature was built, widened by a
/// thin wall and by the draft over the depth. The created geometry is expected inside it.
/// Null when the feature, its sketch or the sketch's placement cannot be read.
/// </summary>
public static class SweptRegionEstimator
{
    /// <summary>Slack for curves bulging past their end points and for rounding, at least this many mm.</summary>
    private const double MinimumToleranceMm = 0.5;

    public static SpatialExpectation? TryDescribeSweptRegionUnderFeature(
        IModelDoc2 doc, string featureName, double depthMeters, SweepSense sense,
        double draftAngleDeg = 0.0, string toolName = "", double thinWallMeters = 0.0,
        bool draftInward = false, double d2Meters = 0.0, double reversalOffsetMeters = 0.0,
        double sketchAreaSquareMeters = 0.0, bool refineReversal = false, double reversalFloorSquareMeters = 0.0)
    {
        ISketch? sketch;
        try
        {
            var feature = FeatureNameIndex.Of(doc).Find(featureName);
            sketch = (feature?.GetFirstSubFeature() as IFeature)?.GetSpecificFeature2() as ISketch;
        }
        catch (Exception) { return null; }
        if (sketch is null || SketchDatum.TryReadFrame(sketch) is not { } frame) return null;

        object[]? points;
        try { points = sketch.GetSketchPoints2() as object[]; }
        catch (Exception) { return null; }
        var inPlane = points?.OfType<ISketchPoint>().Select(p => new SketchPointM(p.X, p.Y)).ToList();
        if (inPlane is not { Count: > 0 }) return null;

        // In-plane growth: a thin wall on both sides, and an outward draft over the depth.
        double grow = Math.Max(0, thinWallMeters)
            + (draftInward ? 0 : Math.Abs(depthMeters) * Math.Tan(Math.Abs(draftAngleDeg) * Math.PI / 180.0));
        double minX = inPlane.Min(p => p.XM) - grow, maxX = inPlane.Max(p => p.XM) + grow;
        double minY = inPlane.Min(p => p.YM) - grow, maxY = inPlane.Max(p => p.YM) + grow;

        // The span along the normal, relative to the sketch plane.
        double d = Math.Abs(depthMeters), d2 = Math.Abs(d2Meters);
        (double from, double to) = sense switch
        {
            SweepSense.AlongNormal => (-d2, d),
            SweepSense.AgainstNormal => (-d, d2),
            SweepSense.AboutPlane => (-d / 2, d / 2),
            // The side a fixed-plane or raised sheet-metal body goes to is SolidWorks' choice.
            _ => (-d, d),
        };
        // A feature that may have gone the other way gets both sides (when its profile is large
        // enough to judge), plus any offset from the plane.
        if (refineReversal && sketchAreaSquareMeters >= reversalFloorSquareMeters)
            (from, to) = (-Math.Max(-from, to), Math.Max(-from, to));
        from -= Math.Abs(reversalOffsetMeters);
        to += Math.Abs(reversalOffsetMeters);

        var normal = frame.XAxis.Cross(frame.YAxis).Normalized();
        var corners = new List<Vec3>(8);
        foreach (var x in new[] { minX, maxX })
            foreach (var y in new[] { minY, maxY })
                foreach (var n in new[] { from, to })
                    corners.Add(SketchDatum.SketchToModel(frame, new SketchPointM(x, y)) + normal * n);

        var box = new[]
        {
            UnitConvert.MetersToMm(corners.Min(c => c.X)), UnitConvert.MetersToMm(corners.Min(c => c.Y)),
            UnitConvert.MetersToMm(corners.Min(c => c.Z)), UnitConvert.MetersToMm(corners.Max(c => c.X)),
            UnitConvert.MetersToMm(corners.Max(c => c.Y)), UnitConvert.MetersToMm(corners.Max(c => c.Z)),
        };
        double size = Math.Max(box[3] - box[0], Math.Max(box[4] - box[1], box[5] - box[2]));
        double tolerance = GeometryEpsilon.Relative(size, MinimumToleranceMm);
        string who = string.IsNullOrEmpty(toolName) ? featureName : $"{toolName} '{featureName}'";
        return new SpatialExpectation(box, tolerance,
            $"{who} lies within the region its sketch sweeps", SpatialFit.Contained);
    }
}
