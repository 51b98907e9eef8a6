namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Unknown is the default and must not be read as Apart.
/// </summary>
public enum BodyContact { Unknown, Apart, Touching, Interpenetrating }

// Which evidence underlay a contact verdict. Bounding-box evidence carries a known
// limitation that geometry evidence does not: a box overstates any non-box solid's
// extent, so overlapping boxes can still hold a pair that is physically apart.
public enum BodyContactEvidence
{
    /// <summary>
    /// Overlapping boxes alone may still hold a physically separate pair.
    /// </summary>
    BoundingBoxOnly,
    GeometryConfirmed,
    GeometryPartial,
}
