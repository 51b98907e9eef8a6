namespace Vellafen.Drawings.Model;

using System;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

/// <summary>
/// Decides whether two directions are the same direction to within a stated tolerance, which is
/// how an inertia axis is matched against the one the model declared.
/// </summary>
/// <remarks>
/// Both directions are normalised before their dot product is compared with the cosine of the
/// tolerance, so the same direction answers within a fraction of a degree while an axis that
/// misses by 90 does not.
/// </remarks>
public static class ParallelDirections
{
    /// <summary>
    /// How near parallel reads as the same axis.
    /// </summary>
    /// <remarks>
    /// Degrees rather than a raw cosine, so the figure is the angle a reader would recognise.
    /// </remarks>
    public const double ParallelWithinDegrees = 0.5;

    /// <summary>
    /// cos(0.5°) is about 0.99996. A normalised dot product at or above this value means the
    /// directions are within half a degree of each other.
    /// </summary>
    private static readonly double ParallelCosine = Math.Cos(UnitConvert.DegreesToRadians(ParallelWithinDegrees));

    /// <summary>
    /// Whether two directions are the same direction within <see cref="ParallelWithinDegrees"/>,
    /// either sign, since a part balances about an axis regardless of which way it runs.
    /// </summary>
    public static bool Parallel(this Vec3 one, Vec3 other)
    {
        // Abs makes opposite directions match. A dot product of -1 passes just as 1 does.
        return Math.Abs(one.Normalized().Dot(other.Normalized())) >= ParallelCosine;
    }
}
