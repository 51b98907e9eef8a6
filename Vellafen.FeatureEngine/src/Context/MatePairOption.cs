namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One candidate pair of faces to mate across: the two face ids and
/// each face's centroid in millimetres for the caller to compare.
/// </summary>
public sealed record MatePairOption(
    string FaceId1,
    string FaceId2,
    Vec3 Centroid1Mm,
    Vec3 Centroid2Mm);
