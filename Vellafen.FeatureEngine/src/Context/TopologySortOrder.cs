using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context;

/// <summary>The order the topology lists are published in: faces by area, edges and vertices by height, each
/// from the largest. The sort is part of the published shape, not of the markers, so it is applied once here and
/// every producer calls this rather than ordering its own copy of the lists.</summary>
public static class TopologySortOrder
{
    /// <summary>The order a snapshot's lists are published in, before it is returned to the agent.</summary>
    public static void Apply(BodyTopologySnapshot snapshot) => Apply(snapshot.Faces, snapshot.Edges, snapshot.Vertices);

    /// <summary>The order a created-feature result is published in, before it is returned to the agent.</summary>
    public static void Apply(NewTopologyResult result) => Apply(result.Faces, result.Edges, result.Vertices);

    /// <summary>
    /// Sorts the caller's lists in place, so the snapshot or result passed in is itself reordered
    /// and no copy is made.
    /// </summary>
    private static void Apply(List<FaceTopologyInfo> faces, List<EdgeTopologyInfo> edges, List<VertexTopologyInfo> vertices)
    {
        // List.Sort is unstable, so faces with equal area (or missing area, taken as 0) may come
        // out in any order relative to each other.
        faces.Sort(FacesByAreaDescending);
        edges.Sort(EdgesByHeightDescending);
        vertices.Sort(VerticesByHeightDescending);
    }

    /// <summary>Largest face first.</summary>
    public static readonly IComparer<FaceTopologyInfo> FacesByAreaDescending =
        Comparer<FaceTopologyInfo>.Create((a, b) => (b.AreaMm2 ?? 0).CompareTo(a.AreaMm2 ?? 0));

    /// <summary>Highest edge first, on the classifier's Y (height) axis.</summary>
    public static readonly IComparer<EdgeTopologyInfo> EdgesByHeightDescending =
        Comparer<EdgeTopologyInfo>.Create((a, b) => Height(b.MidpointMm).CompareTo(Height(a.MidpointMm)));

    /// <summary>Highest vertex first, on the classifier's Y (height) axis.</summary>
    public static readonly IComparer<VertexTopologyInfo> VerticesByHeightDescending =
        Comparer<VertexTopologyInfo>.Create((a, b) => Height(b.PositionMm).CompareTo(Height(a.PositionMm)));

    /// <summary>
    /// Missing or too-short coordinates count as height 0, so such an edge sits among ones at Y = 0
    /// instead of throwing; e.g. [5, -2, 1] gives -2.
    /// </summary>
    private static double Height(double[]? coordinates) => coordinates is { Length: >= 2 } ? coordinates[1] : 0.0;
}
