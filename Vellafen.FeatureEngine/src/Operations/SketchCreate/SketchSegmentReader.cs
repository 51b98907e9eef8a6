using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>
/// Enumerate a sketch's edit-mode segments as document-independent coordinate descriptions.
/// </summary>
/// <remarks>
/// Sketch entity endpoints are read in the sketch plane's own frame.
/// </remarks>
internal static class SketchSegmentReader
{
    /// <summary>Read one segment of the sketch currently open for editing.</summary>
    internal static ContourSegmentReading? TryRead(ISketchSegment seg)
    {
        // Any API exception while reading a segment reports it as unreadable instead of failing
        // the whole enumeration.
        try
        {
            object? start;
            object? end;
            // Ellipse, parabola and spline keep Other with no circle geometry; only lines and arcs
            // are classified.
            var shape = SegmentShape.Other;
            CircleGeometry? circle = null;
            switch ((swSketchSegments_e)seg.GetType())
            {
                case swSketchSegments_e.swSketchLINE when seg is ISketchLine line:
                    start = line.GetStartPoint2();
                    end = line.GetEndPoint2();
                    shape = SegmentShape.Line;
                    break;
                case swSketchSegments_e.swSketchARC when seg is ISketchArc arc:
                    start = arc.GetStartPoint2();
                    end = arc.GetEndPoint2();
                    // GetCenterPoint2 can return null (or a non-point object) rather than throwing on
                    // some arc representations. Treat that as an unreadable center, not as a line.
                    if (arc.GetCenterPoint2() is not ISketchPoint arcCenter) return ContourSegmentReading.Unreadable;
                    circle = new CircleGeometry(new SketchPointM(arcCenter.X, arcCenter.Y), arc.GetRadius());
                    // IsCircle returns a nonzero integer for a closed arc, so the test is != 0
                    // rather than a bool.
                    shape = arc.IsCircle() != 0 ? SegmentShape.FullCircle : SegmentShape.Arc;
                    break;
                case swSketchSegments_e.swSketchELLIPSE when seg is ISketchEllipse ellipse:
                    start = ellipse.GetStartPoint2();
                    end = ellipse.GetEndPoint2();
                    break;
                case swSketchSegments_e.swSketchPARABOLA when seg is ISketchParabola parabola:
                    start = parabola.GetStartPoint2();
                    end = parabola.GetEndPoint2();
                    break;
                case swSketchSegments_e.swSketchSPLINE when seg is ISketchSpline spline:
                    (start, end) = SplineEndPoints(spline);
                    break;
                // Text geometry is a sketch annotation, not a closed boundary edge.
                case swSketchSegments_e.swSketchTEXT:
                    return null;
                default:
                    return ContourSegmentReading.Unreadable;
            }
            // Every shape, including a spline with no points, ends up unreadable unless both
            // endpoints are sketch points.
            if (start is not ISketchPoint a || end is not ISketchPoint b) return ContourSegmentReading.Unreadable;
            return ContourSegmentReading.At(a.X, a.Y, b.X, b.Y, shape, circle);
        }
        catch
        {
            return ContourSegmentReading.Unreadable;
        }
    }

    /// <summary>
    /// A spline's first and last fit points stand in for its endpoints; an empty or non-array
    /// result yields two nulls.
    /// </summary>
    private static (object? Start, object? End) SplineEndPoints(ISketchSpline spline)
    {
        var points = spline.GetPoints2() as object[];
        if (points == null || points.Length == 0) return (null, null);
        return (points[0], points[^1]);
    }
}
