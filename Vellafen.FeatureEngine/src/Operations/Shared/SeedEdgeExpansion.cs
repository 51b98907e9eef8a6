/*
 * Finds every straight edge on a part's solid bodies that runs parallel to a seed edge. Direction
 * turns a straight edge into a unit vector from its start vertex to its end vertex, giving null
 * for anything else or on any exception. ParallelEdges runs Direction over each edge of each solid
 * body and keeps those aligned with the reference direction; on an exception it returns whatever
 * it had gathered so far.
 */
namespace Vellafen.FeatureEngine.Operations.Shared;

using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

/// <summary>
/// Expands a seed straight edge's direction into every parallel straight edge. Where the edge is the only parallel
/// edge this yields just that edge; where several edges share the direction it yields all of them.
/// </summary>
public static class SeedEdgeExpansion
{
    public static (double x, double y, double z)? Direction(IEntity entity)
    {
        try
        {
            if (entity is not IEdge edge)
                return null;
            if (!TopologyCurveReader.IsStraightEdge(edge))
                return null;
            if (edge.GetStartVertex() is not IVertex start || edge.GetEndVertex() is not IVertex end)
                return null;

            double[]? startPoint = (double[]?)start.GetPoint();
            double[]? endPoint = (double[]?)end.GetPoint();
            if (startPoint == null || endPoint == null || startPoint.Length < 3 || endPoint.Length < 3)
                return null;

            double dx = endPoint[0] - startPoint[0];
            double dy = endPoint[1] - startPoint[1];
            double dz = endPoint[2] - startPoint[2];
            double length = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
            // Coincident start and end points would make the division below divide by zero, so
            // such a degenerate edge is rejected.
            if (length < 1e-10)
                return null;

            // Normalising makes the dot product in ParallelEdges the cosine of the angle between
            // edges, provided refDir is also unit length.
            return (dx / length, dy / length, dz / length);
        }
        catch
        {
            return null;
        }
    }

    public static List<IEntity> ParallelEdges(IModelDoc2 targetDoc, (double x, double y, double z) refDir)
    {
        var parallel = new List<IEntity>();
        try
        {
            // Anything other than a part document yields an empty list.
            if (targetDoc is not IPartDoc partDoc)
                return parallel;

            // Solid bodies and every edge on each body.
            if (partDoc.GetBodies2((int)swBodyType_e.swSolidBody, true) is not object[] bodies)
                return parallel;
            foreach (object? obj in bodies)
            {
                if (obj is not IBody2 body)
                    continue;
                if (body.GetEdges() is not object[] edges)
                    continue;
                foreach (object? eObj in edges)
                {
                    if (eObj is not IEdge edge)
                        continue;
                    if (Direction((IEntity)edge) is not (double dx, double dy, double dz))
                        continue;
                    // The absolute value accepts edges whose vertices run the opposite way, so
                    // (0,0,-1) against (0,0,1) gives 1 and is kept; 0.99 allows about 8 degrees of
                    // deviation.
                    double absDot = Math.Abs((dx * refDir.x) + (dy * refDir.y) + (dz * refDir.z));
                    if (absDot >= 0.99)
                        parallel.Add((IEntity)edge);
                }
            }
        }
        catch
        {
            /* best effort */
        }
        return parallel;
    }
}
