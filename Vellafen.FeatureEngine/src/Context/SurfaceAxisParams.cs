namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// This works on the vectors' lengths only; neither vector is normalized or validated.
/// </summary>
public static class SurfaceAxisParams
{
    /// <summary>
    /// Splits two vectors into a point on the axis and the axis direction: the one whose
    /// length is closer to 1 is taken as the direction, and on a tie that is
    /// <paramref name="second"/>.
    /// </summary>
    public static void SplitPointAndAxis(Vec3 first, Vec3 second, out Vec3 pointOnAxis, out Vec3 axisDir)
    {
        // Example: lengths 5.0 and 1.02 give deviations 4.0 and 0.02, so the second vector is the
        // direction. With equal deviations, such as two unit vectors, the second also wins.
        if (Math.Abs(second.Length - 1d) <= Math.Abs(first.Length - 1d))
        {
            pointOnAxis = first;
            axisDir = second;
            return;
        }

        pointOnAxis = second;
        axisDir = first;
    }
}
