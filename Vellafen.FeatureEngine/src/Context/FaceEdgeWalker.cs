using System.Runtime.InteropServices;

using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Face→edge walking helpers built on <see cref="IFace2.GetEdges"/>. The COM
/// binding returns edges as untyped <see cref="object"/> rows; each is
/// cast to <see cref="IEdge"/> at every call.
/// </summary>
public static class FaceEdgeWalker
{
    /// <summary>All edges bounding <paramref name="face"/>, in the face's topological order.</summary>
    /// <param name="face">The face whose boundary edges are enumerated; may be <c>null</c>.</param>
    /// <returns>The face's edges, or an empty list when <paramref name="face"/> is <c>null</c>.</returns>
    public static List<IEdge> GetFaceEdges(IFace2? face)
    {
        List<IEdge> result = new();
        if (face is null)
        {
            return result;
        }

        try
        {
            // Anything that is not an object array, including null for a face with no edges,
            // produces an empty result.
            if (face.GetEdges() is object[] rows)
            {
                foreach (object row in rows)
                {
                    // Rows that do not cast to IEdge are dropped silently, so the count can be
                    // below what COM returned.
                    if (row is IEdge edge)
                    {
                        result.Add(edge);
                    }
                }
            }
        }
        catch
        {
            // Best-effort. Partial result on COM failure.
        }

        return result;
    }

    /// <summary>
    /// COM identity equality via <see cref="Marshal.GetIUnknownForObject"/> --
    /// reference/<c>==</c> equality is unreliable across separate <c>IFace2[]</c> returns for the
    /// same underlying COM face instance.
    /// </summary>
    /// <param name="a">First object; may be <c>null</c>.</param>
    /// <param name="b">Second object; may be <c>null</c>.</param>
    /// <returns><c>true</c> when both reference the same underlying COM identity.</returns>
    public static bool AreSameComObject(object? a, object? b)
    {
        if (a is null || b is null)
        {
            return false;
        }

        // This avoids two IUnknown queries and releases when the same wrapper is passed twice.
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        IntPtr faceAUnk = IntPtr.Zero;
        IntPtr faceBUnk = IntPtr.Zero;
        try
        {
            // IUnknown is the COM identity interface, so equal pointers mean the same underlying
            // object even when the wrappers differ.
            faceAUnk = Marshal.GetIUnknownForObject(a);
            faceBUnk = Marshal.GetIUnknownForObject(b);

            // Both pointers are compared before release. A zero pointer never counts as equal.
            return faceAUnk != IntPtr.Zero && faceAUnk == faceBUnk;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Each successful GetIUnknownForObject adds a reference. It is released even after an
            // exception, otherwise the COM object leaks.
            if (faceAUnk != IntPtr.Zero)
            {
                Marshal.Release(faceAUnk);
            }
            if (faceBUnk != IntPtr.Zero)
            {
                Marshal.Release(faceBUnk);
            }
        }
    }

    /// <summary>
    /// All edges shared between <paramref name="faceA"/> and <paramref name="faceB"/>. For each
    /// of face A's edges, check the edge's two adjacent faces; if B is one of them, it's a
    /// shared edge.
    /// </summary>
    /// <param name="faceA">First face; may be <c>null</c>.</param>
    /// <param name="faceB">Second face; may be <c>null</c>.</param>
    /// <returns>The edges bounding both faces (topological adjacency).</returns>
    public static List<IEdge> FindSharedEdges(IFace2? faceA, IFace2? faceB)
    {
        List<IEdge> result = new();
        if (faceA is null || faceB is null)
        {
            return result;
        }

        foreach (IEdge candidate in GetFaceEdges(faceA))
        {
            try
            {
                // A null or non-array result, such as an edge lacking two faces, skips this edge
                // rather than ending the search.
                if (candidate.GetTwoAdjacentFaces2() is not object[] twoFaces)
                {
                    continue;
                }

                foreach (object raw in twoFaces)
                {
                    if (raw is IFace2 adjacent && AreSameComObject(adjacent, faceB))
                    {
                        result.Add(candidate);
                        // The break stops one edge from being added twice when both of its
                        // adjacent faces match B.
                        break;
                    }
                }
            }
            catch
            {
                // A COM throw on one edge skips only that edge, so the result can be partial
                // without any signal.
                continue;
            }
        }

        return result;
    }

    /// <summary>
    /// True when <paramref name="faceA"/> and <paramref name="faceB"/> share at least one edge --
    /// both belong to the same solid's body boundary (topological adjacency).
    /// </summary>
    /// <param name="faceA">First face; may be <c>null</c>.</param>
    /// <param name="faceB">Second face; may be <c>null</c>.</param>
    /// <returns><c>true</c> if at least one shared edge exists.</returns>
    public static bool AreAdjacent(IFace2? faceA, IFace2? faceB) =>
        FindSharedEdges(faceA, faceB).Count > 0;
}
