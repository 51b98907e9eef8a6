using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

/// <summary>
/// The ways a sketch's own geometry is read back out of SolidWorks, so every caller reads it the same way
/// rather than each reserving its COM temporaries in a way the other does not.
/// </summary>
/// <remarks>
/// A segment whose ends are read is one of four concrete kinds, and its ends are a point on each.
/// </remarks>
public static class SketchSegmentReads
{
    /// <summary>
    /// What separates an entity's own name from the sketch qualifier SolidWorks appends to it.
    /// </summary>
    const char SketchQualifier = '@';

    /// <summary>
    /// A segment's two endpoints, or nothing for a segment of no known kind. The endpoints are owned by the
    /// current release scope rather than released here, because the caller still needs them afterwards to ask
    /// for each one's name.
    /// </summary>
    public static SketchSegmentEnds? Ends(ISketchSegment segment)
    {
        // Only these four kinds are read; any other segment, including a spline or a point, yields
        // null rather than an error.
        switch (segment)
        {
            case ISketchLine line:
                // Each endpoint is registered with the current release scope before pairing, so
                // both are released with the scope even when Pair rejects them.
                return Pair(ComReleaseScope.Own(line.GetStartPoint2()), ComReleaseScope.Own(line.GetEndPoint2()));
            case ISketchArc arc:
                return Pair(ComReleaseScope.Own(arc.GetStartPoint2()), ComReleaseScope.Own(arc.GetEndPoint2()));
            case ISketchEllipse ellipse:
                return Pair(ComReleaseScope.Own(ellipse.GetStartPoint2()), ComReleaseScope.Own(ellipse.GetEndPoint2()));
            case ISketchParabola parabola:
                return Pair(ComReleaseScope.Own(parabola.GetStartPoint2()), ComReleaseScope.Own(parabola.GetEndPoint2()));
            default:
                return null;
        }
    }

    /// <summary>
    /// What a segment says, for a segment that says anything. Only a sketch text does; every other segment
    /// carries no words of its own, so an unknown kind of segment reads as "no words" rather than as an error.
    /// </summary>
    public static string? TextOf(ISketchSegment segment)
        => (segment as ISketchText)?.Text;

    /// <summary>
    /// What a point is called, with the sketch qualifier SolidWorks appends cut off -- which makes it the
    /// point's name within its own sketch.
    /// </summary>
    public static string? PointName(IModelDoc2 modelDoc, ISketchPoint point)
    {
        // GetEntityName can return null or an empty string for a point with no name; both read as
        // no name.
        var name = modelDoc.GetEntityName(point);

        // Only the text before the first '@' is kept, so "Point3@Sketch1" becomes "Point3".
        return name?.Length > 0
            ? name.Split(SketchQualifier)[0]
            : null;
    }

    /// <summary>
    /// Both ends must be sketch points; if either is not, the whole pair is null rather than half a
    /// pair.
    /// </summary>
    static SketchSegmentEnds? Pair(object start, object end)
        => start is ISketchPoint startPoint && end is ISketchPoint endPoint
            ? new SketchSegmentEnds(startPoint, endPoint)
            : null;
}

/// <summary>
/// A sketch segment's two endpoints.
/// </summary>
public readonly record struct SketchSegmentEnds(ISketchPoint Start, ISketchPoint End);
