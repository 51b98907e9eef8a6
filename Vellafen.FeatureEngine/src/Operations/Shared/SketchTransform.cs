using System;
using System.Globalization;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.SketchCreate;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// One transform of a sketch, expressed in SKETCH metres: translation, rotation,
/// scaling or reflection. Used by the sketch_move / sketch_rotate / sketch_scale family,
/// which applies one transform to every movable contour; Description is the string quoted
/// in report prose.
/// </summary>
/// <param name="Description">Human-readable transform description used in the success and no-op restore paths.</param>
/// <param name="MapPoint">Final-sketch-space point mapping.</param>
/// <param name="RadiusFactor">Uniform length (and arc radius) factor; only Apply honours it for arc radii.</param>
internal sealed record SketchTransform(
    string Description,
    Func<SketchPointM, SketchPointM> MapPoint,
    double RadiusFactor)
{
    public static SketchTransform Translation(double dxM, double dyM)
    {
        // The offsets are copied into locals that the returned lambda captures.
        var dx = dxM;
        var dy = dyM;
        return new(
            string.Create(CultureInfo.InvariantCulture, $"moved by ({Mm(dxM)}, {Mm(dyM)}) mm"),
            p => new SketchPointM(p.XM + dx, p.YM + dy),
            1.0);
    }

    public static SketchTransform Rotation(SketchPointM centre, double angleRad)
    {
        // Cos and sin are computed once and shared by every mapped point.
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);
        return new(
            string.Create(CultureInfo.InvariantCulture, $"rotated {UnitConvert.RadiansToDegrees(angleRad):0.###} deg about ({Mm(centre.XM)}, {Mm(centre.YM)}) mm"),
            p =>
            {
                var dx = p.XM - centre.XM;
                var dy = p.YM - centre.YM;
                return new SketchPointM(
                    centre.XM + (dx * cos) - (dy * sin),
                    centre.YM + (dx * sin) + (dy * cos));
            },
            1.0);
    }

    public static SketchTransform Scaling(SketchPointM centre, double factor) => new(
        string.Create(CultureInfo.InvariantCulture, $"scaled {factor:0.####}x about ({Mm(centre.XM)}, {Mm(centre.YM)}) mm"),
        p => new SketchPointM(
            centre.XM + ((p.XM - centre.XM) * factor),
            centre.YM + ((p.YM - centre.YM) * factor)),
        Math.Abs(factor));

    /// <summary>Null for a degenerate mirror line (a == b) - no distinct two-point line means
    /// no reflection.</summary>
    public static SketchTransform? Reflection(SketchPointM a, SketchPointM b)
    {
        var dx = b.XM - a.XM;
        var dy = b.YM - a.YM;
        var lengthSquared = (dx * dx) + (dy * dy);
        // The squared length is compared against 1e-12, which means points closer than about 1e-6
        // m count as one point.
        if (lengthSquared <= 1e-12) return null;

        return new(
            string.Create(CultureInfo.InvariantCulture, $"mirrored across the line ({Mm(a.XM)}, {Mm(a.YM)})-({Mm(b.XM)}, {Mm(b.YM)}) mm"),
            p =>
            {
                var ax = p.XM - a.XM;
                var ay = p.YM - a.YM;
                // Projecting onto the line gives the foot of the perpendicular; the image is the
                // point reflected through that foot.
                var projection = ((ax * dx) + (ay * dy)) / lengthSquared;
                var footX = a.XM + (projection * dx);
                var footY = a.YM + (projection * dy);
                return new SketchPointM((2 * footX) - p.XM, (2 * footY) - p.YM);
            },
            1.0);
    }

    /// <summary>N identical transforms back to back - the radius factor becomes
    /// radiusFactor^times.</summary>
    public SketchTransform Repeated(int times)
    {
        // Only times == 1 returns the same instance. Zero gives the identity with factor 1, and a
        // negative count maps nothing, since Range yields no steps.
        if (times == 1) return this;

        return new(
            $"{Description}, {times} times",
            p => Enumerable.Range(0, times).Aggregate(p, (point, _) => MapPoint(point)),
            Math.Pow(RadiusFactor, times));
    }

    /// <summary>
    /// Transform one reconstructed contour segment: endpoints through MapPoint, an arc's
    /// circle centre maps with its radius scaled by RadiusFactor.
    /// </summary>
    public ContourSegmentReading Apply(ContourSegmentReading reading)
    {
        var start = MapPoint(reading.Start);
        var end = MapPoint(reading.End);
        // Only the circle centre is mapped; the radius is scaled, not mapped, so rotation and
        // translation keep it unchanged.
        CircleGeometry? circle = reading.Circle is { } c
            ? new CircleGeometry(MapPoint(c.Centre), c.RadiusM * RadiusFactor)
            : null;
        return ContourSegmentReading.At(start.XM, start.YM, end.XM, end.YM, reading.Shape, circle);
    }

    private static string Mm(double metres) => UnitConvert.MetersToMm(metres).ToString("0.###", CultureInfo.InvariantCulture);
}
