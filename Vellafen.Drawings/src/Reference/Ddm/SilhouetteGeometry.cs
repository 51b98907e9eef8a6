using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using SWD = SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The pure-geometry reads of SolidWorks silhouette edges — the edge's span, curve,
/// face and component, each read defensively.
/// </summary>
internal static class SilhouetteGeometry
{
    /// <summary>
    /// A point's data may hold more than three values; only x, y and z are kept.
    /// </summary>
    private const int PointLength = 3;

    /// <summary>
    /// Six rounded values, start x, y, z then end x, y, z; null when either end is unusable.
    /// </summary>
    public static double[]? Span(SWD.ISilhouetteEdge silhouette) =>
        ComRead.Attempt("ISilhouetteEdge.GetStartPoint", () =>
            Point(silhouette.GetStartPoint()) is { } start && Point(silhouette.GetEndPoint()) is { } end
                ? DdmReader.RoundAll([..start, ..end])
                : null).Value;

    public static SWD.ICurve? Curve(SWD.ISilhouetteEdge silhouette) =>
        ComRead.Attempt("ISilhouetteEdge.GetCurve", () => silhouette.GetCurve()).Value;

    public static SWD.IFace2? Face(SWD.ISilhouetteEdge silhouette) =>
        ComRead.Attempt("ISilhouetteEdge.GetFace", () => silhouette.GetFace()).Value;

    /// <summary>
    /// The component a silhouette edge's face belongs to; null when the edge has
    /// no readable face.
    /// </summary>
    public static SWD.IComponent2? Component(SWD.ISilhouetteEdge silhouette)
    {
        // A face that is not an entity is treated as having no component.
        var face = Face(silhouette) as SWD.IEntity;
        return face is null ? null : ComRead.Attempt("IEntity.GetComponent", () => face.GetComponent() as SWD.IComponent2).Value;
    }

    /// <summary>
    /// A math point's first three coordinates, or null when the point is not a
    /// usable point. GetStartPoint/GetEndPoint return math points, not double
    /// arrays — the point's coordinates are its array data.
    /// </summary>
    private static double[]? Point(object? mathPoint)
    {
        var data = (mathPoint as SWD.IMathPoint)?.ArrayData as double[];
        // Slicing copies the first three values, so the caller never holds the point's own array.
        return data is { Length: >= PointLength } ? data[..PointLength] : null;
    }
}
