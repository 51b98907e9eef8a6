namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// A point expressed in the metres a sketch plane uses — both coordinates the two-number form of a
/// point, not an array handed around with its rank unwritten.
/// </summary>
public readonly record struct SketchPointM(double XM, double YM)
{
    /// <summary>The sketch-plane origin.</summary>
    public static readonly SketchPointM Origin = new(0, 0);

    /// <summary>Whether this is the sketch-plane origin.</summary>
    public bool IsOrigin => Math.Abs(XM) <= 1e-9 && Math.Abs(YM) <= 1e-9;

    /// <summary>
    /// Plus and Minus are plain per-axis sums; CorrectOffsetOntoFace adds an offset to its anchor
    /// with Plus.
    /// </summary>
    public SketchPointM Plus(SketchPointM other) => new(XM + other.XM, YM + other.YM);

    public SketchPointM Minus(SketchPointM other) => new(XM - other.XM, YM - other.YM);

    /// <summary>
    /// The same point with each axis scaled — a scale of -1 mirrors that axis alone.
    /// </summary>
    public SketchPointM Scaled(double xScale, double yScale) => new(XM * xScale, YM * yScale);

    /// <summary>
    /// Straight-line distance in the plane, in metres; e.g. (0,0) to (0.003,0.004) is 0.005.
    /// </summary>
    public double DistanceTo(SketchPointM other)
    {
        double dx = XM - other.XM;
        double dy = YM - other.YM;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
