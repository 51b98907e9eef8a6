/*
 * Adds up to two overall-size dimensions to the active sketch, but only when it is fully
 * constrained and made only of axis-aligned lines. Extremes sorts the lines by orientation, and
 * Opposed picks the outermost pair on each axis. StatedValues gathers the sketch's current
 * dimension values so that Span can skip a span that is already stated. Span selects a pair, adds
 * a dimension and counts it only if it comes back driven. State runs these steps in order with
 * dimension prompts suppressed and returns the number counted, or 0 on any early exit or
 * exception.
 */
using System.Diagnostics.CodeAnalysis;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

internal static class SketchExtentSpans
{
    /// <summary>
    /// Two parallel lines at the extremes of one axis, and the distance between their shared
    /// coordinates.
    /// </summary>
    private readonly record struct Pair(ISketchSegment Low, ISketchSegment High, double Span);

    /// <summary>
    /// Used for two checks: end coordinates closer than this make a line axis-aligned, and a span
    /// must exceed it.
    /// </summary>
    private const double CoordinateTolerance = 1e-9;
    /// <summary>
    /// An existing dimension within this of a candidate span counts as the same value, so no second
    /// one is added.
    /// </summary>
    private const double DuplicateSpanTolerance = 1e-7;

    private const double PlacementOffsetMetres = 0.020;

    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types")]
    internal static int State(
        ISldWorks app,
        IModelDoc2 doc,
        ISketchManager sketchMgr)
    {
        if (app == null || doc == null) return 0;

        var active = sketchMgr.ActiveSketch;
        if (active == null) return 0;
        // A sketch with remaining freedom is left untouched.
        if (!IsFullyConstrained(active)) return 0;

        if (!Extremes(
                active,
                out var horizontal,
                out var vertical))
            return 0;
        // Null means some dimension value was unreadable, so the whole call stops rather than risk
        // adding a duplicate.
        var existing = StatedValues(active);
        if (existing == null)
            return 0;

        // Null means prompts could not be suppressed, and nothing is added; the scope ends when
        // the method returns.
        using var suppress = SketchDimensionPrompts.Suppress(app);
        if (suppress == null)
            return 0;

        try
        {
            var wrote = 0;
            if (horizontal is { } h)
                wrote += Span(doc, h, placementX: 0, placementY: PlacementOffsetMetres, existing);
            if (vertical is { } v)
                wrote += Span(doc, v, placementX: PlacementOffsetMetres, placementY: 0, existing);
            return wrote;
        }
        catch (Exception)
        {
            return 0;
        }
        finally
        {
            // Runs on every exit from the try, including the exception path, so no pair stays
            // selected.
            doc.ClearSelection2(true);
        }
    }

    private static bool IsFullyConstrained(ISketch sketch)
    {
        try
        {
            // A COM failure while reading the status counts as not fully constrained.
            return sketch.GetConstrainedStatus() == (int)swConstrainedStatus_e.swFullyConstrained;
        }
        catch
        {
            return false;
        }
    }

    private static bool Extremes(
        ISketch sketch,
        out Pair? horizontal,
        out Pair? vertical)
    {
        horizontal = null;
        vertical = null;
        if (sketch.GetSketchSegments() is not object[] raw || raw.Length == 0)
            return false;

        var xs = new List<(ISketchSegment Seg, double X)>();
        var ys = new List<(ISketchSegment Seg, double Y)>();

        foreach (var obj in raw)
        {
            // A segment that is not a line rejects the whole sketch.
            if (obj is not ISketchLine line || obj is not ISketchSegment seg)
                return false;
            if (line.GetStartPoint2() is not ISketchPoint a ||
                line.GetEndPoint2() is not ISketchPoint b)
                return false;

            // Equal X at both ends marks a vertical line, stored by its X. Equal Y marks a
            // horizontal line, stored by its Y. A slanted line rejects the sketch. For example,
            // (0.01, 0) to (0.01, 0.05) goes to xs at X = 0.01.
            if (Math.Abs(a.X - b.X) < CoordinateTolerance)
                xs.Add((seg, a.X));
            else if (Math.Abs(a.Y - b.Y) < CoordinateTolerance)
                ys.Add((seg, a.Y));
            else
                return false;
        }

        // xs holds vertical lines, so the horizontal pair measures the X distance between them;
        // the vertical pair is the reverse.
        horizontal = Opposed(xs);
        vertical = Opposed(ys);
        return horizontal.HasValue || vertical.HasValue;
    }

    private static Pair? Opposed(List<(ISketchSegment Seg, double Coord)> sides)
    {
        if (sides.Count < 2) return null;
        var low = sides[0];
        var high = sides[0];
        foreach (var s in sides)
        {
            // Strict comparisons keep the first line found at a tied extreme.
            if (s.Coord < low.Coord) low = s;
            if (s.Coord > high.Coord) high = s;
        }

        var span = high.Coord - low.Coord;
        if (span <= CoordinateTolerance) return null;

        foreach (var s in sides)
        {
            // A line strictly between the extremes yields no pair for that axis. X values 0, 0.03
            // and 0.05 give null, while 0, 0.05 and 0 give a span of 0.05 with the first line as
            // Low.
            if (Math.Abs(s.Coord - low.Coord) > CoordinateTolerance &&
                Math.Abs(s.Coord - high.Coord) > CoordinateTolerance)
                return null;
        }

        return new Pair(low.Seg, high.Seg, span);
    }

    private static int Span(
        IModelDoc2 doc,
        Pair pair,
        double placementX,
        double placementY,
        IReadOnlyCollection<double> existing)
    {
        // Example: an existing 0.05 against a span of 0.0500000004 differs by 4e-10, so nothing is
        // added.
        foreach (var value in existing)
            if (Math.Abs(value - pair.Span) < DuplicateSpanTolerance)
                return 0;

        // Clearing first and appending only High means AddDimension2 sees exactly these two lines.
        doc.ClearSelection2(true);
        if (!pair.Low.Select2(false, 0))
            return 0;
        if (!pair.High.Select2(true, 0))
            return 0;

        if (doc.AddDimension2(placementX, placementY, 0) is not IDisplayDimension display)
            return 0;
        try
        {
            // A failure here returns 0 even though the dimension was already added.
            display.MarkedForDrawing = true;
        }
        catch
        {
            return 0;
        }

        var dimension = display.GetDimension2(0);
        // A dimension that is not driven returns 0 but is not removed.
        if (dimension == null || !IsDriven(dimension))
            return 0;

        return 1;
    }

    private static bool IsDriven(IDimension dimension)
    {
        try
        {
            return dimension.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven;
        }
        catch
        {
            return false;
        }
    }

    private static IReadOnlyCollection<double>? StatedValues(ISketch sketch)
    {
        var values = new List<double>();
        // An empty list means no span counts as a duplicate.
        if (sketch is not IFeature feature)
            return values;

        if (feature.GetFirstDisplayDimension() is not IDisplayDimension display)
            return values;

        // Stops when the next item is null or not a display dimension.
        for (; display != null; display = feature.GetNextDisplayDimension(display) as IDisplayDimension)
        {
            if (display.GetDimension2(0) is not { } dimension)
                continue;

            var value = SystemValue(dimension);
            if (value == null)
                return null;
            values.Add(value.Value);
        }

        return values;
    }

    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types")]
    private static double? SystemValue(IDimension dimension)
    {
        try
        {
            return dimension.GetSystemValue2("");
        }
        catch (Exception)
        {
            // StatedValues treats this null as fatal for the whole call.
            return null;
        }
    }
}
