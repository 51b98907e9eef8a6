using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// Which part of the model a reference reached through belongs to. A replacement
/// that resolves to one of the feature's OWN products is unusable: the rebuild asks
/// the feature to terminate on, or blend against, geometry that does not exist until
/// the feature itself has built it.
/// </summary>
internal static class ReferenceOwnership
{
    /// <summary>Indices into <paramref name="edges"/> whose owning feature is <paramref name="feature"/>.</summary>
    internal static IReadOnlyList<int> EdgesOwnedBy(IReadOnlyList<IEdge> edges, IFeature feature)
    {
        // The result holds positions, not the edges, so a caller can pair each hit with the
        // persistent id at the same index. An empty list means no edge is the feature's own.
        return Enumerable.Range(0, edges.Count).Where(i => OwnedBy(edges[i], feature)).ToList();
    }

    /// <summary>
    /// An edge is the feature's own when either of its adjacent faces is — in practice,
    /// when it is one of the feature's outer ring, which is what persistent naming hands
    /// back under a footprint selector.
    /// </summary>
    internal static bool OwnedBy(IEdge edge, IFeature feature)
    {
        // An edge whose adjacent faces could not be read yields no faces, so it counts as not
        // owned.
        return AdjacentFaces(edge).Any(face => OwnedBy(face, feature));
    }

    /// <summary>
    /// <c>IEdge.GetFeature</c> reports the feature on the SKETCH curve, not on the edge:
    /// an extrude's outer ring reports the Base-Flange for both directions, so asking the
    /// edge named the feature that HOLDS the edge as its owner and let the fillet through.
    /// Ownership of an edge is ownership of a face it bounds — a sketch edge bounds none,
    /// while a built boundary always bounds at least one.
    /// </summary>
    internal static bool OwnedBy(IFace2 face, IFeature feature)
    {
        object? owner = null;
        try
        {
            // Read per face; a fault here is logged and the face is treated as having no owner
            // rather than failing the whole survey.
            owner = face.GetFeature();
        }
        catch (System.Exception ex)
        {
            ReplaceReferenceDiagnostics.Unread("IFace2.GetFeature", ex);
        }

        // Compared through ReferenceIdentity rather than by reference, since each COM read can
        // hand back a different wrapper for the same feature.
        return owner is not null && ReferenceIdentity.Same(owner, feature);
    }

    private static IEnumerable<IFace2> AdjacentFaces(IEdge edge)
    {
        object[]? pair = null;
        try
        {
            // Anything other than an object array, including null, leaves pair null and the edge
            // is treated as bounding no face.
            pair = edge.GetTwoAdjacentFaces2() as object[];
        }
        catch (System.Exception ex)
        {
            ReplaceReferenceDiagnostics.Unread("IEdge.GetTwoAdjacentFaces2", ex);
        }

        // OfType drops null or non-face slots, so a one-sided edge contributes only the face it
        // has.
        return pair is null ? Enumerable.Empty<IFace2>() : pair.OfType<IFace2>();
    }
}
