using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One place that decides how far a topology inventory may walk, and how a walk that stopped early is reported.
/// </summary>
/// <remarks>
/// The caps are generous on purpose: they guard a runaway walk, not a normal model. A walk that stops on them
/// marks its snapshot truncated, naming the kinds it shed and the bodies it only partly walked.
/// </remarks>
internal static class TopologyCapPolicy
{
  /// <summary>
  /// Global whole-inventory ceiling per entity kind. Generous on purpose: a legitimate part can have hundreds of
  /// faces and thousands of edges. The per-body share (<see cref="PerBodyBudget"/>) splits these ceilings among
  /// the bodies in the document.
  /// </summary>
  internal const int MaxFaces = 500;
  internal const int MaxEdges = 1500;
  internal const int MaxVertices = 1000;

  /// <summary>Per-loop caps: a normal planar boss face has 1–2 loops of 4 edges.</summary>
  internal const int MaxLoopsPerFace = 32;
  internal const int MaxEdgePidsPerLoop = 64;

  /// <summary>Floors for the per-body share: a cap that cannot walk a normal 12-vertex box is no cap.</summary>
  internal const int MinFacesPerBody = 24;
  internal const int MinEdgesPerBody = 72;
  internal const int MinVerticesPerBody = 48;

  /// <summary>
  /// The ceiling one body's walk lives under, given how many bodies the document holds. One body keeps the whole
  /// ceiling; several share it evenly, floored at <paramref name="minimumPerBody"/>.
  /// </summary>
  internal static int PerBodyBudget(int globalMax, int bodyCount, int minimumPerBody)
    => bodyCount > 1 ? Math.Max(minimumPerBody, globalMax / bodyCount) : globalMax;

  internal const string KindFaces = "faces";
  internal const string KindEdges = "edges";
  internal const string KindVertices = "vertices";
  internal const string KindComponents = "components";
  internal const string KindBodies = "bodies";
  internal const string KindWalk = "the walk itself (it threw partway through)";

  /// <summary>Marks the snapshot truncated and names the body whose walk stopped early.</summary>
  internal static void MarkBodyUnwalked(BodyTopologySnapshot snap, string bodyName, string kind)
  {
    MarkTruncated(snap, kind);

    string name = string.IsNullOrWhiteSpace(bodyName) ? "(unnamed body)" : bodyName;
    // Each body is named once however many kinds stopped its walk.
    if (!snap.PartiallyWalkedBodies.Contains(name))
      snap.PartiallyWalkedBodies.Add(name);
  }

  internal static void MarkTruncated(BodyTopologySnapshot snap, string kind)
  {
    // The flag and the kind list are set together, so a truncated snapshot always names at least
    // one kind.
    snap.Truncated = true;
    if (!snap.TruncatedKinds.Contains(kind))
      snap.TruncatedKinds.Add(kind);
  }

  /// <summary>Inventory-side note when the global walk stopped on its caps.</summary>
  /// <remarks>Names the kinds it actually shed, not hard-coded values.</remarks>
  internal static string TruncationNote(IReadOnlyList<string> truncatedKinds, IReadOnlyList<string> partiallyWalkedBodies)
    => "TRUNCATED: part of this model was not walked, so the "
      + string.Join(" and ", truncatedKinds)
      + " list below is INCOMPLETE. Do not conclude an entity is absent from its absence here — narrow the query"
      + " (a specific face/body) instead of relying on this inventory."
      + (partiallyWalkedBodies.Count == 0
        ? string.Empty
        : " Only partly walked: " + string.Join(", ", partiallyWalkedBodies)
            + ". Every other body was walked in full.");
}
