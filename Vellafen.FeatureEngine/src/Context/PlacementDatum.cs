namespace Vellafen.FeatureEngine.Context;

/// <summary>What a face-targeted placement is measured relative to.</summary>
/// <remarks>
/// The alignment bits answer "which way does the sketch plane face"; they do not
/// answer the datum, and a sketch whose plane is the face's own coordinate system
/// lands onto the face's extent over that plane rather than onto its outline.
/// </remarks>
public enum PlacementDatum
{
    /// <summary>
    /// The sketch's own origin lands on the face's center.
    /// </summary>
    SketchOrigin,

    /// <summary>
    /// The sketch's coordinate system lands on the face's. On a planar face the two
    /// agree, because the coordinate system sits at the outline's center.
    /// </summary>
    FaceCenter,
}
