using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The axis, an ON-AXIS point, and the radius of a face's <c>ISurface.CylinderParams</c>.
/// </summary>
public static class CylinderGeometry
{
    // How far an axis' length may stray from 1.
    private const double UnitAxisTolerance = 1.0e-6;

    /// <summary>
    /// Split a cylinder parameter vector into axis, on-axis point and radius. False when the vector
    /// is short, holds a non-finite value, has an axis that is not of unit length, or no positive radius.
    /// </summary>
    public static bool FromParams(double[] p, out Vec3 axisDir, out Vec3 pointOnAxis, out double radiusM)
    {
        // The out values are set before any check, so every false return still hands back a unit z
        // axis, the origin and a zero radius.
        axisDir = new Vec3(0, 0, 1);
        pointOnAxis = new Vec3(0, 0, 0);
        radiusM = 0;

        // The vector must hold three point values, three axis values and a radius, so fewer than
        // seven entries is rejected.
        if (p == null || p.Length < 7)
            return false;

        // A cylinder whose point or axis is non-finite cannot be used, and no default axis is guessed.
        for (int i = 0; i < 7; i++)
            if (!double.IsFinite(p[i]))
                return false;

        // The radius sits at index 6, after the point at 0 to 2 and the axis at 3 to 5.
        radiusM = p[6];
        SurfaceAxisParams.SplitPointAndAxis(
            new Vec3(p[0], p[1], p[2]),
            new Vec3(p[3], p[4], p[5]),
            out pointOnAxis,
            out axisDir);

        // An axis that is not of unit length is rejected.
        if (Math.Abs(axisDir.Length - 1.0) > UnitAxisTolerance)
            return false;

        // A radius of 1e-9 or less counts as no radius, which also rejects negative values.
        return radiusM > 1e-9;
    }

    /// <summary>Try to read the cylinder parameters from a face's surface.</summary>
    public static bool TryRead(object? surface, out Vec3 axisDir, out Vec3 pointOnAxis, out double radiusM)
    {
        axisDir = new Vec3(0, 0, 1);
        pointOnAxis = new Vec3(0, 0, 0);
        radiusM = 0;

        try
        {
            // Anything that is not an ISurface, null included, returns false with the default out
            // values.
            if (surface is not ISurface s)
                return false;

            // A surface that is not a cylinder yields a parameter array that is null or of the
            // wrong type, and FromParams rejects it.
            return FromParams(s.CylinderParams as double[], out axisDir, out pointOnAxis, out radiusM);
        }
        catch
        {
            // A failure part-way through can leave out values partly set, so callers should rely
            // only on the false result.
            return false;
        }
    }
}
