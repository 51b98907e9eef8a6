namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Which curved face a selector asks for. Cones count as rounds here, but Cone alone picks only
/// tapers.
/// </summary>
public enum CurvedFaceKind
{
    /// <summary>
    /// A solid round (cylinder or cone) on the design's outside.
    /// </summary>
    OuterCylinder,

    /// <summary>
    /// A hole (cylinder or cone) through any solid.
    /// </summary>
    Bore,

    /// <summary>
    /// A round of any radius and either orientation.
    /// </summary>
    AnyCylinder,

    /// <summary>
    /// A tapered surface either way.
    /// </summary>
    Cone,
}
