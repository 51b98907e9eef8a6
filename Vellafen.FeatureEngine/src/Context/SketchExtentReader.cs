using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Derives <see cref="SketchExtentMeasurement"/> straight from an open sketch's own segment geometry.
///
/// <para>
/// The result is the exact union of line segments and full circles, and a sampled bound
/// (<see cref="CurveSampleCount"/> intervals) for other curves — exact extents for those would
/// require solving each curve's extremes. Construction geometry is ignored.
/// </para>
/// </summary>
public static class SketchExtentReader
{
    /// <summary>
    /// Intervals sampled across a non-analytic curve.
    /// </summary>
    private const int CurveSampleCount = 64;

    /// <summary>
    /// Measures the sketch's geometry envelope.
    ///
    /// <para>
    /// Segment coordinates are read in SolidWorks' internal <b>meters</b>; the reported extents are
    /// converted to millimetres.
    /// </para>
    /// </summary>
    public static SketchExtentMeasurement Read(ISketch sketch)
    {
        object?[]? segments;
        // A null sketch or a throwing interop call both count as "no segments" rather than an
        // error.
        try { segments = sketch?.GetSketchSegments() as object[]; }
        catch { segments = null; }

        if (segments is null || segments.Length == 0)
            return SketchExtentMeasurement.None;

        // Infinities seed the fold so the first finite point sets both min and max; e.g. a single
        // line from (0,0) to (0.1,0.05) m gives 100 x 50 mm.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        int measurable = 0;
        int undiscoverable = 0;
        var undiscoverableKinds = new SortedSet<string>(StringComparer.Ordinal);

        foreach (object? raw in segments)
        {
            // Non-segment entries still count as undiscoverable, so the result cannot claim Exact.
            if (raw is not ISketchSegment segment)
            {
                undiscoverable++;
                undiscoverableKinds.Add(KindOf(raw));
                continue;
            }
            // Construction geometry does not represent the part footprint (a centreline through
            // empty space would otherwise inflate the extent).
            bool construction;
            // A failed read treats the segment as real geometry, which keeps it in the envelope.
            try { construction = segment.ConstructionGeometry; }
            catch { construction = false; }
            if (construction)
                continue;

            if (TryBound(segment, ref minX, ref minY, ref maxX, ref maxY))
                measurable++;
            else
            {
                undiscoverable++;
                undiscoverableKinds.Add(KindOf(segment));
            }
        }

        // Nothing bounded: None only when the sketch held nothing but construction geometry,
        // otherwise Partial with no extents.
        if (measurable == 0)
        {
            return new SketchExtentMeasurement(
                undiscoverable == 0 ? SketchExtentState.Empty : SketchExtentState.Partial,
                null, null, 0, undiscoverable,
                [.. undiscoverableKinds]);
        }

        // Every discovered segment bounded → exact. Any unbounded member → a measured but partial
        // envelope the caller must surface as an uncertainty, never present as the whole-part truth.
        return new SketchExtentMeasurement(
            undiscoverable == 0 ? SketchExtentState.Measured : SketchExtentState.Partial,
            Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(maxX - minX), Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(maxY - minY),
            measurable, undiscoverable,
            [.. undiscoverableKinds]);
    }

    private static bool TryBound(ISketchSegment segment,
        ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        try
        {
            // Analytic members first: two exact object reads instead of sampled curve evaluations.
            if (segment is ISketchLine line)
                return Accumulate(line.GetStartPoint2() as ISketchPoint, ref minX, ref minY, ref maxX, ref maxY)
                    && Accumulate(line.GetEndPoint2() as ISketchPoint, ref minX, ref minY, ref maxX, ref maxY);

            // IsCircle returns a nonzero integer for a full circle; partial arcs fall through to
            // sampling.
            if (segment is ISketchArc arc && arc.IsCircle() != 0)
            {
                // A full circle is bounded by its center and radius alone.
                if (arc.GetCenterPoint2() is not ISketchPoint center)
                    return false;

                double radius = arc.GetRadius();
                // A zero, negative or non-finite radius would give a degenerate or infinite box.
                if (!double.IsFinite(radius) || radius <= 0)
                    return false;

                // Two corner points of the square around the circle bound it exactly; radius 0.01
                // m at (0,0) spans 20 mm each way.
                return Accumulate(center.X - radius, center.Y - radius, ref minX, ref minY, ref maxX, ref maxY)
                    && Accumulate(center.X + radius, center.Y + radius, ref minX, ref minY, ref maxX, ref maxY);
            }

            return TrySampleCurve(segment, ref minX, ref minY, ref maxX, ref maxY);
        }
        catch
        {
            // Any interop exception marks only this segment undiscoverable; points already folded
            // in before it stay.
            return false;
        }
    }

    /// <summary>
    /// Arcs, ellipses, parabolas and splines: sample the curve evenly over its parameter range
    /// [start, end] — close enough for an envelope.
    /// </summary>
    private static bool TrySampleCurve(ISketchSegment segment,
        ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        if (segment.GetCurve() as ICurve is not { } curve)
            return false;

        curve.GetEndParams(out double start, out double end,
            out bool _, out bool _);
        // A reversed, empty or infinite parameter range cannot be sampled evenly.
        if (!double.IsFinite(start) || !double.IsFinite(end) || end <= start)
            return false;

        // Inclusive bound: 64 intervals give 65 samples, so both endpoints are taken.
        for (int i = 0; i <= CurveSampleCount; i++)
        {
            double param = start + ((end - start) * i / CurveSampleCount);
            if (curve.Evaluate2(param, 0)
                is not double[] xyz || xyz.Length < 2)
            {
                // One bad evaluation rejects the whole curve, but earlier samples may already have
                // widened the bounds.
                return false;
            }
            if (!Accumulate(xyz[0], xyz[1], ref minX, ref minY, ref maxX, ref maxY))
                return false;
        }
        return true;
    }

    private static bool Accumulate(ISketchPoint? point,
        ref double minX, ref double minY, ref double maxX, ref double maxY)
        => point is not null && Accumulate(point.X, point.Y, ref minX, ref minY, ref maxX, ref maxY);

    private static bool Accumulate(double x, double y,
        ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        // Non-finite coordinates are rejected before they can poison the running min/max.
        if (!double.IsFinite(x) || !double.IsFinite(y)) return false;
        if (x < minX) minX = x;
        if (x > maxX) maxX = x;
        if (y < minY) minY = y;
        if (y > maxY) maxY = y;
        return true;
    }

    /// <summary>
    /// Labels feed undiscoverableKinds; the SortedSet keeps each once in ordinal order.
    /// </summary>
    private static string KindOf(object? segment) => segment switch
    {
        ISketchLine => "line",
        ISketchArc => "arc",
        ISketchEllipse => "ellipse",
        ISketchParabola => "parabola",
        ISketchSpline => "spline",
        ISketchText => "text",
        _ => "unknown",
    };
}
