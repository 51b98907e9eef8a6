namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// How the new body sits against what was already there.
/// </summary>
public readonly record struct BodySeparation(double GapMm, string NewBodyName, string PriorBodyName);

/// <summary>
/// A snapshot of the active part's body, face, and edge counts plus total volume.
/// </summary>
public readonly record struct GeometryCounts(
    int Bodies,
    int Faces,
    int Edges,
    double? VolumeM3,
    bool CountsKnown = true,
    IReadOnlyList<BodyExtent>? BodyExtents = null,
    BodySeparation? NewBodySeparation = null,
    IReadOnlyList<ComReadFault>? Unread = null);
