using System.Collections.Generic;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchConvert;

/// <summary>
/// Inner/outer loops of a selected face and the edge objects a loop is made of.
/// </summary>
internal static class FaceBoundaryLoops
{
    /// <summary>Every loop of <paramref name="face"/>, each as its read-only edge list.</summary>
    internal static List<IReadOnlyList<IEdge>> Collect(IFace2 face, bool includeInnerLoops)
    {
        var loops = new List<IReadOnlyList<IEdge>>();
        // Loops come from a linked list walked with GetNext until null; a non-loop result also
        // ends the walk.
        for (var loop = face.GetFirstLoop() as ILoop2; loop != null; loop = loop.GetNext() as ILoop2)
        {
            if (!includeInnerLoops && !loop.IsOuter()) continue;
            var edges = EdgesOf(loop);
            // Loops whose edge array holds no edges are left out, so every returned loop is
            // non-empty.
            if (edges.Count > 0) loops.Add(edges);
        }
        return loops;
    }

    /// <summary>Select a loop's edges (replacing the selection); returns how many selected.</summary>
    internal static int Select(IModelDoc2 doc, IReadOnlyList<IEdge> edges)
    {
        doc.ClearSelection2(true);
        var selected = 0;
        foreach (var edge in edges)
        {
            // Append starts only after the first success, so a failed first edge does not keep a
            // stale selection base.
            if (SelectEdge(edge, append: selected > 0)) selected++;
        }
        return selected;
    }

    private static List<IEdge> EdgesOf(ILoop2 loop)
    {
        var result = new List<IEdge>();
        if (loop.GetEdges() is object[] edges)
        {
            foreach (var obj in edges)
            {
                if (obj is IEdge edge) result.Add(edge);
            }
        }
        return result;
    }

    static bool SelectEdge(IEdge edge, bool append)
    {
        // Edges that do not cast to IEntity fall back to late-bound selection instead of being
        // skipped.
        if (edge is not IEntity entity) return LateBoundSelection.TrySelect4LateBound(edge, append);
        return entity.Select4(append, null);
    }
}
