using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>The centre of a box [x0, y0, x1, y1], read off the box itself.</summary>
internal static class BoxCentres
{
    public static double CentreX(this double[] box) => RectGeometry.CentreX(box);

    public static double CentreY(this double[] box) => RectGeometry.CentreY(box);
}
