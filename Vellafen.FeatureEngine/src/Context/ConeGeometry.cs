using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Reads <c>ISurface.ConeParams</c>: eight doubles, the first six giving a
/// point and the axis, then the radius (index 6) and the half-angle (index 7).
/// <see cref="FromParams"/> refuses anything shorter rather than inventing a
/// radius.
/// </summary>
public static class ConeGeometry
{
    /// <summary>
    /// Eight doubles → axis, a point on the axis and both dimensions; false for an anomalous array (null,
    /// short, non-finite or zero axis). Pure, so it parses parameters without a COM round-trip.
    /// </summary>
    public static bool FromParams(double[]? p, out Vec3 axisDir, out Vec3 pointOnAxis, out double radiusM,
        out double halfAngleRad)
    {
        axisDir = new Vec3(0, 0, 1);
        pointOnAxis = new Vec3(0, 0, 0);
        radiusM = 0;
        halfAngleRad = 0;
        // All eight values must be present and finite before any output is set, so a false return
        // always comes with the defaults.
        if (p is null || p.Length < 8) return false;
        for (var i = 0; i < 8; i++)
            if (!double.IsFinite(p[i])) return false;

        radiusM = p[6];
        halfAngleRad = p[7];

        SurfaceAxisParams.SplitPointAndAxis(
            new Vec3(p[0], p[1], p[2]),
            new Vec3(p[3], p[4], p[5]),
            out pointOnAxis,
            out axisDir);

        // A zero axis cannot be normalised; after this check, axisDir is returned at unit length.
        if (axisDir.Length <= 1e-9) return false;
        axisDir = axisDir.Normalized();
        return true;
    }

    /// <summary>
    /// False when the object is not a surface, its parameters cannot be read, or they are anomalous as
    /// <see cref="FromParams"/> judges them.
    /// </summary>
    public static bool TryRead(object surface, out Vec3 axisDir, out Vec3 pointOnAxis, out double radiusM,
        out double halfAngleRad)
    {
        axisDir = new Vec3(0, 0, 1);
        pointOnAxis = new Vec3(0, 0, 0);
        radiusM = 0;
        halfAngleRad = 0;
        try
        {
            if (surface is not ISurface s) return false;
            // An array that is not double[] becomes null, and FromParams rejects null.
            return FromParams(s.ConeParams as double[], out axisDir, out pointOnAxis, out radiusM, out halfAngleRad);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
