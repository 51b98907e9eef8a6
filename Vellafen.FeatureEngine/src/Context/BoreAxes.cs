using System.Globalization;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One key per bore axis: the faces of a bore that SolidWorks splits into pieces share one axis
/// line, so they give one key. The line is keyed by its direction (sign made canonical) and the
/// point where it crosses the plane through the origin normal to it, both rounded.
/// </summary>
internal static class BoreAxes
{
    private const int MmDecimals = 2;
    private const int DirectionDecimals = 4;

    public static string KeyOf(FaceTopologyInfo face)
    {
        if (face.AxisNormal is not { Length: >= 3 } n || face.AxisOriginMm is not { Length: >= 3 } o)
            return "face:" + face.Pid;

        double length = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
        if (length < 1e-12) return "face:" + face.Pid;
        double dx = n[0] / length, dy = n[1] / length, dz = n[2] / length;
        // Opposite directions name the same line: the first non-zero component is made positive.
        if (dx < -1e-9 || (Math.Abs(dx) <= 1e-9 && (dy < -1e-9 || (Math.Abs(dy) <= 1e-9 && dz < 0))))
        {
            dx = -dx; dy = -dy; dz = -dz;
        }

        // The foot of the axis on the plane through the origin: every point of the line gives the same one.
        double along = o[0] * dx + o[1] * dy + o[2] * dz;
        double fx = o[0] - along * dx, fy = o[1] - along * dy, fz = o[2] - along * dz;

        return string.Join("|",
            R(dx, DirectionDecimals), R(dy, DirectionDecimals), R(dz, DirectionDecimals),
            R(fx, MmDecimals), R(fy, MmDecimals), R(fz, MmDecimals));
    }

    private static string R(double value, int decimals)
    {
        double rounded = Math.Round(value, decimals);
        return (rounded == 0 ? 0d : rounded).ToString(CultureInfo.InvariantCulture);
    }
}
