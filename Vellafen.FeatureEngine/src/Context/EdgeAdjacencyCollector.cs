using System.Collections.Concurrent;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Per-edge helpers: face adjacency by Persistent ID, adjacent-face curvature, and the normal
/// deviation between the two faces an edge bounds.
/// </summary>
internal static class EdgeAdjacencyCollector
{
    internal static void Collect(
        IModelDoc2 doc,
        IEdge edge,
        string edgePid,
        List<CadModelIndex.FaceAdjacency> adjacency)
    {
        try
        {
            // Open or free edges may return fewer than two faces.
            object[]? faces = edge.GetTwoAdjacentFaces2() as object[];
            if (faces is null || faces.Length == 0) return;

            object? f1 = faces.Length >= 1 ? faces[0] : null;
            object? f2 = faces.Length >= 2 ? faces[1] : null;
            // A face with no readable PID becomes an empty string, so the entry is one-sided
            // rather than dropped.
            string pidA = f1 is null ? "" : EntityPidReader.TryGetEntityPid(doc, f1) ?? "";
            string pidB = f2 is null ? "" : EntityPidReader.TryGetEntityPid(doc, f2) ?? "";
            // Skipped only when neither face has a PID; a one-sided entry is still recorded.
            if (pidA.Length == 0 && pidB.Length == 0) return;
            adjacency.Add(new CadModelIndex.FaceAdjacency(edgePid, pidA, pidB));
        }
        catch
        {
            // Unowned / open edges — leave adjacency blank.
        }
    }

    /// <summary>
    /// True when either adjacent face of the edge is NOT a plane — a fillet, chamfer, or
    /// cylindrical wall. <c>ISurface.IsPlane()</c> is the standard face-type test. False for
    /// faces whose surface can't be retrieved (can't claim a curve we couldn't read).
    /// </summary>
    internal static bool EdgeTouchesCurvedFace(IEdge edge)
    {
        try
        {
            object[]? faces = edge.GetTwoAdjacentFaces2() as object[];
            if (faces is null) return false;
            foreach (object? o in faces)
            {
                // Non-face entries and unreadable surfaces are skipped, not counted as curved.
                if (o is not IFace2 f) continue;
                if (f.GetSurface() is not ISurface surf) continue;
                if (!surf.IsPlane()) return true;
            }
        }
        catch
        {
            // swallow
        }
        return false;
    }

    /// <summary>
    /// Normal deviation in degrees between the two faces the edge bounds at the given point,
    /// folded to 0..90 (0 = coplanar, 90 = perpendicular). Returns null when the edge has fewer
    /// than two adjacent faces, either normal cannot be evaluated, or geometry access fails.
    /// </summary>
    internal static double? TryMeasureNormalDeviationDeg(IEdge edge, double x, double y, double z)
    {
        try
        {
            object[]? faces = edge.GetTwoAdjacentFaces2() as object[];
            // Deviation needs both faces; a one-face edge has no dihedral angle.
            if (faces is null || faces.Length < 2) return null;
            var n1 = SurfaceClassificationReader.TryGetFaceNormalAt(faces[0] as IFace2, x, y, z);
            var n2 = SurfaceClassificationReader.TryGetFaceNormalAt(faces[1] as IFace2, x, y, z);
            if (n1 is null || n2 is null) return null;
            // Lines have no orientation: fold to |cos| before acos so the reading is the
            // unoriented dihedral deviation regardless of which face SW lists first.
            double cos = Math.Clamp(Math.Abs(SurfaceClassificationReader.Dot3(n1, n2)), 0.0, 1.0);
            // Rounded to two decimals; perpendicular normals give cos 0 and 90, opposite normals
            // fold to cos 1 and 0.
            return Math.Round(Math.Acos(cos) * 180.0 / Math.PI, 2);
        }
        catch
        {
            return null;
        }
    }
}
