using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Collections.Generic;
using System.Linq;
namespace Vellafen.Drawings.Execution
{
#nullable enable
internal sealed record ScopeGeometry(EntityScope Scope, List<VertexGeometry> Vertices, List<EdgeGeometry> Edges);

internal static class VisibleViewGeometry
{
    private const int PointLength = 3;

    /// The scopes a view's geometry is drawn from: every leaf component of the view, with its
    /// transform to the drawn model; a view with no leaf components projects the whole part.
    public static List<EntityScope> Scopes(IView view, string label, List<string> warnings)
    {
        // Leaf lookup may append to warnings; those entries belong to the caller.
        List<DrawingViewComponent> leaves = DrawingViewComponents.Leaves(view, label, warnings);
        // Falling back to WholeView means the result always holds at least one scope.
        return leaves.Count is not 0
            ? leaves.Select(leaf => new EntityScope(leaf.Component, leaf.ToDrawnModel)).ToList()
            : WholeView.ToList();
    }

    /// One ScopeGeometry per scope: the visible vertices and edges read within that scope.
    public static List<ScopeGeometry> Read(IView view, IReadOnlyList<EntityScope> scopes)
    {
        // Each scope is read separately, so an entity seen in two scopes appears in both results.
        return scopes.Select(scope => new ScopeGeometry(scope, VerticesIn(view, scope), EdgesIn(view, scope))).ToList();
    }

    private static List<VertexGeometry> VerticesIn(IView view, EntityScope scope)
    {
        // A vertex whose point read fails or returns fewer than three values is dropped, not
        // reported with a zero point.
        return Visible(view, scope, swViewEntityType_e.swViewEntityType_Vertex)
            .Select(entity => entity is Vertex vertex && ComRead.Attempt("IVertex.GetPoint", () => vertex.GetPoint() as double[]).Value is { Length: >= PointLength } point
                ? new VertexGeometry(entity, new Vec3(point[0], point[1], point[2]))
                : (VertexGeometry?)null)
            .OfType<VertexGeometry>()
            .ToList();
    }

    private static List<EdgeGeometry> EdgesIn(IView view, EntityScope scope)
    {
        // Edges are kept even when the curve read fails; that edge then carries null Ends rather
        // than being skipped.
        return Visible(view, scope, swViewEntityType_e.swViewEntityType_Edge).Where(entity => entity is IEdge).Select(entity => new EdgeGeometry(entity, ComRead.Attempt("IEdge.GetCurveParams2", () => ((IEdge)entity).GetCurveParams2() as double[]).Value, CircularEdge.Of(entity))).ToList();
    }

    private static IEnumerable<Entity> Visible(IView view, EntityScope scope, swViewEntityType_e type)
    {
        // A null component in the scope asks for the whole view's visible entities.
        return Toolbox.EntityResolver.Visible(view, scope.Component, type).Entities.OfType<Entity>();
    }

    /// The one scope a view without leaf components is projected from: the whole part.
    public static readonly IReadOnlyList<EntityScope> WholeView = [new(null, null)];
}
}
