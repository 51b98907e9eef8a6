using SolidWorks.Interop.sldworks;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// A drawing handle held by the Toolbox, together with the selectable object SOLIDWORKS gave it: the Toolbox
/// can select it, read a point on it, or read an edge's ends.
/// </summary>
internal sealed class VisibleEntity
{
    /// <summary>The member a <b>point</b> is read through.</summary>
    public const string PointMember = "IVertex.GetPoint";

    /// <summary>
    /// The member that reads an <b>edge's ends</b>: an <c>IEdge</c>'s <c>GetStartVertex</c> / <c>GetEndVertex</c>.
    /// </summary>
    public const string EndsMember = "IEdge.GetStartVertex";

    internal VisibleEntity(EntityHandle handle, string kind, string? curve, double? lengthM,
        string? component, string? feature, string? body, IEntity? selectable)
    {
        // Selectable may be null; Select, ModelPoint, Ends and PointM then all report unsupported
        // instead of failing.
        Handle = handle; Kind = kind; Curve = curve; LengthM = lengthM;
        Component = component; Feature = feature; Body = body; Selectable = selectable;
    }

    public EntityHandle Handle { get; }
    public string Id => Handle.ToString();

    /// <summary>Which part of the drawing it is, as classified.</summary>
    public string Kind { get; }
    public string? Curve { get; }
    public double? LengthM { get; }
    public string? Component { get; }
    public string? Feature { get; }
    public string? Body { get; }
    public IEntity? Selectable { get; }

    /// <summary>Adds it to the selection. Unsupported where there is no selectable object.</summary>
    public ComRead<bool> Select(bool append = false) =>
        Selectable is null
            ? ComRead<bool>.Unsupported("IEntity.Select4", Id + " is not a selectable entity")
            : ComRead.Attempt("IEntity.Select4", () => Selectable.Select4(append, null));

    /// <summary>
    /// The point at the middle of an edge's parameter range, evaluated on the edge's curve.
    /// </summary>
    /// <returns>
    /// The coordinates, or unsupported where this object is not an edge.
    /// </returns>
    public ComRead<double[]> ModelPoint()
    {
        var entity = Selectable;
        // Only an edge carries a curve, so vertices and other kinds are reported unsupported here
        // rather than attempted.
        if (entity is not IEdge edge) return ComRead<double[]>.Unsupported("ICurve.Evaluate2",
            Id + " is a " + Kind + ", and only an edge carries the curve a point is taken from");
        return ComRead.Attempt("ICurve.Evaluate2", () =>
        {
            // Returning null from the attempt, rather than throwing, reports the read as yielding
            // nothing when the edge has no curve or no parameter data.
            if (edge.GetCurve() is not ICurve curve) return null;
            if (edge.GetCurveParams3() is not ICurveParamData param) return null;
            // The midpoint is taken in parameter space, not by arc length, so on a non-uniformly
            // parameterised curve it need not be the point halfway along the edge.
            double middle = (param.UMinValue + param.UMaxValue) / 2;
            return Coordinates(curve.Evaluate2(middle, 0) as double[]);
        });
    }

    /// <summary>An edge's two ends: its start vertex and its end vertex.</summary>
    /// <returns>
    /// Both vertices, nothing where either is missing, or unsupported where this object is not an edge.
    /// </returns>
    public ComRead<IReadOnlyList<IEntity>> Ends()
    {
        var entity = Selectable;
        if (entity is IEdge edge)
            return ComRead.Attempt(EndsMember, () =>
            {
                // Both vertices are required; a closed edge such as a full circle may have
                // neither, and then no pair is returned.
                if (edge.GetStartVertex() is not IEntity start) return null;
                if (edge.GetEndVertex() is not IEntity end) return null;
                return (IReadOnlyList<IEntity>)new[] { start, end };
            });
        return ComRead<IReadOnlyList<IEntity>>.Unsupported(EndsMember, Id + " is not an edge");
    }

    /// <summary>The point's coordinates. Unsupported where this object is not a vertex.</summary>
    public ComRead<double[]> PointM() => PointOf(Selectable, Id + " is not a vertex");

    /// <summary>
    /// Reads a vertex's coordinates through <see cref="PointMember"/>; unsupported, with the given reason,
    /// where the object is not a vertex.
    /// </summary>
    public static ComRead<double[]> PointOf(IEntity? entity, string whenNotAVertex)
    {
        // Any non-vertex, including null, is reported as unsupported with the caller's reason, so
        // callers choose the wording.
        if (entity is not IVertex vertex)
            return ComRead<double[]>.Unsupported(PointMember, whenNotAVertex);
        return ComRead.Attempt(PointMember, () => Coordinates(vertex.GetPoint() as double[]));
    }

    /// <summary>
    /// A point array shorter than the number of axes in GeometryAxis.All is treated as no point;
    /// longer arrays are returned whole, extra entries included.
    /// </summary>
    private static double[]? Coordinates(double[]? point) =>
        point is not null && point.Length >= GeometryAxis.All.Count ? point : null;
}
